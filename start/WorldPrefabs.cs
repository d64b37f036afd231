// The world's spawnable prefabs, the assets that both the client and the game server spawn from: a monster, a
// drop, an NPC (its kind is the server's NPC_type), the guild master (the client knows it by name), a gathering node
// and a fishing spot, each with the game's own components, layer, collider and the parts its scripts are wired to.
using System.Collections.Generic;
using System.Linq;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;

public static class WorldPrefabs
{
    // The one GameReferences asset the scene and the monsters share.
    public static readonly GameReferences References = ScriptableObject.CreateInstance<GameReferences>();

    public static List<GameObject> Build() => new List<GameObject>
    {
        Enemy(), Drop(), Npc("NPC"), Npc("GuildMaster"), Node(), Spot(),
    };

    static GameObject Enemy()
    {
        GameObject prefab = Prefab("Enemy", "Enemy", typeof(BoxCollider2D), typeof(EnemyStats), typeof(EnemyAnimator), typeof(EnemySettings));
        prefab.tag = "Enemy";
        prefab.GetComponent<EnemyAnimator>().spriteRenderer = PlayerPrefab.Child(prefab, "body").AddComponent<SpriteRenderer>();
        var settings = prefab.GetComponent<EnemySettings>();
        settings.GameReferences = References;
        settings.NamePlate = PlayerPrefab.Child(prefab, "name").AddComponent<TextMeshPro>();
        GameObject bar = PlayerPrefab.Child(prefab, "hp bar");
        bar.AddComponent<Canvas>();
        settings.HPBar_image = PlayerPrefab.Child(bar, "fill").AddComponent<Image>();
        settings.ToggleElementsOnHPChange = new GameObject[0];
        settings.DisableOnDeath = new GameObject[0];
        return prefab;
    }

    static GameObject Drop()
    {
        GameObject prefab = Prefab("Drop", "droppedItem", typeof(BoxCollider2D), typeof(droppedItemInfo));
        var drop = prefab.GetComponent<droppedItemInfo>();
        drop.Sprite = PlayerPrefab.Child(prefab, "sprite").AddComponent<SpriteRenderer>();
        drop.Amount = PlayerPrefab.Child(prefab, "amount");
        drop.Amount.AddComponent<TextMeshPro>();
        return prefab;
    }

    // Stations take their look from the station atlas: blank frames under the names the client reads.
    static GameObject Npc(string name)
    {
        GameObject prefab = Prefab(name, "Default", typeof(BoxCollider2D), typeof(Animator), typeof(NPCdetails));
        var npc = prefab.GetComponent<NPCdetails>();
        npc.Animator = prefab.GetComponent<Animator>();
        npc.Sprite = PlayerPrefab.Child(prefab, "sprite").AddComponent<SpriteRenderer>();
        npc.npcname = PlayerPrefab.Child(prefab, "name").AddComponent<TextMeshPro>();
        npc.type = PlayerPrefab.Child(prefab, "role").AddComponent<TextMeshPro>();
        npc.StationAtlas = MainScene.Blank(new[] { "forge", "alchemy", "loom", "cooking" }.SelectMany(station =>
            Enumerable.Range(0, 6).SelectMany(i => new[] { "station_" + station + "_idle_" + i, "station_" + station + "_work_" + i })));
        return prefab;
    }

    static GameObject Node()
    {
        GameObject prefab = Prefab("GatheringNode", "Default", typeof(BoxCollider2D), typeof(GatheringNode));
        GameObject picture = PlayerPrefab.Child(prefab, "picture");
        var visual = picture.AddComponent<GatheringNodeVisual>();
        MainScene.Set(visual, "picture", picture.AddComponent<SpriteRenderer>());
        MainScene.Set(prefab.GetComponent<GatheringNode>(), "visual", visual);
        MainScene.Set(prefab.GetComponent<GatheringNode>(), "footprint", prefab.GetComponent<BoxCollider2D>());
        return prefab;
    }

    static GameObject Spot() => Prefab("FishingSpot", "Default", typeof(BoxCollider2D), typeof(FishingSpot));

    // An inactive asset kept over scene loads, with its network identity first.
    static GameObject Prefab(string name, string layer, params System.Type[] components)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        Object.DontDestroyOnLoad(prefab);
        prefab.layer = LayerMask.NameToLayer(layer);
        prefab.AddComponent<NetworkIdentity>();
        foreach (System.Type component in components) prefab.AddComponent(component);
        return prefab;
    }
}
