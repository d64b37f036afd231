/*
 * Builds and drives a gem shop panel inside a host element: four offer cards, each with an
 * animated light layer, a price label and a buy button, plus balance, status, payment note and a
 * hidden contact support button. Refresh or RefreshAt stores a GemShopSnapshot as current and
 * rebinds every label from it. The click handlers read current, so buttons do nothing until the
 * first refresh. A buy click sets submitted and disables all buttons until Tick sees a non-pending
 * snapshot. SetAnimationActive schedules Animate, which pushes the elapsed time into each GemLight
 * so it repaints with Painter2D.
 */
using System.Linq;
using Cyrolin.UI.Hud;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// UI Toolkit presenter for gem offers. Callers supply the native purchase and close services.
/// </summary>
public sealed class GemShopView : System.IDisposable
{
    /// <summary>
    /// Delay between scheduled Animate calls once animation runs; 50 ms gives about twenty light
    /// updates per second.
    /// </summary>
    const int ANIMATION_INTERVAL_MS = 50;

    readonly VisualElement root;
    readonly Button contactSupport;
    /// <summary>
    /// The three arrays hold one slot per offer card built by the Enumerable.Range(0, 4) loop, and
    /// RefreshAt reads snapshot.Prices, ResolvePrices and Available at the same indexes 0 to 3, so
    /// a snapshot must carry at least four entries in each.
    /// </summary>
    readonly Button[] buy = new Button[4];
    readonly Label[] prices = new Label[4];
    readonly GemLight[] lights = new GemLight[4];
    readonly bool shopReducedMotion;
    /// <summary>
    /// Created lazily on the first visible SetAnimationActive call; afterwards it is only paused
    /// and resumed, never rebuilt.
    /// </summary>
    IVisualElementScheduledItem animation;
    /// <summary>
    /// Stays null until the first refresh; click handlers and Tick return early while it is null.
    /// </summary>
    GemShopSnapshot current;
    /// <summary>
    /// Set by a buy click and cleared only in Tick; while true, RefreshControls keeps every
    /// non-guest button disabled.
    /// </summary>
    bool submitted;
    float submittedAt;
    /// <summary>
    /// The -1 values can never equal a real argument, so the constructor's LayoutClose(0, 0) always
    /// passes the cache check and runs.
    /// </summary>
    float closeScale = -1f;
    float closeDpi = -1f;
    public VisualElement Root => root;
    public GemShopView(VisualElement host, System.Action<int> purchase, System.Action close)
    {
        root = host.Q("gemShop");
        CollectionText.Initialize(root);
        CollectionCaptions.GemShop(root);
        CollectionText.Set(root.Q<Label>(null, "gem-shop-title"), () => GemShopSnapshot.Text("title", "Gem Shop"));
        CollectionText.Set(root.Q<Label>(null, "gem-shop-section"), () => GemShopSnapshot.Text("premium", "Premium gems"));
        CollectionText.Set(root.Q<Label>(null, "gem-shop-subtitle"), () => GemShopSnapshot.Text("choosecrate", "Choose a gem crate"));
        CollectionText.Tooltip(root.Q("shopClose"), () => GemShopSnapshot.Text("close", "Close Gem Shop"));
        Frame(root, "button");
        Frame(root.Q("catalog"), "panel");
        Frame(root.Q("balanceFrame"), "button");
        // The sprite is null when no resource database instance exists, and that null is still
        // handed to AtlasIcon.Set.
        Sprite gem = list_of_resourcesDB.instance?.getItemIcon(7701);
        root.Q("shopEmblem").RemoveFromHierarchy();
        PanelWindowSizing.HeaderIdentity(root.Q<Label>(null, "gem-shop-title"), "GemStore");
        foreach (string id in new[] { "balanceIcon", "sectionGem", "subtitleGem", "statusGem" })
        {
            AtlasIcon.Set(root.Q(id), gem);
        }
        root.Q<Button>("shopClose").clicked += close;
        // Leaves closeScale at 0, so ApplyContactSupportTouchFloor uses its 52 fallback until a
        // positive scale arrives.
        LayoutClose(0f, 0f);
        string[] amounts = { "100", "420", "1,050", "2,800" };
        string[] tween = { "sapphire", "amethyst", "promoted", "best" };
        Color[] foil = { new Color(0.30f, 0.59f, 0.92f), new Color(0.70f, 0.44f, 0.96f), new Color(0.31f, 0.70f, 1f), new Color(1f, 0.76f, 0.28f) };
        foreach (int i in Enumerable.Range(0, 4))
        {
            // The buy handler captures this copy, so each button passes its own card number to
            // purchase.
            int index = i;
            VisualElement card = Element("offer" + i, "gem-shop-card");
            card.AddToClassList(tween[i]); card.style.overflow = Overflow.Hidden;
            lights[i] = new GemLight(foil[i], i) { name = "foil" + i }; lights[i].AddToClassList("gem-shop-light"); card.Add(lights[i]);
            // Card 2 gets the featured eyebrow, card 3 best value, and cards 0 and 1 the plain
            // crate caption.
            card.Add(Text(() => i == 2 ? GemShopSnapshot.Text("featured", "FEATURED") : i == 3 ? GemShopSnapshot.Text("best", "BEST VALUE") : GemShopSnapshot.Text("crate", "GEM CRATE"), "gem-shop-eyebrow"));
            VisualElement body = Element("", "gem-shop-offer-body");
            VisualElement heading = Element("", "gem-shop-offer-heading");
            heading.Add(Text(() => amounts[i], "gem-shop-amount")); VisualElement units = Element("", "gem-shop-units-row"); VisualElement unitGem = Element("offerGem" + i, "gem-shop-inline-icon"); unitGem.pickingMode = PickingMode.Ignore; AtlasIcon.Set(unitGem, gem); units.Add(unitGem);
            units.Add(Text(() => GemShopSnapshot.Text("gems", "Gems"), "gem-shop-units")); heading.Add(units); body.Add(heading);
            // Crate art keys count up from 4010, so card 2 looks up the sprite named "4012".
            VisualElement art = Element("art" + i, "gem-shop-art"); art.pickingMode = PickingMode.Ignore; VisualElement crate = Element("crate" + i, "gem-shop-crate"); crate.pickingMode = PickingMode.Ignore; AtlasIcon.Set(crate, list_of_resourcesDB.instance?.getSpriteFromAllAtlas((4010 + i).ToString())); art.Add(crate); body.Add(art); card.Add(body);
            VisualElement purchaseArea = Element("", "gem-shop-purchase");
            // The price label shows the unavailable text until RefreshAt binds the snapshot price.
            prices[i] = Text(() => GemShopSnapshot.Text("priceUnavailable", "Price unavailable."), "gem-shop-price"); prices[i].name = "price" + i; purchaseArea.Add(prices[i]);
            buy[i] = new Button(() =>
            {
                if (current == null) return;
                // Guest lock is checked before the submitted and availability guards, so a locked
                // player always sees the lock reason rather than a silent no-op.
                if (current.GuestLocked) { ShowGuestLockReason(); return; }
                if (submitted || current.Pending || !current.Available[index]) return; submitted = true;
                // Every button is disabled before purchase runs, so a second tap cannot start
                // another purchase while the first is outstanding.
                submittedAt = Time.unscaledTime; foreach (Button b in buy) b.SetEnabled(false); purchase(index);
            }) { name = "buy" + i, text = GemShopSnapshot.Text("unavailable", "Unavailable") };
            buy[i].AddToClassList("gem-shop-buy"); buy[i].AddToClassList("ll-btn"); buy[i].AddToClassList("ll-v3-button"); purchaseArea.Add(buy[i]);
            card.Add(purchaseArea);
            root.Q("offers").Add(card);
        }
        // Read once at construction; a later change to this preference is not seen by this view.
        shopReducedMotion = PrefsCache.GetInt("ui.gemShop.reduceMotion", 0) != 0;
        contactSupport = new Button(() =>
        {
            if (current == null) return;
            // Falls back to purchase_failed, and the text falls back from the refusal text to the
            // resolved or plain status title.
            string reasonCode = string.IsNullOrEmpty(current.SupportReasonCode) ? "purchase_failed" : current.SupportReasonCode;
            string customText = string.IsNullOrEmpty(current.SupportRefusalText) ? (current.ResolveTitle?.Invoke() ?? current.Title) : current.SupportRefusalText;
            SupportContact.StartSupportFlow(ObjectHelper.Current, reasonCode, reasonCode, customText);
        }) { name = "gem-shop-contact-support" };
        contactSupport.text = SupportContact.ButtonLabel();
        contactSupport.AddToClassList("ll-btn");
        contactSupport.AddToClassList("ll-v3-button");
        contactSupport.style.display = DisplayStyle.None;
        CollectionText.Set(contactSupport, () => SupportContact.ButtonLabel());
        root.Q(null, "gem-shop-footer")?.Add(contactSupport);
        ApplyContactSupportTouchFloor();
        // Height below 440 adds gem-shop-short and height from 620 adds gem-shop-large; a 500-tall
        // panel gets neither class.
        root.RegisterCallback<GeometryChangedEvent>(_ =>
        {
            root.EnableInClassList("gem-shop-short", root.contentRect.height < 440f);
            root.EnableInClassList("gem-shop-large", root.contentRect.height >= 620f);
        });
    }

    /// <summary>
    /// Runs the light animation only when visible and neither reduced-motion setting is on;
    /// otherwise it pauses and resets the lights to time 0.
    /// </summary>
    internal void SetAnimationActive(bool visible)
    {
        if (visible && !shopReducedMotion && !HudRuntimeController.ReducedMotion)
        {
            if (animation?.isActive == true)
            {
                return;
            }

            if (animation == null)
            {
                animation = root.schedule.Execute(Animate).Every(ANIMATION_INTERVAL_MS);
            }
            else
            {
                animation.Resume();
            }

            // Draws at once so the lights do not wait one interval for their first frame.
            Animate();
            return;
        }

        // Returns when nothing is running, so the reset to time 0 happens only on a real pause.
        if (animation?.isActive != true)
        {
            return;
        }

        animation.Pause();
        SetAnimationTime(0f);
    }

    void Animate() => SetAnimationTime(Time.unscaledTime);

    public void ShowGuestLockReason()
        => CollectionText.Set(root.Q<Label>("statusDetail"), () => GuestAccount.CheckoutLockReason);

    public void Refresh(GemShopSnapshot snapshot) => RefreshAt(snapshot, Time.unscaledTime);
    /// <summary>
    /// Taking now as a parameter lets callers supply the clock; Tick runs first so a finished
    /// submission is cleared before the buttons are re-enabled.
    /// </summary>
    public void RefreshAt(GemShopSnapshot snapshot, float now)
    {
        current = snapshot;
        Tick(now);
        // These delegates capture the snapshot argument, not the current field.
        CollectionText.Set(root.Q<Label>("balance"), () => snapshot.Balance);
        CollectionText.Set(root.Q<Label>("statusTitle"), () => snapshot.ResolveTitle?.Invoke() ?? snapshot.Title);
        if (snapshot.GuestLocked)
        {
            ShowGuestLockReason();
        }
        else
        {
            CollectionText.Set(root.Q<Label>("statusDetail"), () => snapshot.ResolveDetail?.Invoke() ?? snapshot.Detail);
        }
        CollectionText.Set(root.Q<Label>("paymentNote"), () => snapshot.Web ? GemShopSnapshot.Text("webnote", "Payment takes place in the web shop.") : GemShopSnapshot.Text("storepricenote", "Store prices. Check the final price before payment."));
        if (contactSupport != null)
        {
            contactSupport.style.display = snapshot.ShowContactSupport ? DisplayStyle.Flex : DisplayStyle.None;
            ApplyContactSupportTouchFloor();
        }
        foreach (int i in Enumerable.Range(0, 4))
        {
            // A per-offer resolver, when present, wins over the static price string.
            CollectionText.Set(prices[i], () => snapshot.ResolvePrices[i]?.Invoke() ?? snapshot.Prices[i]);
            buy[i].EnableInClassList("ll-btn-locked", snapshot.GuestLocked);
            PanelWindowSizing.CraftLock(buy[i], snapshot.GuestLocked);
            // Button text priority is pending, then available (web shop or store buy), then
            // unavailable.
            CollectionText.Set(buy[i], () => snapshot.Pending ? GemShopSnapshot.Text("wait", "Please wait") : snapshot.Available[i] ? (snapshot.Web ? GemShopSnapshot.Text("openshop", "Open shop") : ArmoryLocalizationHelper.LocalizeWithFallback("ui.buy", "Buy")) : GemShopSnapshot.Text("unavailable", "Unavailable"));
        }
        RefreshControls();
    }

    public void Tick(float now)
    {
        // Clears submitted once the snapshot is no longer pending; for web purchases it also waits
        // one second, so a click at 10.0 stays locked at 10.4 and clears at 11.0.
        if (!submitted || current == null || current.Pending || (current.Web && now - submittedAt < 1f)) return;
        submitted = false; RefreshControls();
    }

    void RefreshControls()
    {
        // Guest-locked buttons stay enabled on purpose, so a click reaches the handler and shows
        // the lock reason.
        for (int i = 0; i < buy.Length; i++) buy[i].SetEnabled(current.GuestLocked || (current.Available[i] && !current.Pending && !submitted));
    }

    public void LayoutClose(float scale, float dpi)
    {
        // Repeated calls with the same scale and DPI skip all the layout work.
        if (scale == closeScale && dpi == closeDpi) return; closeScale = scale; closeDpi = dpi;
        Button close = root.Q<Button>("shopClose");
        float touch = InventoryPresentation.LayoutClose(close, scale, dpi);
        // The touch size from InventoryPresentation squares the close button's parent and sets a
        // minimum height on the grandparent row.
        close.parent.style.width = close.parent.style.height = touch;
        close.parent.parent.style.minHeight = touch;
        ApplyContactSupportTouchFloor();
    }

    void ApplyContactSupportTouchFloor()
    {
        if (contactSupport == null)
        {
            return;
        }
        // Any scale of zero or below falls back to a fixed 52.
        float touch = closeScale > 0f ? UiScale.TouchFloor(closeScale) : 52f;
        contactSupport.style.minWidth = touch;
        contactSupport.style.minHeight = touch;
        if (contactSupport.parent != null)
        {
            // Visibility comes from the inline display style that RefreshAt sets, so this must run
            // after that style changes, as RefreshAt does.
            bool show = contactSupport.style.display != DisplayStyle.None;
            contactSupport.parent.style.minHeight = show ? new StyleLength(touch) : StyleKeyword.Null;
            contactSupport.parent.style.height = show ? new StyleLength(StyleKeyword.Auto) : StyleKeyword.Null;
        }
    }

    public void SetSafeArea(Rect safe, Vector2 viewport)
    {
        PanelWindowSizing.ApplyBounds(root, safe, viewport);
        float p = PanelPadding.Get(root);
        // One padding value from PanelPadding is applied to all four sides.
        root.style.paddingTop = root.style.paddingBottom = root.style.paddingLeft = root.style.paddingRight = p;
    }

    /// <summary>
    /// Also used with 0 by SetAnimationActive to park every light at its start position.
    /// </summary>
    internal void SetAnimationTime(float seconds)
    {
        foreach (GemLight light in lights)
        {
            light.Time = seconds;
            light.MarkDirtyRepaint();
        }
    }

    public void Dispose() { animation?.Pause(); CollectionText.Dispose(root); PanelWindowSizing.ClearBounds(root); }

    static VisualElement Element(string name, string style) { VisualElement e = new VisualElement { name = name }; e.AddToClassList(style); return e; }
    static Label Text(System.Func<string> value, string style) { Label l = new Label(value()) { pickingMode = PickingMode.Ignore }; CollectionText.Set(l, value); l.AddToClassList(style); return l; }
    static void Frame(VisualElement element, string name) => Art(element, "inventory_pilot_" + name);
    static void Art(VisualElement element, string name)
    {
        var db = list_of_resourcesDB.instance;
        if (db != null) element.style.backgroundImage = new StyleBackground(db.getCachedSpriteFromUi2Atlas(name));
    }
    internal sealed class GemLight : VisualElement
    {
        readonly Color color;
        readonly int index;
        readonly float strength;
        public float Time;
        public GemLight(Color color, int index, float? strength = null)
        {
            this.color = color;
            this.index = index;
            // The default strength rises with the card index: 0.045 for card 0 and 0.15 for card
            // 3.
            this.strength = strength ?? (0.045f + (index * 0.035f));
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext context)
        {
            float width = contentRect.width;
            float height = contentRect.height;
            if (width <= 0f || height <= 0f)
            {
                return;
            }

            Painter2D painter = context.painter2D;
            // One full sweep takes six seconds, and each card is offset by 0.09 of a cycle so the
            // bands do not move in step.
            float phase = Mathf.Repeat((Time / 6f) + (index * 0.09f), 1f);
            // The band travels from past the left edge, including the slant of 0.45 times the
            // height, to twice the width, so it starts and ends out of view.
            float x = Mathf.Lerp(-width - (height * 0.45f), width * 2f, phase);
            for (int i = 0; i < 24; i++)
            {
                // The 24 strips span one card width centered on x, from -width/2 to 11/24 of the
                // width.
                float offset = (i - 12) * width / 24f;
                // The fade forms a triangle that peaks at the middle strips and falls to 1/24 at
                // both ends.
                float fade = 1f - Mathf.Abs(i - 11.5f) / 12f;
                // Each strip's hue steps around the color wheel and drifts with phase, mixed 65
                // percent into the card's foil color.
                Color col = Color.Lerp(color, Color.HSVToRGB(Mathf.Repeat((i / 24f) + (phase * 0.2f), 1f), 0.45f, 1f), 0.65f);
                col.a = strength * fade;
                painter.fillColor = col;
                float left = x + offset;
                // The extra half unit makes neighboring strips overlap slightly.
                float stripWidth = (width / 24f) + 0.5f;
                painter.BeginPath();
                painter.MoveTo(new Vector2(left, 0));
                painter.LineTo(new Vector2(left + stripWidth, 0));
                // Each strip is a parallelogram whose bottom edge is shifted left by 0.45 times
                // the height, which gives the diagonal slant.
                painter.LineTo(new Vector2(left + stripWidth - (height * 0.45f), height));
                painter.LineTo(new Vector2(left - (height * 0.45f), height));
                painter.ClosePath();
                painter.Fill();
            }
            // Brighter sweep that crosses over the bands above.
            for (int i = 0; i < 8; i++)
            {
                // The eight 3-unit strips run from x-12 to x+12; the inner strips get the full
                // strength and the outer ones 0.125 of it.
                float left = x + ((i - 4) * 3);
                painter.fillColor = new Color(1f, 1f, 1f, strength * (1f - (Mathf.Abs(i - 3.5f) / 4f)));
                painter.BeginPath();
                painter.MoveTo(new Vector2(left, 0));
                painter.LineTo(new Vector2(left + 3, 0));
                painter.LineTo(new Vector2(left + 3 - (height * 0.45f), height));
                painter.LineTo(new Vector2(left - (height * 0.45f), height));
                painter.ClosePath();
                painter.Fill();
            }
        }
    }
}
