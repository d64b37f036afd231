/*
 * Builds a compact news summary inside the homepage's entry-news element and a separate reader
 * panel for one WikiNewsArticle, hiding the original news children with a CSS class instead of
 * removing them. The constructor builds both trees and turns each article block into a row; link
 * clicks go through OpenExternal, which passes only HTTPS URLs to the supplied openLink callback.
 * Open and Close toggle the reader with the wiki-hidden class and move focus between the close
 * button and the read button, and Dispose reverses the constructor's changes to root and oldNews.
 * GameGuideController, a MonoBehaviour, can install its own UIDocument, bind a GameGuideView to
 * the document's guide-viewport element, and show or hide it while registering with the window
 * manager; the binding is released whenever the document or that element goes away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

/// Summary row and reader for the homepage news entry. The original news DOM
/// stays in place and is only hidden by CSS, so removing this view restores it.
public sealed class WikiNewsView : IDisposable
{
    /// <summary>
    /// Binds localized captions under entry-panel; it is disposed first in Dispose.
    /// </summary>
    LocalizedVisualTree localization;
    VisualElement root, summary, reader, oldNews;
    WikiNewsArticle article;
    Button read;
    Label unread;
    Action<string> openLink;
    Func<string, Texture2D> images;
    StyleSheet style;
    IVisualElementScheduledItem restoreFocus;
    /// <summary>
    /// Last scale passed to InventoryPresentation.LayoutClose, so geometry events lay out the close
    /// button again only when scale or dpi changes.
    /// </summary>
    float closeScale;
    public bool IsRead { get; private set; }
    /// <summary>
    /// captureDpi at -1 means no override, so LayoutClose falls back to Screen.dpi. closeDpi starts
    /// at -1 while the computed dpi is never negative, so the first LayoutClose call never takes
    /// the early return.
    /// </summary>
    float captureDpi = -1, closeDpi = -1;

    public WikiNewsView(VisualElement root, WikiNewsArticle article, Func<string, Texture2D> images,
        Action<string> openLink, StyleSheet style)
    {
        this.root = root; this.article = article; this.images = images;
        this.openLink = openLink; this.style = style;
        // The sheet supplies the wiki-* classes, including the one that hides the original news;
        // Dispose removes it again.
        root.styleSheets.Add(style);
        localization = new LocalizedVisualTree(root.Q("entry-panel"));

        oldNews = root.Q("entry-news");
        oldNews.AddToClassList("wiki-summary-host");
        // The original children are only tagged, so Dispose can show them again by removing the
        // class.
        foreach (var child in oldNews.Children()) child.AddToClassList("wiki-original-hidden");

        summary = Box(oldNews, "wiki-summary", "wiki-summary");
        var heading = Box(summary, "wiki-row", "wiki-summary-heading");
        OwnedText(heading, "News", "wiki-section");
        // Kept so Open can hide the NEW badge once the article has been read.
        unread = OwnedText(heading, "NEW", "wiki-unread", "wiki-unread");
        var preview = Box(summary, "wiki-row wiki-preview");
        Picture(preview, article.ThumbnailUrl, "wiki-preview-image");
        Text(preview, article.Title, "wiki-title wiki-grow");
        Text(summary, article.Summary, "wiki-copy wiki-summary-copy");
        // read is also the element that Close tries to give focus back to.
        read = OwnedAction(summary, "Read news  →", "wiki-read", Open); read.AddToClassList("ll-btn"); read.AddToClassList("ll-v3-button"); read.AddToClassList("ll-btn-main");

        // The reader starts hidden and is attached to entry-panel only after all its rows exist.
        reader = new VisualElement { name = "wiki-reader" };
        reader.AddToClassList("wiki-reader"); reader.AddToClassList("wiki-hidden");
        var header = Box(reader, "wiki-row wiki-header");
        var title = Box(header, "wiki-grow");
        OwnedText(title, "Cyrolin Online News", "wiki-meta");
        Text(title, article.Title, "wiki-title", "wiki-title");
        var close = Action(header, "×", "wiki-close", Close); close.AddToClassList("wiki-close");
        close.Add(new NewsCloseGlyph());
        // First layout uses zero scale and dpi. LayoutClose repeats it with real values once the
        // reader has geometry. Clearing marginLeft removes any inline left margin, so the
        // stylesheet value applies.
        InventoryPresentation.LayoutClose(close, 0, 0, 52);
        close.style.marginLeft = StyleKeyword.Null;
        Text(reader, article.Type + "  ·  " + article.Date, "wiki-meta wiki-date");
        ScrollView body = new ScrollView { name = "wiki-body", horizontalScrollerVisibility = ScrollerVisibility.Hidden };
        body.AddToClassList("wiki-body");
        reader.Add(body);
        var hero = Box(body.contentContainer, "wiki-row wiki-hero");
        Picture(hero, article.ThumbnailUrl, "wiki-thumbnail");
        Text(hero, article.Summary, "wiki-copy wiki-grow");

        // index is post-incremented when a row is named, so names later in the same iteration use
        // the next value: the first block's row is wiki-block-0 but its link button is
        // wiki-link-1.
        int index = 0;
        foreach (var block in article.Blocks)
        {
            var row = Box(body.contentContainer, "wiki-row wiki-block wiki-block-" + block.Kind,
                "wiki-block-" + index++);
            if (block.Kind == "bullet")
            {
                var marker = Text(row, block.Marker, "wiki-bullet");
                // A plain bullet keeps the stylesheet width. Any other marker, such as an ordinal,
                // gets auto width with a 24-pixel minimum and no wrapping.
                if (block.Marker != "•")
                {   // An ordered list keeps its ordinal on one line.
                    marker.style.width = StyleKeyword.Auto;
                    marker.style.minWidth = 24;
                    marker.style.whiteSpace = WhiteSpace.NoWrap;
                }
            }
            if (block.ImageUrl != null) Picture(row, block.ImageUrl, "wiki-item-icon");
            // Single() cannot throw here because Count is exactly 1, and continue skips the
            // rich-text label built below.
            if (block.Links.Count == 1 && block.RichText.StartsWith("<link=", StringComparison.Ordinal)
                && block.RichText.EndsWith("</link>", StringComparison.Ordinal))
            {   // Whole visible text is a web/Discord link: use a normal control, not TMP tags.
                row.AddToClassList("wiki-link-row");
                string target = block.Links.Values.Single();
                if (DiscordLinkButton.IsDiscordUrl(target))
                    DiscordAction(row, target, "wiki-link-" + index);
                else
                {
                    var open = Action(row, block.Text + "  ↗", "wiki-link-" + index, () => OpenExternal(target));
                    open.AddToClassList("wiki-article-link");
                    // The target URL is kept on the button as userData.
                    open.userData = target;
                }
                continue;
            }
            string richText = block.RichText;
            // Discord links in mixed text get their own buttons below, so their inline markup is
            // reduced to plain text.
            var discordLinks = block.Links
                .Where(link => DiscordLinkButton.IsDiscordUrl(link.Value)).ToArray();
            // Only this exact markup shape is stripped. Singleline lets the inner text span
            // newlines, and the lazy group stops at the first </u>. For example,
            // <link="d1"><color=#C9E4F6><u>Join</u></color></link> becomes Join.
            foreach (var link in discordLinks)
                richText = Regex.Replace(richText,
                    "<link=\"" + Regex.Escape(link.Key) + "\"><color=#C9E4F6><u>(.*?)</u></color></link>",
                    "$1", RegexOptions.Singleline);
            var label = Text(row, richText, block.Kind == "heading" ? "wiki-section wiki-grow" : "wiki-copy wiki-grow");
            // Text turns rich text off by default, so only these block labels interpret link and
            // style tags.
            label.enableRichText = true;
            label.RegisterCallback<UnityEngine.UIElements.Experimental.PointerUpLinkTagEvent>(evt =>
            {
                string url;
                // The link ID is looked up in this block's own Links. Unknown IDs and Discord URLs
                // are ignored here because Discord targets are served by buttons.
                if (block.Links.TryGetValue(evt.linkID, out url) && !DiscordLinkButton.IsDiscordUrl(url))
                    OpenExternal(url);
            });
            // Deduplicates by URL: two link IDs pointing to the same address produce one button,
            // named after the first key. These rows go into the body after the block row, not
            // inside it.
            foreach (var link in discordLinks.GroupBy(link => link.Value).Select(group => group.First()))
            {
                var discord = Box(body.contentContainer, "wiki-row wiki-link-row");
                DiscordAction(discord, link.Value, "wiki-discord-" + index + "-" + link.Key);
            }
        }

        var footer = Box(reader, "wiki-row wiki-footer");
        Text(footer, "Cyrolin Online", "wiki-meta wiki-grow");
        // PageUrl still passes the HTTPS check in OpenExternal before it is opened.
        OwnedAction(footer, "Open wiki page  ↗", "wiki-open-source", () => OpenExternal(article.PageUrl));

        // Registered on root, so Escape pressed anywhere under root can reach OnKey.
        this.root.RegisterCallback<KeyDownEvent>(OnKey);
        reader.RegisterCallback<GeometryChangedEvent>(OnReaderGeometry);
        root.Q("entry-panel").Add(reader);
    }

    void DiscordAction(VisualElement row, string url, string name)
    {
        // Clicks still go through the HTTPS check in OpenExternal.
        var button = new Button(() => OpenExternal(url)) { name = name, userData = url };
        DiscordLinkButton.Decorate(button);
        row.Add(button);
        var caption = DiscordLinkButton.Caption(button, "Discord");
        // Only this one address gets a localized tooltip, bound so it updates when the language
        // changes.
        if (url == "https://discord.gg/cyrolin")
            localization.Bind(caption, () => button.tooltip = FrontDoorCopy.Text("Discord support"));
    }

    void OpenExternal(string url)
    {   // Only absolute HTTPS links are opened.
        // openLink may be null, in which case nothing happens.
        if (WikiNewsArticle.HttpsUrl(url) != null) openLink?.Invoke(url);
    }

    public void Open()
    {
        // Stops any pending focus retry from Close, so it cannot pull focus back to the read
        // button after the reader reopens.
        restoreFocus?.Pause();
        IsRead = true;
        unread.AddToClassList("wiki-hidden");
        reader.RemoveFromClassList("wiki-hidden");
        root.AddToClassList("wiki-reader-open");
        LayoutClose();
        reader.Q<Button>("wiki-close").Focus();
    }

    void OnReaderGeometry(GeometryChangedEvent evt) { LayoutClose(); }
    void LayoutClose()
    {
        var close = reader.Q<Button>("wiki-close");
        // Panel scale, or 1 when the panel is not a runtime panel or has no settings, multiplied
        // by the parent's world x scale. For example, a panel scale of 2 with a parent scale of
        // 0.5 gives 1.
        float native = root.panel is IRuntimePanel runtime && runtime.panelSettings != null ?
            runtime.panelSettings.scale : 1;
        // dpi is used only in the phone layout (entry-phone class); otherwise it is 0.
        float dpi = root.ClassListContains("entry-phone") ? (captureDpi >= 0 ? captureDpi : Screen.dpi) : 0;
        native *= close.parent.worldTransform.lossyScale.x;
        // The negated comparison also catches NaN, so NaN, zero, negative and infinite dpi values
        // all become 0.
        if (!(dpi > 0) || float.IsInfinity(dpi)) dpi = 0;
        if (native == closeScale && dpi == closeDpi) return;
        closeScale = native; closeDpi = dpi;
        InventoryPresentation.LayoutClose(close, native, dpi, 52);
        close.style.marginLeft = StyleKeyword.Null;
    }

    public void Close()
    {
        reader.AddToClassList("wiki-hidden");
        root.RemoveFromClassList("wiki-reader-open");
        restoreFocus?.Pause();
        // Repeats every millisecond of scheduler time. Focus is tried only while the read button
        // resolves as visible.
        restoreFocus = read.schedule.Execute(delegate ()
        {
            if (read.resolvedStyle.visibility == Visibility.Visible) read.Focus();
        }).Every(1L).Until(delegate
        {   // Retry until the read button has focus or the reader is open again.
            return !reader.ClassListContains("wiki-hidden") || root.focusController.focusedElement == read;
        });
    }

    void OnKey(KeyDownEvent evt)
    {
        // Escape is handled only while the reader is visible, and StopPropagation keeps it from
        // reaching other handlers.
        if (evt.keyCode == KeyCode.Escape && !reader.ClassListContains("wiki-hidden"))
        {
            Close(); evt.StopPropagation();
        }
    }

    static VisualElement Box(VisualElement parent, string classes, string name = null)
    {
        var e = new VisualElement { name = name };
        foreach (string c in classes.Split(' ')) e.AddToClassList(c);
        parent.Add(e);
        return e;
    }
    static Label Text(VisualElement parent, string value, string classes, string name = null)
    {
        var label = new Label(value) { name = name };
        // With rich text off, tags in titles and summaries show as literal text.
        label.enableRichText = false;
        foreach (string c in classes.Split(' ')) label.AddToClassList(c);
        parent.Add(label);
        return label;
    }
    static Button Action(VisualElement parent, string value, string name, Action click)
    {
        var button = new Button(click) { name = name, text = value };
        button.AddToClassList("wiki-button"); parent.Add(button); return button;
    }
    Label OwnedText(VisualElement parent, string caption, string classes, string name = null)
    {
        // Starts empty; the localization binding supplies the text.
        var label = Text(parent, "", classes, name);
        localization.Bind(label, () => FrontDoorCopy.Text(caption));
        return label;
    }
    Button OwnedAction(VisualElement parent, string caption, string name, Action click)
    {
        var button = Action(parent, "", name, click);
        localization.Bind(button, () => FrontDoorCopy.Text(caption));
        return button;
    }
    void Picture(VisualElement parent, string url, string css)
    {
        // A null URL, or a null texture returned by images, adds no element at all.
        Texture2D texture = url == null ? null : images(url);
        if (texture == null) return;
        var image = new Image { image = texture, scaleMode = ScaleMode.ScaleToFit };
        image.AddToClassList(css); parent.Add(image);
    }
    /// Draws the reader's close cross as two inset diagonals instead of using a font glyph.
    sealed class NewsCloseGlyph : VisualElement
    {
        public NewsCloseGlyph()
        {
            // Ignoring picking lets clicks on the glyph land on the close button.
            name = "Inventory/CloseGlyph";
            pickingMode = PickingMode.Ignore;
            AddToClassList("wiki-close-glyph");
            generateVisualContent += Draw;
        }
        void Draw(MeshGenerationContext context)
        {
            Background background = resolvedStyle.backgroundImage;
            if (background.sprite != null || background.texture != null || background.vectorImage != null)
                return;   // A styled background image takes precedence.
            Rect rect = contentRect;
            // Skipped while layout has not given it at least one pixel each way.
            if (rect.width < 1 || rect.height < 1) return;
            Painter2D painter = context.painter2D;
            painter.strokeColor = resolvedStyle.color;
            painter.lineWidth = 2;
            painter.lineCap = LineCap.Round;
            // Insets 25% on each side. A 40x40 content rect gives diagonals from (10,10) to
            // (30,30) and from (30,10) to (10,30), relative to rect.min.
            Vector2 inset = new Vector2(rect.width * .25f, rect.height * .25f);
            painter.BeginPath();
            painter.MoveTo(rect.min + inset);
            painter.LineTo(rect.max - inset);
            painter.MoveTo(new Vector2(rect.xMax - inset.x, rect.yMin + inset.y));
            painter.LineTo(new Vector2(rect.xMin + inset.x, rect.yMax - inset.y));
            painter.Stroke();
        }
    }

    /// <summary>
    /// Pausing restoreFocus keeps the scheduled retry from touching the read button after it leaves
    /// the hierarchy.
    /// </summary>
    public void Dispose()
    {
        localization.Dispose();
        restoreFocus?.Pause();
        root.UnregisterCallback<KeyDownEvent>(OnKey);
        root.RemoveFromClassList("wiki-reader-open");
        reader.UnregisterCallback<GeometryChangedEvent>(OnReaderGeometry);
        reader.RemoveFromHierarchy();
        summary.RemoveFromHierarchy();
        oldNews.RemoveFromClassList("wiki-summary-host");
        foreach (var child in oldNews.Children()) child.RemoveFromClassList("wiki-original-hidden");
        root.styleSheets.Remove(style);
    }
}

/// Modal guide overlay over the links panel; it closes through its own close
/// action or when its document is released.
public sealed class GameGuideController : MonoBehaviour
{
    AOOlinksOfIntereset owner;
    UIDocument document;
    PanelSettings ownedSettings;
    GameGuideView view;
    EventSystemManager windowManager;
    IVisualElementScheduledItem focus;
    bool shown;
    (Vector2 visible, Rect safe, float engine, bool pc) viewportInputs;

    public GameGuideView View { get { return view; } }
    public bool IsShown { get { return shown; } }

    /// <summary>
    /// Returns an existing controller from the owner's children, inactive ones included. Returns
    /// null when the owner, its GameGuideLayout or shared panel settings are missing. Otherwise it
    /// creates a child GameGuide object with a copied PanelSettings at sorting order 100, which
    /// OnDestroy destroys.
    /// </summary>
    static public GameGuideController Install(AOOlinksOfIntereset owner)
    {
        if (owner == null) return null;
        GameGuideController controller = owner.GetComponentInChildren<GameGuideController>(true);
        if (controller != null) return controller;
        if (owner.GameGuideLayout == null) return null;
        var settings = ObjectHelper.FindSharedPanelSettings();
        if (settings == null) return null;

        var host = new GameObject("GameGuide");
        host.transform.SetParent(owner.transform, false);
        controller = host.AddComponent<GameGuideController>();
        controller.ownedSettings = UiScale.CreateSettings(settings);
        controller.ownedSettings.sortingOrder = 100;
        var document = host.AddComponent<UIDocument>();
        document.panelSettings = controller.ownedSettings;
        document.visualTreeAsset = owner.GameGuideLayout;
        controller.Bind(document, owner);
        return controller;
    }

    /// <summary>
    /// The old binding is released only when the document or owner changes; binding the same pair
    /// again just ensures the view and refreshes visibility.
    /// </summary>
    public void Bind(UIDocument target, AOOlinksOfIntereset source)
    {
        if (document != target || owner != source)
        {
            ReleaseBinding();
            document = target;
            owner = source;
        }
        EnsureView();
        RefreshVisibility();
    }

    /// <summary>
    /// Returns false and releases everything when the document is inactive or guide-viewport is
    /// missing or off-panel. Returns true without rebuilding when the current view's Root is
    /// already that element.
    /// </summary>
    bool EnsureView()
    {
        var root = document != null && document.isActiveAndEnabled ? document.rootVisualElement : null;
        var overlay = root == null ? null : root.Q("guide-viewport");
        if (overlay == null || overlay.panel == null)
        {
            ReleaseBinding();
            return false;
        }
        if (view != null && view.Root == overlay) return true;
        ReleaseBinding();

        // The document root is made transparent to pointer input.
        root.pickingMode = PickingMode.Ignore;
        GameGuideView bound = null;
        // The close callback acts only while this view is still current, so a disposed view cannot
        // close a newer one.
        bound = new GameGuideView(root, () => { if (view == bound) Close(); }, OpenLink);
        view = bound;
        view.Root.RegisterCallback<DetachFromPanelEvent>(Detached);
        // ReleaseBinding runs just above and unsubscribes first, so these handlers are never added
        // twice.
        LocalizationManager.LocalizationChanged += RefreshView;
        FeatureStateReader.Changed += RefreshView;
        RefreshVisibility();
        return true;
    }

    void Detached(DetachFromPanelEvent evt)
    {
        if (view != null && evt.target == view.Root) ReleaseBinding();
    }

    void RefreshView() { if (view != null) view.Refresh(); }

    bool OpenLink(string target)
    {
        // Links open only while the guide is shown, the owner is active, and the target appears in
        // GameGuideView.Links.
        if (!shown || owner == null || !owner.isActiveAndEnabled || !GameGuideView.Links.Contains(target))
            return false;
        if (target == "music")
        {
            owner.openURL(MusicPlayerWindowView.ArtistUrl(GameAudio.CurrentCatalog));
            return true;
        }
        owner.openURL("https://cyrolin.example/links/?target=" + target);
        return true;
    }

    public void Open()
    {
        // Opening an already shown guide does nothing, so RegisterUIWindow runs once per
        // Open/Close pair.
        if (!EnsureView() || shown) return;
        shown = true;
        windowManager = EventSystemManager.Instance;
        if (windowManager != null) windowManager.RegisterUIWindow();
        RefreshVisibility();
    }

    public void RefreshVisibility()
    {
        if (view == null) return;
        // While hidden, Bind and EnsureView set display to None. As a result, opening is true only
        // on the hidden-to-shown transition.
        bool opening = shown && view.Root.style.display == DisplayStyle.None;
        view.Root.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        if (!opening) return;

        // Refresh before the first shown frame, then focus the overlay.
        RefreshView();
        var opened = view;
        focus?.Pause();
        // Focus is deferred to a scheduled callback and dropped if the guide closes or the view
        // changes first.
        focus = opened.Root.schedule.Execute(() =>
        {
            focus = null;
            if (shown && view == opened) opened.Root.Focus();
        });
    }

    /// <summary>
    /// Safe to call repeatedly; only the first call after Open unregisters the window.
    /// </summary>
    public void Close()
    {
        if (!shown) return;
        shown = false;
        focus?.Pause(); focus = null;
        if (windowManager != null) windowManager.UnregisterUIWindow();
        windowManager = null;
        RefreshVisibility();
    }

    public void SetViewport(int width, int height, Rect safe, bool pc)
    {
        // UiScale.Factor is part of the key, so a scale change reconfigures even when the screen
        // size is unchanged.
        var next = (new Vector2(width, height), safe, UiScale.Factor, pc);
        if (viewportInputs == next) return;
        viewportInputs = next;
        UiScale.ConfigureViewport(document.panelSettings, new Vector2(width, height), safe);
        view.SetViewport(width, height, safe, pc);
    }

    void LateUpdate()
    {
        if (view == null) return;
        if (shown)
        {
            // Runs every frame while shown but returns early when nothing has changed.
            SetViewport(Screen.width, Screen.height, Screen.safeArea, !UiScale.Phone);
        }
    }

    void ReleaseBinding()
    {
        // Closing first unregisters the window before the view is disposed. Resetting
        // viewportInputs makes the next SetViewport apply fully.
        Close();
        LocalizationManager.LocalizationChanged -= RefreshView;
        FeatureStateReader.Changed -= RefreshView;
        view?.Root.UnregisterCallback<DetachFromPanelEvent>(Detached);
        view?.Dispose();
        view = null;
        viewportInputs = default;
    }

    void OnDisable() { ReleaseBinding(); }
    void OnDestroy()
    {
        ReleaseBinding();
        // ownedSettings is set only by Install, so controllers bound by other code destroy nothing
        // here.
        if (ownedSettings != null) Destroy(ownedSettings);
    }
}
