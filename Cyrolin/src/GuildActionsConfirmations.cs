/*
 * Turns the Actions tab's upgrade and leave clicks into confirmation requests on ObjectHelper.
 * Each upgrade method reads the cost for its upgrade and currency from the PlayerGuild, logs it,
 * and passes it with two numeric codes to guild_buy_upgrade_confirmation. The leave method only
 * logs and calls guild_leave_confirmation.
 */
using UnityEngine;

public class GuildActionsConfirmations
{
    readonly GuildActionsTab _tab;
    readonly string _sceneName;

    public GuildActionsConfirmations(GuildActionsTab tab, string sceneName)
    {
        _tab = tab;
        _sceneName = sceneName;
    }

    public void RequestUpgradeMembersGold(ObjectHelper oh, PlayerGuild guild)
    {
        // A missing helper or guild drops the click with no warning or log.
        if (!oh || guild == null) return;
        int cost = guild.GetUpgradeCost(Guild.upgrades.member, Guild.bonus_currency.gold);
        Debug.Log($"[INFO][{_sceneName}][GuildActionsConfirmations][RequestUpgradeMembersGold] guild_confirmation_requested action=upgrade_member currency=gold cost={cost}");
        // Across these methods the first argument follows the currency (0 gold, 1 iap) and the
        // second the upgrade (1 member, 2 boost_exp); cost is the value just logged.
        oh.guild_buy_upgrade_confirmation(0, 1, cost);
    }

    public void RequestUpgradeMembersIap(ObjectHelper oh, PlayerGuild guild)
    {
        if (!oh || guild == null) return;
        int cost = guild.GetUpgradeCost(Guild.upgrades.member, Guild.bonus_currency.iap);
        Debug.Log($"[INFO][{_sceneName}][GuildActionsConfirmations][RequestUpgradeMembersIap] guild_confirmation_requested action=upgrade_member currency=iap cost={cost}");
        oh.guild_buy_upgrade_confirmation(1, 1, cost);
    }

    public void RequestUpgradeBoostGold(ObjectHelper oh, PlayerGuild guild)
    {
        if (!oh || guild == null) return;
        int cost = guild.GetUpgradeCost(Guild.upgrades.boost_exp, Guild.bonus_currency.gold);
        Debug.Log($"[INFO][{_sceneName}][GuildActionsConfirmations][RequestUpgradeBoostGold] guild_confirmation_requested action=upgrade_boost currency=gold cost={cost}");
        oh.guild_buy_upgrade_confirmation(0, 2, cost);
    }

    public void RequestUpgradeBoostIap(ObjectHelper oh, PlayerGuild guild)
    {
        if (!oh || guild == null) return;
        int cost = guild.GetUpgradeCost(Guild.upgrades.boost_exp, Guild.bonus_currency.iap);
        Debug.Log($"[INFO][{_sceneName}][GuildActionsConfirmations][RequestUpgradeBoostIap] guild_confirmation_requested action=upgrade_boost currency=iap cost={cost}");
        oh.guild_buy_upgrade_confirmation(1, 2, cost);
    }

    public void RequestLeaveGuild(ObjectHelper oh)
    {
        // Leave needs only the helper, not a guild.
        if (!oh) return;
        Debug.Log($"[INFO][{_sceneName}][GuildActionsConfirmations][RequestLeaveGuild] guild_confirmation_requested action=leave_guild");
        oh.guild_leave_confirmation();
    }
}
