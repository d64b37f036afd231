/*
 * Builds and drives a UI Toolkit guide panel with three sections: step-by-step lessons per topic,
 * a two-column grid of outside links, and a grid of help topics. The constructor finds named
 * elements under "guide-viewport", hooks the tab and close buttons and an Escape handler, then
 * calls Refresh for the first full render. Refresh compares language, minion and duel flags,
 * character unlock state, topic, step, section and completed count with the values saved at the
 * last render, and rebuilds only the parts that differ. Select, SetStep, Advance, Back, ShowLinks
 * and ShowHelp change that state and then call Refresh. Dispose unhooks the handlers and hides the
 * root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The in-game guide: lessons and outside resources.</summary>
public sealed partial class GameGuideView : IDisposable
{
    /// <summary>
    /// Order here is tab order and the order Advance walks to find the next unread lesson. Each id
    /// builds keys "topic.&lt;id&gt;...". LessonIcon needs every id either in its switch or in
    /// Icons, otherwise Icons[id] throws KeyNotFoundException.
    /// </summary>
    public static readonly string[] Topics = {"first", "combat", "gear", "loot", "professions", "minions", "tiers", "rebirth", "help"};
    /// <summary>
    /// RenderLinks lays these out two per row, so the nine entries end with a row holding "music"
    /// and a spacer; each id goes to openLink and builds "link.&lt;id&gt;.name" and ".hint" keys.
    /// </summary>
    public static readonly string[] Links = {"discord", "wiki", "web", "ranks", "guilds", "playstore", "credits", "lostpassword", "music"};
    public const string MusicLink = "music";
    /// <summary>
    /// Atlas sprite names for the topics that LessonIcon does not special-case.
    /// </summary>
    static readonly Dictionary<string, string> Icons = new Dictionary<string, string>
    {
        {"first", "menu_quests"}, {"combat", "stat_physical_damage"}, {"loot", "items_icon_gold"},
        {"tiers", "stat_difficulty_tier"}, {"rebirth", "stat_rebirth_count"}, {"help", "stat_health"},
    };

    /// <summary>
    /// lesson is the container RenderLesson and RenderRecap clear and refill; root holds every
    /// other named element looked up by Q.
    /// </summary>
    readonly VisualElement root, lesson;
    readonly Button guideTab, linksTab, helpTab, closeButton;
    /// <summary>
    /// Topic ids currently shown, replaced through TopicsFor on the first Refresh and whenever the
    /// minion flag flips; topic indexes this array, not Topics.
    /// </summary>
    string[] topics = Topics;
    /// <summary>
    /// Ids whose recap has been shown; its Count is part of Refresh's change check, so marking a
    /// lesson read forces a lesson rebuild.
    /// </summary>
    readonly HashSet<string> completed = new HashSet<string>();
    const int HELP_COLUMNS = 3;
    /// <summary>
    /// Steps run 0 to 5, with 6 as the recap; WARDEN_STEP is the step dropped from the minions
    /// lesson when the fifth copy-state flag is false.
    /// </summary>
    const int WARDEN_STEP = 4;
    const int RECAP_STEP = 6;
    readonly Action close;
    readonly Func<string, bool> openLink;
    readonly Func<string, string> localize;
    readonly Action<string> openTopic;
    int topic, step;
    /// <summary>
    /// links and help pick the section (both false means lessons); linkError holds whether the last
    /// link click failed; rendered stays false until the first full render; refreshing blocks
    /// re-entry into Refresh.
    /// </summary>
    bool links, help, linkError, rendered, refreshing, disposed;
    bool renderedLinks, renderedHelp;
    string renderedLanguage;
    /// <summary>
    /// These fields, with renderedCopy, are a snapshot of the inputs at the last render, which
    /// Refresh compares against to decide what to rebuild.
    /// </summary>
    int renderedTopic, renderedStep, renderedCompleted;
    bool renderedMinions, renderedDuels;
    (bool, bool, bool, bool, bool, bool, int, int) renderedCopy;
    /// <summary>
    /// Handle for the running card fade-in; it is paused and cleared before a new animation starts
    /// or the lesson is rebuilt.
    /// </summary>
    IVisualElementScheduledItem fade;
    /// <summary>
    /// closePixels and closeDpi cache the last close-button layout inputs; closeDpi starting at -1
    /// keeps the first LayoutClose(0, 0) from matching the cache and being skipped. A non-negative
    /// captureDpi replaces Screen.dpi on phones.
    /// </summary>
    float closePixels, captureDpi = -1f, closeDpi = -1f;

    public bool HelpShown => help;
    public VisualElement Root => root;
    public int Topic => topic;
    public bool Detail => detail;
    public int Step => step;
    public string[] ShownTopics => topics;
    // Steps 1-3 are the fundamentals pass; 4-6 carry the advanced detail.
    bool detail => step >= 3;
    /// <summary>
    /// Bounds-checked because topic can sit outside the shown list.
    /// </summary>
    bool IsMinionsTopic => topic >= 0 && topic < topics.Length && topics[topic] == "minions";
    /// <summary>
    /// Reads the snapshot taken at the last render, so step numbering matches the page on screen.
    /// </summary>
    bool SkipWardenStep => IsMinionsTopic && !renderedCopy.Item5;
    /// <summary>
    /// 5 visible steps when the warden step is skipped, 6 otherwise.
    /// </summary>
    int VisibleStepCount => SkipWardenStep ? RECAP_STEP - 1 : RECAP_STEP;
    // Every shown lesson has reached its recap.
    bool AllComplete => topics.All(completed.Contains);
    /// <summary>
    /// With minions on this returns the shared static array itself; otherwise a new array without
    /// "minions".
    /// </summary>
    public static string[] TopicsFor(bool minionsOn) =>
        minionsOn ? Topics : Topics.Where(id => id != "minions").ToArray();

    /// <summary>
    /// Passes null for openTopic, so PanelWindowSizing.OpenHelpTopic becomes the handler.
    /// </summary>
    public GameGuideView(VisualElement document, Action close, Func<string, bool> openLink, Func<string, string> localize = null)
        : this(document, close, openLink, localize, null) { }

    public GameGuideView(VisualElement document, Action close, Func<string, bool> openLink, Func<string, string> localize, Action<string> openTopic)
    {
        this.openTopic = openTopic ?? PanelWindowSizing.OpenHelpTopic;
        // The lookups here assume each named element exists; a missing one makes the next member
        // access throw.
        root = document.Q("guide-viewport");
        // Focusable so the root.Focus() at the end of Refresh can land and key events reach
        // OnKeyDown.
        root.focusable = true;
        lesson = root.Q("guide-lesson");
        this.close = close;
        this.openLink = openLink;
        // Default text source falls back to an empty string for a missing key.
        this.localize = localize ?? (key => ArmoryLocalizationHelper.LocalizeWithFallback(key, ""));
        guideTab = root.Q<Button>("guide-tab");
        linksTab = root.Q<Button>("guide-links-tab");
        closeButton = root.Q<Button>("guide-close");
        helpTab = root.Q<Button>("guide-help-tab");
        helpTab.clicked += ShowHelp;
        guideTab.clicked += ShowGuide;
        linksTab.clicked += ShowExistingLinks;
        // The same close delegate is stored so Dispose can remove exactly this handler.
        closeButton.clicked += close;
        // Runs before any viewport is known, with zero scale and dpi.
        LayoutClose(0f, 0f);
        // Trickle-down registration lets the root see Escape before a focused child button does.
        root.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
        // rendered is still false here, so every part is built.
        Refresh();
    }

    void ShowGuide()       => ShowLinks(false);
    /// <summary>
    /// Clears linkError so a stale link failure message does not reappear.
    /// </summary>
    public void ShowHelp() { help = true; links = false; linkError = false; Refresh(); }
    void ShowExistingLinks() => ShowLinks(true);

    void OnKeyDown(KeyDownEvent e)
    {
        // Escape is handled only when MenuEscape grants this window layer the key; Back then steps
        // back one lesson step or closes.
        if (e.keyCode == KeyCode.Escape && MenuEscape.TryTakeEscape(this, EscapeLayer.Window))
        {
            Back();
            e.StopPropagation();
        }
    }

    public void Dispose()
    {
        // Guard makes a second Dispose a no-op.
        if (disposed) return;
        disposed = true;
        // Stops the scheduled fade callback from touching cards after disposal.
        fade?.Pause();
        fade = null;
        helpTab.clicked -= ShowHelp;
        guideTab.clicked -= ShowGuide;
        linksTab.clicked -= ShowExistingLinks;
        closeButton.clicked -= close;
        root.UnregisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
        root.style.display = DisplayStyle.None;
    }

    // ----- Builders ---------------------------------------------------------
    string L(string suffix) => Copy(suffix, localize);

    /// <summary>A lesson line's text for the live form: optional parts gate on
    /// what the character actually has.</summary>
    public static string Copy(string suffix, Func<string, string> localize)
    {
        // With no localizer every lesson line is empty.
        if (localize == null) return "";
        string key = "ui.gameguide." + suffix;
        // Unlock state is read fresh for every line, so each page reflects the character's current
        // state.
        var f = ReadCopyState();
        switch (key)
        {
            // Swaps in a variant key; for example cooking without tailoring reads ".food".
            case "ui.gameguide.topic.loot.step3.text":
                return localize(LootMaterialsKey(f.Item1, f.Item2));
            // Base sentence plus one sentence per craft that is shown, joined with spaces.
            case "ui.gameguide.topic.professions.step2.text":
                string crafts = localize(key);
                if (f.Item1) crafts += " " + localize(key + ".cooking");
                if (f.Item2) crafts += " " + localize(key + ".tailoring");
                return crafts;
            case "ui.gameguide.topic.professions.step3.text":
                string page = localize(key);
                if (f.Item3) page += " " + localize(key + ".cooking");
                if (f.Item4) page += " " + localize(key + ".treat");
                return page;
            case "ui.gameguide.topic.professions.detail.step1.text":
                // Fills {0} with the skill cap, {1} with 2, {2} with 10 or 1 depending on tier
                // zero, and {3} with 100.
                return Format(localize(key), f.Item7, 2, f.Item8, 100);
            case "ui.gameguide.topic.professions.detail.step3.text":
                string tiers = localize(key);
                // The extra sentence is added only when the fishing skill rules are on, formatted
                // with 50.
                if (f.Item6) tiers += " " + Format(localize(key + ".automatic"), 50);
                return tiers;
            case "ui.gameguide.topic.minions.step2.text":
                return Format(localize(key), 3000);
            default:
                return localize(key);
        }
    }

    // A localization file is shipped text we do not control -- a row whose
    // placeholders do not match its numbers must degrade, never take the page down.
    static string Format(string text, params object[] args)
    {
        // Only FormatException is caught; the raw row is shown and a warning logged.
        try { return string.Format(text, args); }
        catch (FormatException)
        {
            Debug.LogWarning("[WARNING] GameGuide: text row does not match its numbers: " + text);
            return text;
        }
    }

    // What the character has unlocked, so every guide page answers the same
    // question the same way.
    static (bool, bool, bool, bool, bool, bool, int, int) ReadCopyState()
    {
        // Tuple fields: cooking shown, tailoring shown, meals, treats, minions window, fishing
        // rules on, skill cap, tier-zero value; the later flags dereference general and helper
        // only when cooking is true.
        var helper = ObjectHelper.Current;
        var general = helper != null ? helper.PlayerGeneral : null;
        bool cooking = CraftingData.CookingShown(general);
        return (cooking, CraftingData.TailoringShown(general),
            cooking && general.FeatureOn("cooking_meals"),
            cooking && helper.MinionsEnabled && general.FeatureOn("cooking_treats"),
            cooking && general.FeatureOn("minions_window"),
            FishingSkillRules.On,
            ProfessionRules.SkillCap(general != null ? general.ProfessionHighestTier : 0),
            ProfessionRules.TierZeroOn ? 10 : 1);
    }

    // The loot step's materials sentence, keyed by which crafts the character has.
    public static string LootMaterialsKey(bool cooking, bool tailoring) =>
        "ui.gameguide.topic.loot.step3.text" + (cooking ? (tailoring ? ".food_cloth" : ".food")
                                                        : (tailoring ? ".cloth" : ""));

    static VisualElement Box(string cls) { var e = new VisualElement(); e.AddToClassList(cls); return e; }
    /// <summary>
    /// Labels ignore picking so clicks go through to the button that holds them.
    /// </summary>
    static Label Text(string text, string cls) { var e = new Label(text) { pickingMode = PickingMode.Ignore }; e.AddToClassList(cls); return e; }

    /// <summary>
    /// Returns null until the resource database instance exists.
    /// </summary>
    static Sprite Icon(string name) => list_of_resourcesDB.instance != null
        ? list_of_resourcesDB.instance.getCachedSpriteFromUi2Atlas(name) : null;

    static Sprite LessonIcon(string id)
    {
        switch (id)
        {
            case "gear": return list_of_resourcesDB.instance?.getItemIcon(1701);
            case "professions": return GameMenuCatalog.HeaderIcon("Professions");
            case "minions": return GameMenuCatalog.MinionSprite();
            // Any id not handled above must be a key in Icons.
            default: return Icon(Icons[id]);
        }
    }

    static Image TopicIcon(string id, string cls)
    {
        var image = new Image { pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleToFit };
        AtlasIcon.SetImage(image, LessonIcon(id));
        image.AddToClassList(cls);
        return image;
    }

    /// <summary>
    /// Accepts null because Refresh restyles topic buttons looked up by name.
    /// </summary>
    static void Chrome(Button button, bool selected = false)
    {
        if (button == null) return;
        button.AddToClassList("ll-btn");
        button.AddToClassList("ll-v3-button");
        button.EnableInClassList("ll-tab-selected", selected);
    }

    /// <summary>
    /// Inside this class a bare Button(...) call resolves to this helper, while new Button(action)
    /// still builds the UI type.
    /// </summary>
    Button Button(string name, string text, string cls, Action action)
    {
        var button = new Button(action) { name = name };
        button.text = text;
        button.AddToClassList("guide-button");
        button.AddToClassList(cls);
        return button;
    }

    /// <summary>
    /// advice jumps straight to step 3, the first detail step; either way the lessons section is
    /// shown.
    /// </summary>
    public void Select(int index, bool advice = false) { topic = index; step = advice ? 3 : 0; links = help = false; Refresh(); }
    public void ShowLinks(bool value) { links = value; help = false; linkError = false; Refresh(); }
    public void Back()
    {
        // Inside a lesson past its first step, Escape and Back step back; in any other case they
        // close the guide.
        if (step > 0 && !links && !help)
        {
            SetStep(step - 1, true);
            return;
        }
        close();
    }

    public void SetStep(int value, bool animate = false)
    {
        // Clamps to 0-6; when the warden step is skipped a landing on 4 moves away in the
        // direction of travel: from 5 it becomes 3, from 3 it becomes 5.
        int clamped = Mathf.Clamp(value, 0, RECAP_STEP);
        if (SkipWardenStep && clamped == WARDEN_STEP)
            clamped += clamped < step ? -1 : 1;
        step = clamped;
        // Refresh runs first so the query below finds the newly built cards.
        Refresh();
        if (!animate) return;
        fade?.Pause();
        fade = null;
        // Animates the step rows, or on the recap the cards plus the done box.
        var cards = lesson.Query<VisualElement>(null, step == RECAP_STEP ? "guide-recap-card" : "guide-row").ToList();
        if (step == RECAP_STEP) cards.Add(lesson.Q<VisualElement>(null, "guide-recap-done"));
        if (cards.Count == 0) return;
        float started = Time.realtimeSinceStartup;
        // Hidden before the first tick so the new cards do not flash at full opacity.
        foreach (var card in cards) card.style.opacity = 0f;
        fade = lesson.schedule.Execute(() =>
        {
            float elapsed = Time.realtimeSinceStartup - started;
            for (int index = 0; index < cards.Count; index++)
            {
                // Each card starts 0.1 s after the previous and takes 0.3 s, with a cubic
                // ease-out. For example card index 2 at 0.35 s has local 0.5 and ease 0.875.
                float local = Mathf.Clamp01((elapsed - index * 0.1f) / 0.3f);
                float ease = 1f - Mathf.Pow(1f - local, 3f);
                cards[index].style.opacity = ease;
                // Cards slide up from 0.875 font sizes below and grow from 97% scale as ease
                // reaches 1.
                cards[index].transform.position = Vector3.up * cards[index].resolvedStyle.fontSize * 0.875f * (1f - ease);
                cards[index].transform.scale = Vector3.one * Mathf.Lerp(0.97f, 1f, ease);
            }
            // Stops once the last card finishes; three cards stop at 0.5 s.
            if (elapsed >= 0.3f + (cards.Count - 1) * 0.1f) fade?.Pause();
        }).Every(16);
    }

    void Advance()
    {
        // Steps 0-4 move forward; for minions with the warden step skipped, 3 goes to 5 through
        // SetStep.
        if (step < RECAP_STEP - 1)
        {
            SetStep(step + 1, true);
            return;
        }
        if (step == RECAP_STEP - 1)
        {
            // Showing the recap is what marks the lesson read.
            completed.Add(topics[topic]);
            SetStep(RECAP_STEP, true);
            return;
        }
        // From the recap, close if every shown lesson is read; otherwise search forward from the
        // current topic, wrapping around, for the first unread one.
        if (AllComplete) { close(); return; }
        for (int offset = 1; offset <= topics.Length; offset++)
        {
            int index = (topic + offset) % topics.Length;
            if (!completed.Contains(topics[index]))
            {
                Select(index);
                // Select has already moved to step 0, so this second call mainly starts the
                // fade-in animation.
                SetStep(0, true);
                return;
            }
        }
    }

    public void Refresh()
    {
        // refreshing stops nested calls started during the render from rebuilding mid-way.
        if (disposed || refreshing) return;
        string language = LocalizationManager.Language;
        var helper = ObjectHelper.Current;
        bool minionsOn = helper != null && helper.MinionsEnabled;
        bool duelsOn = DuelsOn(helper);
        bool minionsChanged = !rendered || minionsOn != renderedMinions;
        if (minionsChanged)
        {
            // Keeps the visible lesson across the list swap by id, since its index can shift when
            // "minions" is added or removed.
            string shown = topic >= 0 && topic < topics.Length ? topics[topic] : null;
            topics = TopicsFor(minionsOn);
            if (shown != null)
            {
                topic = Array.IndexOf(topics, shown);
                // The flipped flag hid the lesson on screen; land on the
                // first one and on its opening step.
                if (topic < 0) { topic = 0; step = 0; }
            }
        }
        var copy = ReadCopyState();
        // Same forward skip as SetStep, using freshly read state so a lesson left on step 4 does
        // not show the hidden step.
        if (IsMinionsTopic && !copy.Item5 && step == WARDEN_STEP) step += 1;
        int count = completed.Count;
        bool languageChanged = !rendered || renderedLanguage != language;
        bool sectionChanged = !rendered || renderedTopic != topic
            || renderedLinks != links || renderedHelp != help;
        bool lessonChanged = languageChanged || minionsChanged || renderedCopy != copy || renderedTopic != topic
            || renderedStep != step || renderedCompleted != count;
        bool topicsChanged = languageChanged || minionsChanged
            || duelsOn != renderedDuels;
        if (!topicsChanged && !sectionChanged && !lessonChanged)
        {
            // Nothing to rebuild, but the link error label still follows linkError.
            RenderLinkError();
            return;
        }
        refreshing = true;
        try
        {
            if (lessonChanged)
            {
                // The running fade holds references to cards that are about to be removed.
                fade?.Pause();
                fade = null;
            }
            if (languageChanged)
            {
                root.Q<Label>("guide-title").text = L("ui.title");
                root.Q<Button>("guide-tab").text = L("ui.tab.guide");
                root.Q<Button>("guide-links-tab").text = L("ui.tab.links");
                helpTab.text = L("ui.tab.topics");
                root.Q<Button>("guide-close").tooltip = L("ui.close");
                // The links list is fixed, so only a language change rebuilds it.
                RenderLinks();
            }
            if (topicsChanged) RenderHelp(minionsOn, duelsOn);
            if (languageChanged || minionsChanged)
            {
                var topicList = root.Q("guide-topics");
                topicList.Clear();
                for (int index = 0; index < topics.Length; index++)
                {
                    // Copies the loop index because the for variable is shared by every closure.
                    int topicIndex = index;
                    var tab = Button("guide-topic-" + topics[index], "", "guide-topic", () => Select(topicIndex));
                    tab.Add(TopicIcon(topics[index], "guide-topic-icon"));
                    tab.Add(Text(L("topic." + topics[index] + ".name"), "guide-topic-label"));
                    topicList.Add(tab);
                    // A topic tab shows selected only while the lessons section is open.
                    Chrome(tab, !links && !help && index == topic);
                }
            }
            else if (sectionChanged)
            {
                // Only restyles existing tabs, found by their "guide-topic-<id>" names.
                for (int index = 0; index < topics.Length; index++)
                    Chrome(root.Q<Button>("guide-topic-" + topics[index]), !links && !help && index == topic);
            }
            root.Q("guide-content").style.display = links || help ? DisplayStyle.None : DisplayStyle.Flex;
            root.Q("guide-links").style.display = links ? DisplayStyle.Flex : DisplayStyle.None;
            root.Q("guide-help").style.display = help ? DisplayStyle.Flex : DisplayStyle.None;
            // Set before RenderLesson so SkipWardenStep during the render sees the new state.
            renderedCopy = copy;
            if (lessonChanged) RenderLesson();
            RenderLinkError();
            Chrome(root.Q<Button>("guide-tab"), !links && !help);
            Chrome(root.Q<Button>("guide-links-tab"), links);
            Chrome(helpTab, help);
            renderedMinions = minionsOn;
            renderedDuels = duelsOn;
            rendered = true;
            renderedLanguage = language;
            renderedTopic = topic;
            renderedStep = step;
            renderedCompleted = count;
            renderedLinks = links;
            renderedHelp = help;
            root.Focus();
        }
        finally { refreshing = false; }
    }

    void RenderLesson()
    {
        lesson.Clear();
        // An out-of-range topic gives an empty prefix, which leads to the placeholder below.
        string prefix = topic >= 0 && topic < topics.Length ? "topic." + topics[topic] : "";
        string key = prefix + (detail ? ".detail" : "");
        // A lesson whose copy failed to load -- or whose topic fell outside
        // the shown list -- appears as an honest placeholder, not a
        // blank lesson shell.
        if (prefix.Length == 0 || string.IsNullOrWhiteSpace(L(key + ".title")))
        {
            var empty = Box("guide-empty");
            lesson.Add(empty);
            // "empty" when no topic is shown, "error" when the lesson's title text is blank.
            string state = prefix.Length == 0 ? "empty" : "error";
            empty.Add(Text(L("ui." + state + ".title"), "guide-heading"));
            empty.Add(Text(L("ui." + state + ".text"), "guide-copy"));
            var open = Button("guide-recover", L("ui.open_links"), "", () => ShowLinks(true));
            empty.Add(open);
            Chrome(open);
            return;
        }
        if (step == RECAP_STEP) { RenderRecap(prefix); return; }
        var heading = Box("guide-lesson-heading");
        lesson.Add(heading);
        var headingText = Box("guide-heading-text");
        heading.Add(headingText);
        headingText.Add(Text(L(key + ".title"), "guide-heading"));
        // The intro appears only at steps 0 and 3, the first step of each pass.
        if (step % 3 == 0) headingText.Add(Text(L(key + ".intro"), "guide-copy"));
        // With the warden step skipped, step 5 displays as index 4, so the label reads "5" of 5.
        int visible = SkipWardenStep && step > WARDEN_STEP ? step - 1 : step;
        var progress = Box("guide-progress");
        lesson.Add(progress);
        // The progress row fills {0} with the 1-based shown step and {1} with the total.
        progress.Add(Text(Format(L("ui.step_progress"), visible + 1, VisibleStepCount), "guide-progress-label"));
        var bars = Box("guide-progress-bars");
        progress.Add(bars);
        for (int index = 0; index < VisibleStepCount; index++)
        {
            var bar = Box("guide-progress-bar");
            bar.EnableInClassList("guide-progress-current", index == visible);
            bars.Add(bar);
        }
        var rows = Box("guide-rows");
        lesson.Add(rows);
        // Each pass reuses step1-step3 keys; step 4 maps to "detail.step2".
        int item = step % 3 + 1;
        var row = Box("guide-row");
        rows.Add(row);
        // Two-digit number, for example "05".
        row.Add(Text((visible + 1).ToString("00"), "guide-number"));
        var copy = Box("guide-row-copy");
        row.Add(copy);
        copy.Add(Text(L(key + ".step" + item + ".title"), "guide-row-title"));
        copy.Add(Text(L(key + ".step" + item + ".text"), "guide-copy"));
        var next = Box("guide-next");
        lesson.Add(next);
        var actions = Box("guide-step-actions");
        var nextCopy = Box("guide-next-copy");
        next.Add(nextCopy);
        // The "try next" block shows only at steps 2 and 5, the last step of each pass.
        if (step % 3 == 2)
        {
            nextCopy.Add(Text(L("ui.try_next"), "guide-next-title"));
            nextCopy.Add(Text(L(key + ".next"), "guide-copy"));
        }
        nextCopy.Add(Text(L(prefix + ".route"), "guide-route"));
        next.Add(actions);
        // The lambda reads step at click time; the button is disabled on the first step.
        var back = Button("guide-previous", L("ui.previous_step"), "guide-previous", () => SetStep(step - 1, true));
        back.SetEnabled(step > 0);
        actions.Add(back);
        Chrome(back);
        // The last lesson step's button finishes the section and leads to the recap.
        var button = Button("guide-next", (step < RECAP_STEP - 1 ? L("ui.next_step") : L("ui.finish_section")) + " →", "", Advance);
        actions.Add(button);
        Chrome(button);
    }

    void RenderRecap(string prefix)
    {
        var heading = Box("guide-lesson-heading");
        lesson.Add(heading);
        heading.Add(Text(L(prefix + ".name"), "guide-heading"));
        var center = Box("guide-recap-center");
        lesson.Add(center);
        VisualElement pair = null;
        for (int visible = 0; visible < VisibleStepCount; visible++)
        {
            // Cards are grouped two per pair box; an odd count leaves the last pair with one card
            // and no "first" class.
            bool firstInPair = visible % 2 == 0;
            if (firstInPair)
            {
                pair = Box("guide-recap-pair");
                center.Add(pair);
            }
            // Maps the shown index back to the real step; with the skip, shown 4 becomes step 5,
            // titled "detail.step3.title".
            int actual = SkipWardenStep && visible >= WARDEN_STEP ? visible + 1 : visible;
            var card = Box("guide-recap-card");
            pair.Add(card);
            if (firstInPair && visible + 1 < VisibleStepCount) card.AddToClassList("guide-recap-first");
            card.Add(Text((visible + 1).ToString(), "guide-recap-number"));
            string item = prefix + (actual >= 3 ? ".detail" : "") + ".step" + ((actual % 3) + 1) + ".title";
            card.Add(Text(L(item), "guide-recap-title"));
        }
        var done = Box("guide-recap-done");
        center.Add(done);
        done.Add(Text(L(AllComplete ? "ui.all_done" : "ui.section_done"), "guide-heading"));
        done.Add(Text(L("ui.done"), "guide-copy"));
        var footer = Box("guide-recap-footer");
        lesson.Add(footer);
        // Back from the recap returns to the last lesson step.
        var back = Button("guide-previous", L("ui.previous_step"), "guide-previous", () => SetStep(RECAP_STEP - 1, true));
        footer.Add(back);
        Chrome(back);
        // Once every lesson is read the button reads "play" and Advance closes the guide.
        var button = Button("guide-next", L(AllComplete ? "ui.play" : "ui.next") + " →", "", Advance);
        footer.Add(button);
        Chrome(button);
    }

    void RenderLinks()
    {
        root.Q<Label>("guide-links-title").text = L("ui.links.title");
        root.Q<Label>("guide-links-description").text = L("ui.links.description");
        var grid = root.Q("guide-links-grid");
        grid.Clear();
        for (int start = 0; start < Links.Length; start += 2)
        {
            var row = Box("guide-link-row");
            grid.Add(row);
            for (int index = start; index < start + 2; index++)
            {
                if (index >= Links.Length)
                {
                    VisualElement spacer = Box("guide-link-spacer");
                    // Zero basis with flex-grow makes the spacer take the missing column's width.
                    spacer.style.flexGrow = 1;
                    spacer.style.flexBasis = 0;
                    row.Add(spacer);
                    continue;
                }
                string target = Links[index];
                var link = Button("guide-link-" + target, "", "guide-link", () =>
                {
                    // A false return from openLink turns on the error message; a later success
                    // clears it.
                    linkError = !openLink(target);
                    RenderLinkError();
                });
                if (index == start) link.AddToClassList("guide-link-first");
                var copy = Box("guide-link-copy");
                link.Add(copy);
                copy.Add(Text(L("link." + target + ".name"), "guide-link-title"));
                copy.Add(Text(L("link." + target + ".hint"), "guide-link-hint"));
                link.Add(Text("↗", "guide-link-arrow"));
                row.Add(link);
                // The community link gets its own decoration; every other link
                // keeps the quiet menu chrome.
                if (target == "discord") DiscordLinkButton.Decorate(link, null);
                else Chrome(link);
            }
        }
        RenderLinkError();
    }

    static bool DuelsOn(ObjectHelper helper)
    {
        return helper != null && helper.PlayerGeneral != null && helper.PlayerGeneral.FeatureOn("duel_v1");
    }

    /// <summary>Topic index buttons open the matching help topic through openTopic.</summary>
    void RenderHelp(bool minionsOn, bool duelsOn)
    {
        root.Q<Label>("guide-help-title").text = L("ui.topics.title");
        root.Q<Label>("guide-help-description").text = L("ui.topics.description");
        var list = root.Q<ScrollView>("guide-help-grid");
        list.Clear();
        // The help list depends on the minion and duel flags, which is why Refresh rebuilds it
        // when either changes.
        string[] topicIds = TutorialConfig.HelpTopicsFor(minionsOn, duelsOn);
        for (int start = 0; start < topicIds.Length; start += HELP_COLUMNS)
        {
            var row = Box("guide-help-row");
            list.Add(row);
            for (int column = start; column < start + HELP_COLUMNS; column++)
            {
                if (column >= topicIds.Length)
                {
                    // Pads the last row to HELP_COLUMNS cells.
                    row.Add(Box("guide-help-spacer"));
                    continue;
                }
                string id = topicIds[column];
                // id is declared inside the loop, so each button opens its own topic.
                var topic = Button("guide-help-" + id, "", "guide-help-topic", () => openTopic(id));
                // The label text comes from TutorialConfig's title, not from L.
                topic.Add(Text(TutorialConfig.GetTutorial(id).Title, "guide-help-label"));
                row.Add(topic);
                Chrome(topic);
            }
        }
    }

    void RenderLinkError()
    {
        var error = root.Q<Label>("guide-link-error");
        // The label collapses when there is no error.
        error.text = linkError ? L("ui.link_error") : "";
        error.style.display = linkError ? DisplayStyle.Flex : DisplayStyle.None;
    }

    public void SetViewport(int width, int height, Rect safe, bool pc)
    {
        // The root is sized in scaled units so it fills the pixel viewport; for example 1920
        // pixels at scale 1.5 gives 1280.
        float scale = UiScale.ScaleForViewport(new Vector2(width, height), safe);
        // The pc argument affects only the small-phone class; the other layout classes are fixed
        // here.
        root.AddToClassList("guide-pc");
        root.RemoveFromClassList("guide-phone");
        root.RemoveFromClassList("guide-pc-small");
        root.RemoveFromClassList("guide-compact");
        root.EnableInClassList("guide-small-phone", !pc && scale > 0f && scale < 1f);
        root.style.width  = width  / scale;
        root.style.height = height / scale;
        root.style.paddingLeft = root.style.paddingRight = root.style.paddingTop = root.style.paddingBottom = 0;
        PanelWindowSizing.PlacePixels(root.Q("game-guide"), safe, new Vector2(width, height), scale);
        // dpi is passed only on phones, preferring the captured value when one is set.
        LayoutClose(scale, UiScale.Phone ? (captureDpi >= 0f ? captureDpi : Screen.dpi) : 0f);
    }


    void LayoutClose(float scale, float dpi)
    {
        var button = root.Q<Button>("guide-close");
        var parent = button.parent;
        // Effective pixel scale of the close button: the UI scale times the parent's world
        // x-scale.
        float pixels = scale * parent.worldTransform.lossyScale.x;
        // Negative, zero and NaN dpi all become 0.
        if (!(dpi > 0f)) dpi = 0f;
        // Skips the layout when neither input changed since the last call.
        if (pixels == closePixels && dpi == closeDpi) return;
        closePixels = pixels;
        closeDpi = dpi;
        InventoryPresentation.LayoutClose(button, pixels, dpi, 52f);
    }
}
