using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Role + class presentation helpers shared by the redesigned Members tab
/// rows. Pure UI Toolkit utility — no business logic, no state. Pulled out
/// so the MCLV binder closure stays small and the visual policy lives in
/// one file.
///
/// Role chip ordering: Owner &gt; Moderator &gt; Officer &gt; Member &gt;
/// Recruit. Only one role class is applied at a time so the chip never
/// gets two backgrounds stacked.
///
/// Class icon: maps the server-side class id (class.warrior,
/// class.hunter, class.wizard, class.paladin) onto USS modifier
/// classes against the existing `member-class-icon` base class. Unknown
/// or missing class falls back to the neutral unknown icon.
/// </summary>
public static class GuildMemberRoleHelper
{
    /// <summary>
    /// The five role modifiers must all be listed in ApplyRoleToLabel's strip list. A modifier
    /// missing there could stay on a recycled label next to the new one.
    /// </summary>
    public const string ROLE_OWNER     = "ll-role-badge--owner";
    public const string ROLE_MODERATOR = "ll-role-badge--moderator";
    public const string ROLE_OFFICER   = "ll-role-badge--officer";
    public const string ROLE_MEMBER    = "ll-role-badge--member";
    public const string ROLE_RECRUIT   = "ll-role-badge--recruit";

    /// <summary>
    /// Each class modifier must also be stripped at the top of ApplyClassIcon, or a recycled icon
    /// can carry two modifiers.
    /// </summary>
    public const string CLASS_WARRIOR  = "member-class-icon--warrior";
    public const string CLASS_HUNTER   = "member-class-icon--hunter";
    public const string CLASS_WIZARD   = "member-class-icon--wizard";
    public const string CLASS_PALADIN  = "member-class-icon--paladin";
    public const string CLASS_UNKNOWN  = "member-class-icon--unknown";

    /// <summary>
    /// One static flag is shared by both missing-sprite warnings. After the first warning of either
    /// kind, no further ones are logged until the static state is reset.
    /// </summary>
    private static bool _classSpriteMissingLogged;

    /// <summary>
    /// Translated label for a role code. Unknown codes (null, empty,
    /// non-numeric, or forward-compat values from a newer server) fall
    /// back to the lowest privilege, `guild.role.0` (Recruit).
    /// </summary>
    public static string ResolveRoleText(string r)
    {
        // Codes are matched as exact strings, so "07" or " 7" take the default branch. Display
        // falls back to Recruit, but TryParseRole keeps the parsed number, so a code like "5"
        // shows Recruit while ComputeGating treats it as 5.
        switch (r)
        {
            case "7":
                return Loc("ui.guild.members.role.owner", "guild.role.7", "Owner");
            case "3":
                return Loc("ui.guild.members.role.moderator", "guild.role.3", "Moderator");
            case "2":
                return Loc("ui.guild.members.role.officer", "guild.role.2", "Officer");
            case "1":
                return Loc("ui.guild.members.role.member", "guild.role.1", "Member");
            case "0":
                return Loc("ui.guild.members.role.recruit", "guild.role.0", "Recruit");
            default:
                // Unknown / forward-compat — lowest privilege. Server gates
                // all role writes, so worst case the user sees a chip and
                // every mutation comes back as guild_permission_denied.
                return Loc("ui.guild.members.role.recruit", "guild.role.0", "Recruit");
        }
    }

    /// <summary>
    /// Mirrors ResolveRoleText: "0" and every unmatched code both map to the Recruit modifier.
    /// </summary>
    public static string ResolveRoleClass(string r)
    {
        switch (r)
        {
            case "7":  return ROLE_OWNER;
            case "3":  return ROLE_MODERATOR;
            case "2":  return ROLE_OFFICER;
            case "1":  return ROLE_MEMBER;
            default:   return ROLE_RECRUIT;
        }
    }

    /// <summary>
    /// Applies text + role class to the given Label. Strips every other
    /// role modifier first so re-binding the recycled cell is clean.
    /// </summary>
    public static void ApplyRoleToLabel(Label lbl, string role)
    {
        if (lbl == null) return;
        lbl.text = ResolveRoleText(role);

        var cls = ResolveRoleClass(role);
        // Strips every role modifier before adding one, so a recycled label ends with exactly one.
        lbl.RemoveFromClassList(ROLE_OWNER);
        lbl.RemoveFromClassList(ROLE_MODERATOR);
        lbl.RemoveFromClassList(ROLE_OFFICER);
        lbl.RemoveFromClassList(ROLE_MEMBER);
        lbl.RemoveFromClassList(ROLE_RECRUIT);
        lbl.AddToClassList(cls);
    }

    /// <summary>
    /// Applies the live class-icon sprite when the known Unity resource
    /// exists. Unknown/missing names keep the legacy Material-style class
    /// atlas fallback until the legacy atlas is retired.
    ///
    /// Removes every class modifier first so re-binding the recycled
    /// cell is clean. Server-side `class.*` is forward-compat — never
    /// hardcode an enum.
    /// </summary>
    public static void ApplyClassIcon(VisualElement icon, string cls)
    {
        if (icon == null) return;

        // Strips every class modifier so the icon ends with exactly one after this call.
        icon.RemoveFromClassList(CLASS_WARRIOR);
        icon.RemoveFromClassList(CLASS_HUNTER);
        icon.RemoveFromClassList(CLASS_WIZARD);
        icon.RemoveFromClassList(CLASS_PALADIN);
        icon.RemoveFromClassList(CLASS_UNKNOWN);

        switch (cls)
        {
            case "class.warrior":
                icon.AddToClassList(CLASS_WARRIOR);
                ApplyGuildSprite(icon, "class_warrior", cls);
                break;
            case "class.hunter":
                icon.AddToClassList(CLASS_HUNTER);
                ApplyGuildSprite(icon, "class_hunter", cls);
                break;
            case "class.wizard":
                icon.AddToClassList(CLASS_WIZARD);
                ApplyGuildSprite(icon, "class_wizard", cls);
                break;
            case "class.paladin":
                icon.AddToClassList(CLASS_PALADIN);
                ApplyGuildSprite(icon, "class_paladin", cls);
                break;
            default:
                icon.AddToClassList(CLASS_UNKNOWN);
                // When the resource database is absent here, only the unknown modifier is set. No
                // AtlasIcon fallback is applied and the background image is not touched.
                if (list_of_resourcesDB.instance == null)
                    return;

                // Unknown classes share one generic sprite rather than a per-class one.
                var fallback = list_of_resourcesDB.instance.getSpriteFromAllAtlas("guild_v3_members");
                if (fallback != null)
                {
                    icon.style.backgroundImage = new StyleBackground(fallback);
                    return;
                }
                // Reached only when the generic sprite lookup returned null.
                AtlasIcon.Set(icon, null, fallback: true);
                if (!_classSpriteMissingLogged)
                {
                    _classSpriteMissingLogged = true;
                    Debug.LogWarning("[WARNING][Guild][GuildMemberRoleHelper][ApplyClassIcon] class_unknown_sprite_missing name=guild_v3_members");
                }
                break;
        }
    }

    /// <summary>
    /// With no resource database, the atlas fallback is applied without a warning. A missing sprite
    /// gets the fallback plus a one-time warning.
    /// </summary>
    private static void ApplyGuildSprite(VisualElement icon, string spriteName, string className)
    {
        if (list_of_resourcesDB.instance == null)
        {
            AtlasIcon.Set(icon, null, fallback: true);
            return;
        }

        var sprite = list_of_resourcesDB.instance.getSpriteFromAllAtlas(spriteName);
        if (sprite != null)
        {
            icon.style.backgroundImage = new StyleBackground(sprite);
            return;
        }

        AtlasIcon.Set(icon, null, fallback: true);
        if (!_classSpriteMissingLogged)
        {
            _classSpriteMissingLogged = true;
            Debug.LogWarning($"[WARNING][Guild][GuildMemberRoleHelper][ApplyClassIcon] class_sprite_missing name={spriteName} class={className}");
        }
    }

    /// <summary>
    /// Computes the gating flags used by the admin action sheet. Pure
    /// — no UI. Lives here (next to the role hierarchy) so both the
    /// row binder and any future per-row entry point can share one
    /// implementation; otherwise the math drifts.
    /// </summary>
    public static void ComputeGating(
        PlayerGuild.GuildMembersInfo member,
        GuildMemberRowBinder.BinderContext ctx,
        out bool isOnline,
        out bool canMod,
        out bool canPromote,
        out bool canDemote)
    {
        // Only the exact string "1" counts as online.
        isOnline = member.is_online == "1";
        int targetRole = TryParseRole(member.member_role);

        // Server enforces these same gates.
        canMod     = ctx.ViewerRole > 1 && targetRole < ctx.ViewerRole;
        // Targets at 3 or higher cannot be promoted, so Moderator (3) and Owner (7) rows never
        // offer promotion.
        canPromote = canMod && targetRole < 3;
        // A Recruit (0) has nothing below it, so demotion needs a target above 0.
        canDemote  = canMod && targetRole > 0;
    }

    public static int TryParseRole(string r)
    {
        int v;
        // Null, empty or non-numeric input yields 0, the lowest role. Negative numbers are
        // returned as parsed.
        return int.TryParse(r, out v) ? v : 0;
    }

    private static string Loc(string newKey, string legacyKey, string fallback)
    {
        // A blank result, or one equal to the key itself, counts as untranslated, and the next
        // source is tried.
        var value = LocalizationManager.Localize(newKey);
        if (!string.IsNullOrWhiteSpace(value) && value != newKey)
            return value;
        // Passing null as the legacy key skips straight to the hard-coded fallback.
        if (!string.IsNullOrEmpty(legacyKey))
        {
            value = LocalizationManager.Localize(legacyKey);
            if (!string.IsNullOrWhiteSpace(value) && value != legacyKey)
                return value;
        }
        return fallback;
    }
}
