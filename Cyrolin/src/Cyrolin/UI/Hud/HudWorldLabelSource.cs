/*
 * Collects the label text, colours and panel positions for one player or portal into Data, so a UI
 * Toolkit HUD can draw them in place of the in-world objects. The constructor settles the owner's
 * kind once. An owner that is a PlayerAccountInfo caches its sibling player components; any other
 * owner is checked as a PlayerPortalView or TownMapPortalView. The anchor transform is also fixed
 * at that point. Read fills text, colours and visibility from game state, Project adds the
 * projected positions, and Suppress hides the in-world name plate, title and status label while
 * recording their prior state, which Dispose restores.
 */
using System.Collections.Generic;
using Assets.SimpleLocalization;
using FrontDoor;
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;

namespace Cyrolin.UI.Hud
{
    // Projects the world labels of a player or a portal from the world anchor to panel space.
    public sealed class HudWorldLabelSource : System.IDisposable
    {
        /// <summary>
        /// World height above the anchor whose projected length becomes Data.em; if the anchor
        /// lands at panel y 300 and the point 0.1 above it at y 288, em is 12.
        /// </summary>
        private const float LegacyEm = 0.1f;

        // Name colour of the local player's own portal.
        private static readonly Color PortalGold = new Color(1f, 0.82f, 0.3f);

        public static readonly HashSet<Component> Live = new HashSet<Component>();

        private readonly PlayerAccountInfo _account;
        private readonly PlayerStats _stats;
        private readonly PlayerGeneral _general;
        private readonly PlayerConditions _conditions;
        private readonly PlayerOrbCarry _carry;
        private readonly PlayerAnimatorC _animator;
        private readonly PlayerTag _tag;
        private readonly PlayerMPSync _movement;
        private readonly PlayerPortalView _portal;
        private readonly TownMapPortalView _townPortal;
        /// <summary>
        /// Set once the plate and title are hidden, so later Suppress calls only look for the
        /// status label.
        /// </summary>
        private bool _suppressed;
        /// <summary>
        /// Once the status label is hidden, Suppress returns at once.
        /// </summary>
        private bool _statusHidden;
        /// <summary>
        /// Last status string processed, compared by reference, so the split and tag stripping run
        /// only when a different string instance arrives.
        /// </summary>
        private string _statusShown;
        // Renderers and graphics Suppress switched off, with their prior state.
        private readonly Dictionary<Renderer, bool> _renderers = new Dictionary<Renderer, bool>();
        private readonly Dictionary<Graphic, (bool enabled, bool raycast)> _graphics = new Dictionary<Graphic, (bool, bool)>();
        /// <summary>
        /// Reused by Hide; GetComponentsInChildren with a list clears and refills it, so no array
        /// is allocated per call.
        /// </summary>
        private readonly List<Renderer> _rendererScratch = new List<Renderer>();
        private readonly List<Graphic> _graphicScratch = new List<Graphic>();

        public Component Owner { get; }
        public Transform Anchor { get; }
        public HudWorldLabelData Data { get; } = new HudWorldLabelData();
        /// <summary>
        /// With a PlayerTag present, Read leaves name, title and badges empty.
        /// </summary>
        private bool _hasTag => _tag != null;

        public HudWorldLabelSource(Component owner)
        {
            Owner = owner;
            // The instance ID tells labels of different live objects apart.
            Data.id = owner.GetInstanceID();
            _account = owner as PlayerAccountInfo;
            if (_account != null)
            {
                _stats = owner.GetComponent<PlayerStats>();
                _general = owner.GetComponent<PlayerGeneral>();
                _conditions = owner.GetComponent<PlayerConditions>();
                _carry = owner.GetComponent<PlayerOrbCarry>();
                _animator = owner.GetComponent<PlayerAnimatorC>();
                // The true argument also finds a tag on an inactive child.
                _tag = owner.GetComponentInChildren<PlayerTag>(true);
                _movement = owner.GetComponent<PlayerMPSync>();
                // Falls back to the owner's own transform when there is no name plate.
                Anchor = _account.NamePlate != null ? _account.NamePlate.transform : owner.transform;
                return;
            }

            _portal = owner as PlayerPortalView;
            _townPortal = owner as TownMapPortalView;
            // A player portal without a LabelAnchor, and an owner of neither portal kind, use the
            // owner's transform.
            Anchor = _townPortal != null ? _townPortal.LabelAnchor :
                _portal != null && _portal.LabelAnchor != null ? _portal.LabelAnchor : owner.transform;
        }

        // Reads the label lines from the game state.
        public void Read(GameObject local)
        {
            // Later branches only AND into this or clear it, so they can hide a label but never
            // show one whose owner is inactive or destroyed.
            Data.visible = Owner != null && Owner.gameObject.activeInHierarchy;
            if (_account != null)
            {
                // Runs before the activeInHierarchy checks on the plate and title below, so those
                // see the visibility it applies.
                _account.ApplyNameTitleVisibility();
                Data.orbCount = _carry == null ? 0 : _carry.Count;
                if (_hasTag)
                {
                    Data.name = "";
                    Data.title = "";
                    Data.badges = System.Array.Empty<string>();
                }
                else
                {
                    bool plateShown = _account.NamePlate != null && _account.NamePlate.activeInHierarchy;
                    string league = _account.LeagueBadge;
                    bool hasGuild = !string.IsNullOrEmpty(_account.PlayerGuildAcro);
                    // A missing PlayerStats formats as level 0.
                    string levelText = ProgressionFormat.Level(_stats == null ? 0 : _stats.PlayerLevel);
                    // League badge + "[guild] " + name + " " + level.
                    Data.name = plateShown ?
                        (league + (hasGuild ? "[" + _account.PlayerGuildAcro + "] " : "") + _account.PlayerNickname + " " + levelText) : "";
                    // AFK is appended only to a non-empty name, so a hidden plate never yields a
                    // lone AFK line.
                    if (Data.name.Length > 0)
                    {
                        bool afk = IsSeated() ||
                            (_movement != null && _movement.IsRetaliationAfk);
                        if (afk) Data.name += " " + ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.afk", "AFK");
                    }
                    Data.nameColor = _account.PlayerNickColor;
                    TitleData title = _general == null ? null : TitleDefinitions.GetTitle(_general.PlayerTitleInUse);
                    bool titleShown = title != null && _general.TitleSection != null && _general.TitleSection.gameObject.activeInHierarchy;
                    Data.title = titleShown ? TitleCollectionText.Name(title) : "";
                    // White when there is no shown title or the rarity colour string does not
                    // parse.
                    Data.titleColor = titleShown && ColorUtility.TryParseHtmlString(title.rarity.ToColor(), out Color tint) ? tint : Color.white;
                    Data.badges = plateShown ? Badges(local) : System.Array.Empty<string>();
                }

                Data.effects = System.Array.Empty<string>();
                string status = _conditions == null ? "" : _conditions.LocalizedStatusText();
                // On the first call _statusShown is null, so even the empty string from missing
                // conditions is processed once.
                if (!ReferenceEquals(status, _statusShown))
                {
                    _statusShown = status;
                    PlayerStatusText.Split(status, out string debuffs, out string effects);
                    string plainDebuffs = Plain(debuffs);
                    // Compares against the previous debuffs before they are overwritten;
                    // debuffHits counts each change that AddsHarm reports as new harm.
                    if (PlayerStatusText.AddsHarm(Data.debuffs, plainDebuffs)) Data.debuffHits++;
                    Data.debuffs = plainDebuffs;
                    Data.status = Plain(effects);
                }
                // A player at 0 HP or below is hidden; a player without stats is not.
                Data.visible &= _stats == null || _stats.CurrentHP > 0f;
                Data.bubbleShown = _general != null && _general.chat_bubble != null && _general.chat_bubble.activeInHierarchy;
            }
            else if (_portal != null)
            {
                ReadPortal(local);
            }
            else if (_townPortal != null)
            {
                ReadTownPortal();
            }
            else
            {
                // An owner that is neither player nor portal is never shown.
                Data.visible = false;
            }
        }

        private void ReadTownPortal()
        {
            Data.effects = System.Array.Empty<string>();
            Data.name = _townPortal.DisplayName;
            Data.nameColor = _townPortal.Tint;
            // A town portal with no display name stays hidden.
            Data.visible &= !string.IsNullOrEmpty(Data.name);
        }

        private void ReadPortal(GameObject local)
        {
            Data.effects = System.Array.Empty<string>();
            Data.nameColor = PortalGold;
            // Only the local player's own portal is labelled.
            bool own = local != null &&
                NetworkClient.spawned.TryGetValue(_portal.OwnerNetId, out NetworkIdentity owner) &&
                owner != null && owner.gameObject == local;
            // Other players' portals get an empty name and are hidden by the next line.
            Data.name = own ? LocalizationManager.Localize("ui.hud.portal.yours") : "";
            Data.visible &= own;
        }

        // Reads the anchor's screen position; false when the anchor is behind the camera or outside the safe area.
        public bool Project(Camera camera, VisualElement root, float screenHeight, Rect safeArea)
        {
            // On failure Data keeps its previous anchors and the caller gets false.
            if (!TryProject(camera, root, Anchor.position, screenHeight, safeArea, out Vector2 at)) return false;
            Data.anchor = at;
            // The status anchor uses the lower of the feet line and the tag box's bottom edge, so
            // it never overlaps the box.
            Vector3 feet = Feet();
            // The status line drops below the tag box when there is one.
            Vector3 statusAt = _tag != null && _tag.HasBox ?
                new Vector3(feet.x, Mathf.Min(feet.y, _tag.WorldBox.yMin), feet.z) : feet;
            Data.statusAnchor = Panel(root, camera.WorldToScreenPoint(statusAt), screenHeight);
            // The orb counter sits 0.25 world units right of and 0.35 above the feet.
            Data.orbAnchor = Panel(root, camera.WorldToScreenPoint(feet + new Vector3(0.25f, 0.35f, 0f)), screenHeight);
            // Em is the panel-space length of LegacyEm world units at the anchor, letting text
            // scale with camera zoom.
            Data.em = Mathf.Abs(Panel(root, camera.WorldToScreenPoint(Anchor.position + Vector3.up * LegacyEm), screenHeight).y - Data.anchor.y);
            return true;
        }

        private bool IsSeated()
        {
            PlayerAnimatorC animator = _general == null ? null : _general.PlayerAnimatorC;
            return animator != null &&
                PlayerSkinFrames.DecodeEmote(animator.EmoteSync) == PlayerSkinFrames.EmoteFromCommand("/sit");
        }

        // The feet line of the body sprite, or the owner's position without one.
        private Vector3 Feet()
        {
            SpriteRenderer body = _animator == null ? null : _animator.body_renderer;
            // Without an animator or body renderer the owner's pivot stands in for the feet.
            return body == null ? Owner.transform.position : PlayerTag.FeetLine(body.transform);
        }

        // False when the point is behind the camera or off the screen.
        public static bool TryProject(Camera camera, VisualElement root, Vector3 world, float screenHeight, Rect safeArea, out Vector2 at)
        {
            Vector3 screen = camera.WorldToScreenPoint(world);
            at = Panel(root, screen, screenHeight);
            // The panel position is written even when this returns false; safeArea is tested
            // against the raw screen point, before the y flip.
            return screen.z > 0f && safeArea.Contains(new Vector2(screen.x, screen.y));
        }

        public static Vector2 Panel(VisualElement root, Vector3 screen, float screenHeight)
        {
            // Screen y grows upward but panel y downward, so y is flipped first; with screenHeight
            // 1080, screen y 100 becomes 980, then the result is converted into root's local
            // space.
            return root.WorldToLocal(RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(screen.x, screenHeight - screen.y)));
        }

        // VIP plan, community hero and rebirth milestone badges as nameplate icon names;
        // the local player's milestone comes from its own rebirth total.
        private string[] Badges(GameObject local)
        {
            List<string> parts = new List<string>();
            // A null plan becomes empty; prefixes are case-sensitive and only the first match adds
            // a VIP badge.
            string plan = _stats == null ? "" : _stats.vip_sub_plan_name ?? "";
            if (plan.StartsWith("Silver", System.StringComparison.Ordinal)) parts.Add("hud_nameplate_vip_silver");
            else if (plan.StartsWith("Gold", System.StringComparison.Ordinal)) parts.Add("hud_nameplate_vip_gold");
            else if (plan.StartsWith("Platinum", System.StringComparison.Ordinal)) parts.Add("hud_nameplate_vip_platinum");
            if (_account.is_community_hero) parts.Add("hud_nameplate_hero");
            // The local player's milestone is computed from its own rebirth total; others use the
            // synced index, and -1 (no PlayerGeneral) adds no badge.
            int milestone = Owner.gameObject == local && _stats != null ?
                ProgressionLimits.MilestoneIconIndex(ProgressionLimits.HighestMilestoneTierReached(_stats.Total_rebirths)) :
                _general == null ? -1 : _general.MilestoneIconIndex;
            // Milestone 3 gives the icon name hud_nameplate_rebirth_3.
            if (milestone >= 0) parts.Add("hud_nameplate_rebirth_" + milestone);
            return parts.ToArray();
        }

        // Strips rich text tags.
        private static string Plain(string value) => System.Text.RegularExpressions.Regex.Replace(value ?? "", @"<[^>]+>", "");

        // Hides the in-world name plate, title and status label the HUD now draws.
        public void Suppress()
        {
            // Non-player sources have nothing to hide; a status label missing now is looked for
            // again on each later call until found.
            if (_account == null || _statusHidden) return;
            if (!_suppressed)
            {
                _suppressed = true;
                Hide(_account.NamePlate);
                Hide(_general == null || _general.TitleSection == null ? null : _general.TitleSection.gameObject);
            }
            if (_conditions != null && _conditions.StatusLabel != null)
            {
                Hide(_conditions.StatusLabel.gameObject);
                _statusHidden = true;
            }
        }

        // Switches off every renderer and graphic under the source, inactive ones included,
        // and records its prior state.
        private void Hide(GameObject source)
        {
            if (source == null) return;
            source.GetComponentsInChildren(true, _rendererScratch);
            foreach (Renderer renderer in _rendererScratch)
            {
                // Only the first recorded state is kept, so hiding the same renderer twice does
                // not store its already-disabled state.
                if (!_renderers.ContainsKey(renderer)) _renderers[renderer] = renderer.enabled;
                renderer.enabled = false;
            }
            source.GetComponentsInChildren(true, _graphicScratch);
            foreach (Graphic graphic in _graphicScratch)
            {
                if (!_graphics.ContainsKey(graphic)) _graphics[graphic] = (graphic.enabled, graphic.raycastTarget);
                graphic.enabled = false;
                // Clearing raycastTarget stops hidden UI from catching pointer input.
                graphic.raycastTarget = false;
            }
        }

        // Restores the renderers and graphics switched off by Hide.
        public void Dispose()
        {
            // Keys whose objects were destroyed compare equal to null in Unity and are skipped.
            foreach (KeyValuePair<Renderer, bool> pair in _renderers)
                if (pair.Key != null) pair.Key.enabled = pair.Value;
            foreach (KeyValuePair<Graphic, (bool enabled, bool raycast)> pair in _graphics)
                if (pair.Key != null)
                {
                    pair.Key.enabled = pair.Value.enabled;
                    pair.Key.raycastTarget = pair.Value.raycast;
                }
            // After clearing, a second Dispose changes nothing.
            _renderers.Clear();
            _graphics.Clear();
        }
    }
}
