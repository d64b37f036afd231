// The player prefab, the asset that both the client and the game server spawn: the hero's network components
// (the same list, in the same order, on both sides) and the parts its scripts are wired to.
using FOW;
using Mirror;
using Pathfinding;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class PlayerPrefab
{
    public static GameObject Build()
    {
        var player = new GameObject("Player");
        // A prefab is an asset: inactive, its scripts wake only in its copies; it outlives scene loads.
        player.SetActive(false);
        Object.DontDestroyOnLoad(player);
        player.tag = "Player";
        // Other heroes find it on the Player layer by its box, which death turns off and respawn on again.
        player.layer = LayerMask.NameToLayer("Player");
        player.AddComponent<BoxCollider2D>();
        player.AddComponent<NetworkIdentity>();
        player.AddComponent<NetworkTransformReliable>();
        // Seen from above: the body does not fall.
        player.AddComponent<Rigidbody2D>().gravityScale = 0f;
        player.AddComponent<Animator>();
        // A tap-to-move walk ends on its point: a station opens once the hero is within 0.08 of its post.
        player.AddComponent<AIPath>().endReachedDistance = 0.05f;
        player.AddComponent<FogOfWarRevealer2D>();
        player.AddComponent<CustomJoystick.PlayerManualMov>();
        player.AddComponent<PlayerClickToMovePC>().Click_Target = Child(player, "click target");
        // Death shows its sprite on the root and hides child 1, the hero's look; revival turns both back.
        player.AddComponent<SpriteRenderer>();
        GameObject look = Child(player, "look");
        player.AddComponent<PlayerTargetController>().attackArea = Child(player, "AttackArea");

        var general = player.AddComponent<PlayerGeneral>();
        var inventory = player.AddComponent<PlayerInventory>();
        player.AddComponent<PlayerStats>();
        var account = player.AddComponent<PlayerAccountInfo>();
        player.AddComponent<PlayerGuild>();
        var skills = player.AddComponent<PlayerSkills>();
        player.AddComponent<PlayerQuestInfo>();
        var animator = player.AddComponent<PlayerAnimatorC>();
        player.AddComponent<PlayerStatistics>();
        player.AddComponent<PlayerMPSync>();
        var conditions = player.AddComponent<PlayerConditions>();
        var death = player.AddComponent<PlayerDeath>();
        player.AddComponent<PlayerAutoAtack>();
        player.AddComponent<PlayerPVPDamage>();
        player.AddComponent<PlayerBuyingFromNPC>();
        inventory.PlayerFriendsController = player.AddComponent<PlayerFriendsController>();
        player.AddComponent<PlayerRechargeConsumibles>();
        player.AddComponent<PlayerOrbCarry>();
        player.AddComponent<ArenaQueueProtocol>();
        player.AddComponent<ArenaInstanceProtocol>();

        // The hero's own camera, the main camera, kept only on the local player.
        GameObject camera = Child(player, "Player camera");
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>().orthographic = true;
        camera.AddComponent<AudioListener>().enabled = false;
        camera.AddComponent<PlayerCam>();
        general.local_player_objects_only = new[] { camera };

        animator.body_renderer = Child(look, "body").AddComponent<SpriteRenderer>();
        animator.armar_renderer = Child(look, "weapon right").AddComponent<SpriteRenderer>();
        animator.armal_renderer = Child(look, "weapon left").AddComponent<SpriteRenderer>();
        general.MinimapIndicator = Child(player, "minimap indicator").AddComponent<SpriteRenderer>();
        general.PartyIndicator = Child(player, "party indicator");
        general.PartyLeaderCrown = Child(general.PartyIndicator, "leader crown").AddComponent<Image>();
        general.TitleSection = Child(player, "title").AddComponent<TextMeshPro>();
        general.chat_bubble = Child(player, "chat bubble");
        general.chat_bubble.AddComponent<SpriteRenderer>();
        Child(general.chat_bubble, "chat bubble text").AddComponent<TextMeshPro>();
        general.chat_bubble.SetActive(false);
        account.NamePlate = Child(player, "nameplate");
        account.NamePlate.AddComponent<TextMeshPro>();
        skills.CastingBar = Child(player, "casting bar");
        skills.CastingBar.AddComponent<Image>();
        conditions.buffParent = Child(player, "buffs");
        conditions.de_buffParent = Child(player, "debuffs");
        death.DeathLayout = MainScene.View("DeathLayout");
        return player;
    }

    // A child of that name under the parent, as a prefab's part.
    public static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }
}
