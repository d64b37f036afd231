/*
 * Builds the HUD status panel: name strip, VIP and outlaw marks, level and experience, HP and MP
 * bars, the menu button, the wallet, recovery and combat lines, a VIP detail overlay and an
 * optional minion shortcut. Status() lays the panel out from Data.expBarPosition and
 * Data.expNumbers and creates elements that later code finds by name. RefreshVip, ApplyOutlaw and
 * RefreshMinionProgress look those elements up again and compare cached "shown" fields with Data,
 * so they rewrite the UI only when something changed. RefreshMinionProgress can grow the panel,
 * writing the new height into geometry and queueing a re-layout.
 */
using System;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyrolin.UI.Hud
{
    public sealed partial class HudView : IDisposable
    {
        /// <summary>
        /// Builds the whole status panel under the "menu-status" widget; helpers further down use
        /// the element names assigned here.
        /// </summary>
        void Status()
        {
            float valueScale = UiScale.Phone ? 1f : Mathf.Min(1f, DesktopStatusTextMaxScale * UiScale.HudFactor / LayoutPixels);
            // Position 1 gives the panel no experience bar of its own, and ExperienceShown then
            // points at "bottom-exp"; any other value gives the panel its own bar.
            int place = Data.expBarPosition;
            bool ownBar = place != 1;
            bool expNumbers = ownBar && Data.expNumbers;
            // BlockHeight gives 35 for position 1, 58 with numbers and 44 otherwise; barBlock
            // stays at 35 in numbers mode so the HP/MP bars and the menu face keep the compact
            // size while the extra height holds the numbers row.
            float block = BlockHeight(place, Data.expNumbers), barBlock = expNumbers ? 35 : block;
            // The wallet strip starts below the 22-high header, the block and a 2-pixel gap; for
            // example 22 + 44 + 2 = 68 with an own bar and no numbers.
            float statusGoldTop = 22 + block + 2;
            VisualElement status = Widget("menu-status", 16f, 16f, StatusWidth,
                StatusPanelHeight(place, Data.expNumbers));
            VisualElement nameStrip = StatusStrip(status, "status-name-strip", 0f, 0f, 20f);
            StatusStrip(status, "status-gold-strip", statusGoldTop, 58.333332f, WalletStripHeight);
            VisualElement header = Node(status, "status-header", "hud-row");
            Place(header, 8f, 2f, 0f, 16f); ToRightMargin(header, 8f);
            Label player = Caption(header, "status-name", Data.playerName, 16);
            player.AddToClassList("hud-ellipsis");
            player.style.flexGrow = 0; player.style.flexShrink = 1; player.style.marginRight = 4f;
            Button vip = new Button(() => ToggleVipDetail(status)) { name = "status-vip", focusable = false };
            vip.AddToClassList("hud-transparent"); vip.AddToClassList("hud-row");
            header.Add(vip);
            HudIcon(vip, "hud_v3_vip", 14f);
            Caption(vip, "status-vip-left", "", QuestLineRoom, true);
            Button outlaw = new Button(ToggleKarmaDetail) { name = "status-outlaw", focusable = false };
            outlaw.AddToClassList("hud-transparent"); outlaw.AddToClassList("hud-row"); outlaw.AddToClassList("hud-outlaw-mark");
            header.Add(outlaw);
            Label outlawMark = Caption(outlaw, "status-outlaw-mark", "", QuestLineRoom, true);
            localization.Bind(outlawMark, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.outlaw.mark", "PK"));
            InventoryPresentation.Palette(outlawMark, "text", "--ui-danger");
            // Clearing the cache flag makes ApplyOutlaw write the new mark even if Data has not
            // changed since an earlier build.
            outlawApplied = false;
            ApplyOutlaw(status);
            vip.RegisterCallback<GeometryChangedEvent>(_ => ApplyVipOverlayStyle(), TrickleDown.NoTrickleDown);
            outlaw.RegisterCallback<GeometryChangedEvent>(_ => ApplyKarmaOverlayStyle(), TrickleDown.NoTrickleDown);
            // Pins the name to VipNameMinWidth; RefreshVip resets minWidth to the same value when
            // no VIP plan is active.
            player.style.minWidth = player.style.maxWidth = VipNameMinWidth;
            player.style.visibility = Visibility.Hidden;
            VisualElement headerSpacer = Node(header, "status-vip-spacer");
            headerSpacer.style.flexGrow = 1; headerSpacer.style.flexShrink = 1;
            HudIcon(header, "stat_player_level", 15);
            Label level = Caption(header, "status-level", Data.level.ToString(), ownBar ? 16 : 12);
            level.style.marginRight = ownBar ? 3 : 6;
            // expPercentLabel stays null unless the header shows a percent, and expPercentShown
            // caches the value written to it.
            expPercentLabel = null;
            if (ownBar && !Data.expNumbers)
            {
                Caption(header, null, "·", 16).style.marginRight = 3;
                // At max level ExpBarPercent returns -1, which makes ExpText show ExpMaxText
                // instead of a percent.
                int initialPercent = ExpBarPercent(Data);
                Label percent = Caption(header, "status-exp-value", ExpText(initialPercent), 16);
                percent.style.marginRight = 4;
                expPercentLabel = percent;
                expPercentShown = initialPercent;
            }
            else if (!ownBar && Data.expNumbers)
            {
                Caption(header, null, "·", 16).AddToClassList("hud-status-exp-dot");
                Label shortNumbers = Caption(header, "status-exp-numbers", "", 16);
                MenuTextStyles.SetFontSize(shortNumbers, 16, 16);
                shortNumbers.AddToClassList("hud-status-exp-short");
            }
            HudIcon(header, "stat_rebirth_count", 15);
            Label rebirth = Caption(header, "status-rebirth", Data.rebirth.ToString(), QuestLineRoom, true);
            // Both the header and the rebirth label rerun the rebirth overlay styling, because
            // either one's size can change the layout it depends on.
            header.RegisterCallback<GeometryChangedEvent>(_ => ApplyRebirthOverlayStyle(), TrickleDown.NoTrickleDown);
            rebirth.RegisterCallback<GeometryChangedEvent>(_ => ApplyRebirthOverlayStyle(), TrickleDown.NoTrickleDown);

            // Bars start half a block to the right so they clear the round menu face, and caption
            // pads the text beyond it; with barBlock 44 this gives fillRadius 23.5 and caption 8 +
            // 44 + 4 - 23.5 = 32.5.
            float fillRadius = 1.5f + barBlock / 2, fillLeft = fillRadius,
                caption = 8f + barBlock + 4f - fillRadius;
            for (int i = 0; i < 2; i++)
            {
                bool health = i == 0;
                string name = health ? "status-hp" : "status-mp";
                // HP sits at the block top and MP is pushed down so its bottom meets the block
                // bottom: with barBlock 44, MP top is 50 and it ends at 66 = 22 + 44.
                float fillTop = 22f + (health ? 0 : barBlock - 16);
                VisualElement fill = BarTrack(status, name, fillLeft, fillTop, 16f, 6f);
                HudDrawing liquid = new HudDrawing("liquid", !health) { name = name + "-bar", Feedback = health ? healthFeedback : manaFeedback, Value = health ? Ratio(Data.hp, Data.maxHp) : Ratio(Data.mp, Data.maxMp) };
                liquid.AddToClassList("hud-fill"); fill.Add(liquid); drawings.Add(liquid);
                if (health)
                {
                    // Only the HP bar gets a host for status effects, inset one pixel inside that
                    // bar.
                    VisualElement effectHost = Node(status, "status-effects-host");
                    Place(effectHost, fillLeft + 1f, fillTop + 1f, 0f, 14f);
                    ToRightMargin(effectHost, 2.5f);
                    liquid.EffectHost = effectHost;
                }
                // BarTrack returns the inner track, so fill.parent is the frame; putting the text
                // row there keeps it out of the track's hidden-overflow clipping.
                VisualElement row = VitalTextRow(fill.parent, caption);
                row.AddToClassList("hud-fill"); Label burden = Caption(row, name + "-caption", "", 9, true);
                string resource = health ? "HP" : "MP";
                localization.Bind(burden, () => HudCopy.Text(resource));
                VisualElement value = Caption(row, name + "-value", (health ? Data.hp : Data.mp).ToString("N0"), 12);
                value.style.flexGrow = 1; value.style.unityTextAlign = TextAnchor.MiddleRight;
            }
            if (expNumbers)
            {
                // In numbers mode expCenter is 22 + 35 + 3 = 60, so the 20-high bar centred at 70
                // spans 60 to 80, which matches 22 + 58, and the numbers label covers the same
                // span.
                float expCenter = 22f + barBlock + 3;
                ExperienceRow(status, 1.5f, expCenter + 10, 20f, 4f);
                VisualElement numbers = Text(status, "", 5.5f, expCenter, 0f, 20f, 16);
                numbers.name = "status-exp-numbers"; numbers.AddToClassList("hud-status-text"); ToRightMargin(numbers, 5.5f);
                MenuTextStyles.SetFontSize(numbers, 16, 16);
                numbers.style.height = 20;
                numbers.style.unityTextAlign = TextAnchor.MiddleCenter;
                numbers.RegisterCallback<GeometryChangedEvent>(_ => FitExpNumbersText((Label)numbers));
            }
            else if (ownBar)
            {
                // The thin bar is centred in the gap between the HP and MP bars; with block 44 its
                // centre is 44, so it spans 41 to 47, between HP ending at 38 and MP starting at
                // 50.
                ExperienceRow(status, fillLeft, 22 + block / 2);
            }
            MenuButton(status, barBlock);
            // A click pins the experience detail, while a mouse hover shows it and leaving hides
            // it; touch pointers only get the click.
            Button expTap = new Button(() => ShowExpDetail(status, true)) { name = "status-exp-tap", focusable = false };
            expTap.AddToClassList("hud-transparent"); status.Add(expTap);
            float expTapHeight = Mathf.Max(52f, block); float expTapTop = 22f;
            Place(expTap, 53.5f, expTapTop, 0f, expTapHeight); ToRightMargin(expTap, 0f);
            // The header and menu button were added before expTap, so they are raised above it and
            // keep their own clicks where the tap area overlaps them.
            header.BringToFront(); status.Q("hud-open-menu").BringToFront();
            expTap.RegisterCallback<PointerEnterEvent>(e => { if (e.pointerType == PointerType.mouse) ShowExpDetail(status, false); });
            expTap.RegisterCallback<PointerLeaveEvent>(e => { if (e.pointerType == PointerType.mouse) HideExpDetail(status); });
            VisualElement wallet = Node(status, "status-wallet", "hud-row");
            Place(wallet, 8f, statusGoldTop + 1, 0f, 16f); ToRightMargin(wallet, 8f);
            HudIcon(wallet, "hud_v3_gold", 13);
            Caption(wallet, "status-gold", Data.gold, MapPlaceTextSize).style.flexGrow = 1;
            HudIcon(wallet, "item:7701", 13);
            Caption(wallet, "status-gems", Data.gems, MapPlaceTextSize).style.flexGrow = 1;
            // Recovery text goes directly below the wallet strip, at the full panel height.
            float combatTop = StatusPanelHeight(place, Data.expNumbers);
            VisualElement recovery = Text(status, Data.recoveringGold, 8, combatTop, 204, 20, 16);
            recovery.name = "status-recovery"; recovery.style.display = string.IsNullOrEmpty(Data.recoveringGold) ? DisplayStyle.None : DisplayStyle.Flex;
            Label combat = Text(status, "", 8, StatusCombatTop(Data), 204, 22, 16);
            combat.name = "status-combat";
            localization.Bind(combat, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.playerstats.account.group.combat", "Combat"));
            combat.style.display = Data.inCombat ? DisplayStyle.Flex : DisplayStyle.None; header.BringToFront();
            // The VIP detail overlay starts hidden; the vip button's toggle shows it and
            // RefreshVip fills its text.
            VisualElement overlay = Text(status, "", 0f, MapPlaceLine, w: StatusWidth, h: block + 2 + 4, 14);
            overlay.name = "status-vip-detail";
            ApplyBackgroundToken(overlay, "--ui-hud-plate-raised"); overlay.style.whiteSpace = WhiteSpace.Normal;
            overlay.style.paddingLeft = 8f; overlay.style.paddingRight = 8f; overlay.style.display = DisplayStyle.None;
            vipDirty = true; RefreshVip(status);
            // Forcing vipDirty every 60 seconds rebuilds the VIP text so remaining time stays
            // current even when Data does not change.
            status.schedule.Execute(() => { vipDirty = true; RefreshVip(status); }).Every(60000);
            // The experience detail lives in the overlays layer instead of the panel, with
            // automatic width but at least StatusWidth.
            Label expOverlay = Text(overlays, "", 0f, 0f, w: 0f, h: 0f, 16); expOverlay.name = "status-exp-detail"; MenuTextStyles.SetFontSize(expOverlay, 16, 16);
            expOverlay.AddToClassList("hud-popup"); expOverlay.AddToClassList("hud-status-exp-detail");
            expOverlay.style.width = StyleKeyword.Auto; expOverlay.style.minWidth = StatusWidth; expOverlay.style.minHeight = StyleKeyword.Auto;
            expOverlay.style.display = DisplayStyle.None; expHide = null;
            RefreshExpNumbers(status, true);
            AddMinionProgress(status);

            // Local functions capture vip, player, outlaw, rebirth, header and nameStrip from this
            // build, so the registered callbacks always act on this panel's elements.
            void HudIcon(VisualElement row, string art, float size) => new StatusPanelState { view = this }.AddIcon(row, art, size);
            void ToggleKarmaDetail() => Request("karma-info");
            void ApplyVipOverlayStyle() { FloorTapHeight(vip); FloorTapWidth(vip, player); }
            void ApplyKarmaOverlayStyle() { FloorTapHeight(outlaw); FloorTapWidth(outlaw, null); }
            void ApplyRebirthOverlayStyle() => new StatusPanelState { rebirth = rebirth, header = header, nameStrip = nameStrip }.OnHeaderGeometryChanged(null);
        }
        /// <summary>
        /// On the PC HUD no slot is created, and RefreshMinionProgress then updates the separate
        /// "minion" element instead; resetting minionIconSheet to -1 forces the next ShowMinionIcon
        /// call to draw.
        /// </summary>
        void AddMinionProgress(VisualElement status)
        {
            if (HudLayoutRules.PcHud)
            {
                return;
            }

            Button slot = Control(status, "hud-minions-team", null, () => Request("minions-team"), false);
            MenuTooltipHost.Ask(slot, true);
            localization.Bind(slot, () =>
            {
                slot.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback("ui.minions.title", "Minions");
                return string.Empty;
            });
            VisualElement icon = Node(slot, "hud-minions-icon", "hud-icon");
            Inset(icon, 11.538462f);
            KeepAspect(icon);
            minionIconSheet = -1;
            RefreshMinionProgress(status);
        }

        /// <summary>
        /// A scale set inline on the element has keyword Undefined and a real value; its x
        /// component is used, and a missing element or a keyword scale falls back to the given
        /// value.
        /// </summary>
        static float AppliedScale(VisualElement element, float fallback)
        {
            return element != null && element.style.scale.keyword == StyleKeyword.Undefined
                ? element.style.scale.value.value.x
                : fallback;
        }

        /// <summary>
        /// Returns the measured width times the applied scale of the first shortcut in
        /// ShortcutElements that has a positive width and a live element, or 52 when none
        /// qualifies.
        /// </summary>
        float ShortcutUnits()
        {
            foreach (string key in ShortcutElements)
            {
                if (geometry.TryGetValue(key, out Rect rect) && rect.width > 0 && elements.TryGetValue(key, out VisualElement element))
                {
                    return rect.width * AppliedScale(element, custom.TryGetValue(key, out HudLayoutEntry entry) ? entry.scale : 1f);
                }
            }

            return 52f;
        }

        /// <summary>
        /// Reloads only when the minion sheet changed; the sheet is recorded before loading, so a
        /// missing sprite set is not retried on every refresh. Sheet 0 or below, or an empty sprite
        /// set, falls back to the generic minion sprite and then the PetBook header icon.
        /// </summary>
        void ShowMinionIcon(VisualElement button)
        {
            if (minionIconSheet == Data.minionSheet)
            {
                return;
            }
            VisualElement host = button.Q("hud-minions-icon");
            if (host == null)
            {
                return;
            }
            minionIconSheet = Data.minionSheet;
            Sprite[] sprites = minionIconSheet > 0
                ? list_of_resourcesDB.instance?.get_pet_ui_sprites("ui_pet_" + minionIconSheet.ToString())
                : null;
            PixelPetShopArt.Set(host,
                sprites == null || sprites.Length == 0
                    ? GameMenuCatalog.MinionSprite() ?? GameMenuCatalog.HeaderIcon("PetBook")
                    : sprites[0], false);
        }

        /// <summary>
        /// Needs a "menu-status" entry in geometry, because the indexer read below throws if it is
        /// missing.
        /// </summary>
        void RefreshMinionProgress(VisualElement status)
        {
            var slot = Find<Button>(status, "hud-minions-team");
            if (slot == null)
            {
                if (minionIconSheet != Data.minionSheet && elements.TryGetValue("minion", out VisualElement element) && element.childCount > 0)
                {
                    ShowMinionIcon(element[0]);
                }
                return;
            }
            // Spectators never see the slot, even when the minion window is available.
            bool visible = Data.minionWindowAvailable && !Data.spectator;
            slot.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            // The slot sits below the combat line, and it moves down 22 more while that line is
            // visible.
            float top = StatusCombatTop(Data) + (Data.inCombat ? 22 : 0);
            var rect = geometry["menu-status"];
            float blockHeight = StatusPanelHeight(Data.expBarPosition, Data.expNumbers);
            if (visible)
            {
                ShowMinionIcon(slot);
                float scale = AppliedScale(status, custom.TryGetValue("menu-status", out HudLayoutEntry entry) ? entry.scale : 1f);
                // Makes the slot match the shortcut size on screen by dividing by the panel's own
                // scale, with 52 / LayoutPixels as a floor; for example shortcut width 52 and
                // panel scale 1.3 give 40. The 0.01 floors prevent division by zero.
                float size = Mathf.Max(ShortcutUnits(), 52f / Mathf.Max(LayoutPixels, 0.01f)) / Mathf.Max(scale, 0.01f);
                Place(slot, 1.5f, top, size, size);
                // With the slot visible the panel grows to hold it plus a 2-pixel margin; when the
                // slot is hidden the normal panel height is restored.
                blockHeight = top + size + 2;
            }
            // Geometry and style are written, and a layout pass queued, only when the height
            // actually changes, which avoids queueing a pass on every refresh.
            if (!Mathf.Approximately(rect.height, blockHeight))
            {
                rect.height = blockHeight;
                geometry["menu-status"] = rect;
                status.style.height = blockHeight;
                QueueResolvedLayout();
            }
        }
        /// <summary>
        /// A null value becomes empty text; labels ignore picking so clicks reach the enclosing
        /// button, and they never shrink.
        /// </summary>
        static Label Caption(VisualElement row, string name, string value, float size = 12, bool shadow = false)
        {
            Label label = new Label(value ?? "") { name = name, pickingMode = PickingMode.Ignore };
            if (shadow)
            {
                label.AddToClassList("hud-status-text");
            }
            MenuTextStyles.SetFontSize(label, size, 0);
            label.style.flexShrink = 0; label.style.unityTextAlign = TextAnchor.MiddleLeft; row.Add(label);
            return label;
        }
        static float BlockHeight(int place, bool expNumbers = false) => place == 1 ? 35f : expNumbers ? 58f : 44f;
        static float StatusPanelHeight(int place) => StatusPanelHeight(place, false);
        /// <summary>
        /// For example 22 + 44 + 2 + WalletStripHeight with an own bar and no numbers.
        /// </summary>
        static float StatusPanelHeight(int place, bool expNumbers) =>
            22f + BlockHeight(place, expNumbers) + 2f + WalletStripHeight;

        /// <summary>
        /// Width is set to auto so the element's extent follows the right inset instead of a fixed
        /// width.
        /// </summary>
        static void ToRightMargin(VisualElement row, float margin)
        {
            row.style.width = StyleKeyword.Auto; row.style.right = margin;
        }

        /// <summary>
        /// Each strip shows a band of the shared "hud_v3_status" image: the 76-high art is shifted
        /// up by sourceY inside a strip of the given height.
        /// </summary>
        VisualElement StatusStrip(VisualElement status, string name, float y, float sourceY, float height)
        {
            VisualElement strip = Node(status, name, "hud-status-strip");
            Place(strip, 0, y, 0, height); ToRightMargin(strip, 0);
            VisualElement art = Node(strip, null);
            Place(art, 0, -sourceY, 0, 76); ToRightMargin(art, 0);
            art.style.backgroundImage = new StyleBackground(Art("hud_v3_status")); art.style.unityBackgroundScaleMode = ScaleMode.StretchToFill;
            return strip;
        }

        /// <summary>
        /// Returns the inner track inside a 1-pixel frame; the track's radius is one smaller and
        /// overflow is hidden so fills are clipped to the rounded shape.
        /// </summary>
        VisualElement BarTrack(VisualElement parent, string name, float left, float top, float height, float radius)
        {
            VisualElement frame = Node(parent, name, "hud-bar-frame");
            Place(frame, left, top, 0, height); ToRightMargin(frame, 1.5f); Round(frame, radius);
            VisualElement track = Node(frame, name + "-track", "hud-bar-track");
            Place(track, 1, 1, 0, height - 2); ToRightMargin(track, 1f); Round(track, radius - 1);
            track.style.overflow = Overflow.Hidden;
            return track;
        }

        VisualElement VitalTextRow(VisualElement parent, float leftPadding)
        {
            VisualElement row = Node(parent, null, "hud-row");
            row.style.paddingLeft = leftPadding;
            row.style.paddingRight = 6f;
            return row;
        }

        void ExperienceRow(VisualElement status, float left, float centerY, float height = 6f, float radius = 3f)
        {
            VisualElement bar = BarTrack(status, "status-exp", left, centerY - height / 2f, height, radius);
            // At max level the bar is drawn full whatever the experience value; otherwise the
            // value is clamped to 0..1.
            HudDrawing fill = new HudDrawing("experience", false) {
                Value = Data.maxLevel ? 1f : Mathf.Clamp01(Data.experience)
            };
            fill.name = "status-exp-bar";
            fill.AddToClassList("hud-fill");
            bar.Add(fill);
        }

        /// <summary>
        /// The 52x52 hit area is centred on a face the size of the block; with block 44, shift is
        /// 4, so the button sits at (-2.5, 18) and the face lands at (1.5, 22) in panel space.
        /// </summary>
        void MenuButton(VisualElement status, float block)
        {
            Button menu = new Button(RequestMenu) { name = "hud-open-menu", focusable = false };
            menu.AddToClassList("hud-transparent"); float shift = (52 - block) / 2;
            status.Add(menu); Place(menu, 1.5f - shift, 22 - shift, 52, 52);
            VisualElement outer = Node(menu, "hud-menu-face", "hud-menu-face");
            Place(outer, shift, shift, block, block);
            KeyHint(menu, KeyName("open_menu"), "hud-key", 52); HudDrawing ring = new HudDrawing("menu-ring", false) { name = "hud-menu-ring", pickingMode = PickingMode.Ignore };
            ring.AddToClassList("hud-fill"); ring.AddToClassList("hud-menu-ring"); outer.Add(ring);
            // Line width is about 41% of the block, reduced by one when needed so the leftover
            // space is even and the three lines centre on whole pixels; block 44 gives width 18, x
            // 13, and with gap 5 a top of 14.
            float line = 2, gap = block >= PartyHeaderHeight ? 5 : 4,
                lineWidth = Mathf.Round(block * 0.41f); if ((Mathf.Round(block) - lineWidth) % 2 != 0) lineWidth -= 1;
            float x = Mathf.Floor((block - lineWidth) * .5f), top = Mathf.Floor((block - 3 * line - 2 * gap) * .5f);
            for (int i = 0; i < 3; i++) Place(Node(outer, null, "hud-menu-line"), x, top + i * (line + gap), lineWidth, line);
        }
        /// <summary>
        /// Floors and caps at 99 below full, so 100% appears only at 1 or more; for example 0.999
        /// shows 99.
        /// </summary>
        internal static int ExpPercent(float experience) => experience >= 1f ? 100 : Mathf.Clamp(Mathf.FloorToInt(Mathf.Clamp01(experience) * 100f), 0, 99);
        internal static string ExpPercentText(int percent) => percent + "%";
        /// <summary>
        /// A null Data gives 0, and max level gives -1 as the marker that ExpText turns into the
        /// max text.
        /// </summary>
        internal static int ExpBarPercent(HudPresentationData data) => data == null ? 0 :
            data.maxLevel ? -1 : ExpPercent(data.experience);
        internal static string ExpText(int percent) => percent >= 0 ? ExpPercentText(percent) : ExpMaxText;
        public UnityEngine.UIElements.VisualElement ExperienceShown =>
            Data == null || Data.expBarPosition == 1
                ? Root.Q("bottom-exp") : Root.Q("status-exp");

        /// <summary>
        /// VipInputChecks counts every call and VipTextBuilds counts actual rebuilds. The rebuild
        /// is skipped unless the plan, end, language, server-clock state or readiness changed, or
        /// vipDirty forces it.
        /// </summary>
        void RefreshVip(VisualElement status)
        {
            VipInputChecks++;
            string language = LocalizationManager.Language;
            bool serverClock = SkinSaleClock.HasServerTime;
            bool clockReady = SkinSaleClock.Ready;
            if (!vipDirty && vipPlanShown == Data.vipPlan && vipEndShown == Data.vipEnd &&
                vipLanguageShown == language && vipClockServer == serverClock &&
                vipClockReady == clockReady) return;
            VisualElement vip = status.Q("status-vip");
            // Returning before vipDirty is cleared means the next call retries once the element
            // exists.
            if (vip == null) return;
            vipDirty = false;
            vipPlanShown = Data.vipPlan;
            vipEndShown = Data.vipEnd;
            vipLanguageShown = language;
            vipClockServer = serverClock;
            vipClockReady = clockReady;
            VipTextBuilds++;
            DateTimeOffset now = VipStatusText.Now();
            string value = VipStatusText.Short(Data.vipPlan, Data.vipEnd, now);
            // An empty short text means no active plan: the mark and the detail overlay are hidden
            // and the name's minimum width is restored.
            bool active = value.Length > 0;
            vip.style.display = active ? DisplayStyle.Flex : DisplayStyle.None;
            if (!active)
            {
                status.Q("status-name").style.minWidth =
                    VipNameMinWidth;
            }
            Label left = vip.Q<Label>("status-vip-left");
            left.text = value; InventoryPresentation.Palette(left, "text", VipStatusText.Warn(Data.vipPlan, Data.vipEnd, now) ? "--ui-warning" : "--ui-accent");
            var overlay = status.Q<Label>("status-vip-detail");
            if (overlay != null)
            {
                overlay.text = active ? VipStatusText.Detail(Data.vipPlan, Data.vipEnd, now) : "";
                if (!active) overlay.style.display = DisplayStyle.None;
            }
        }
        /// <summary>
        /// Rewrites the mark only when outlaw state, karma or language changed since the last
        /// apply, or when Status cleared outlawApplied; the tooltip is built from the karma value.
        /// </summary>
        void ApplyOutlaw(VisualElement status)
        {
            string language = LocalizationManager.Language;
            if (outlawApplied && outlawShown == Data.outlaw && outlawKarma == Data.karma && outlawLanguage == language) return;
            VisualElement mark = status.Q("status-outlaw");
            if (mark == null) return;
            outlawShown = Data.outlaw; outlawKarma = Data.karma;
            outlawLanguage = language; outlawApplied = true;
            mark.style.display = outlawShown ? DisplayStyle.Flex : DisplayStyle.None;
            mark.tooltip = outlawShown ? KarmaText.Line(outlawKarma) : "";
        }
    }
}
