// Stand-in for the game's server (Mirror, over TCP and KCP on 127.0.0.1, on the ports of each of its world list
// entries): accepts the client, spawns its player object from the same prefab the client spawns, answers CmdsignIn
// with the chosen hero's SyncVars (with what the hero needs to move and fight, and the server's feature switches),
// the inventory RPCs, the smithing state, the shard upgrade session, the hero's professions and TargetLoadFinish,
// spawns the world's things near the first hero, accepts CmdSceneLoad, carries out a staff hero's test data (items,
// gold, gems, materials), and prints every other Command it receives with its arguments. It decides no game outcome.
// The server's objects sit under an inactive holder: they keep state and take Commands, and run none of the
// client's scripts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using Mirror;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace StandIn.Servers
{
    public sealed class GameServer : NetworkManager
    {
        // The map a hero enters.
        public const string StartingMap = "39_starting_zone";

        // The features the server switches on, and its live switches (the client reads them from enabledFeatures).
        static readonly string[] DefaultFeatures =
        {
            "mail_v1", "tradepost_v1", "potion_infusion_v1", "alchemy_v1", "duel_v1",
            "chat_translate_v1", "chat_audit_v1", "smelt_v1", "cooking_v1", "cooking_meals", "cooking_treats",
            "crafting_stations_v1", "tempering_v1", "guild_war_v1", "leagues_v1", "smith_kits_v1",
        };
        static readonly string[] Switches = { CodeSwitches.BESTIARY_FLAG, "daily_mood_vote" };

        // The NPCs near the first hero, by the kind the client opens a window for (GuildMaster: its own prefab).
        static readonly string[] NpcKinds =
        {
            "Weapon Shop", "Bank", "Forge", "Cooking Fire", "Loom", "Alchemy Table", "Item Upgrade", "Enchant Transfer",
            "Tempering", "Broker", "GuildMaster",
        };

        const string MonsterName = "Training Dummy";

        AccountServer m_Accounts;
        GameObject m_Players;
        WorldServer[] m_Worlds;
        Listeners m_Listeners;
        readonly Dictionary<NetworkConnectionToClient, InWorld> m_InWorld = new Dictionary<NetworkConnectionToClient, InWorld>();
        bool m_WorldSpawned;
        int m_NextUniqueId = 1000;

        // The name TargetLoadFinish sends to a client that joined on the first world entry's ports.
        public string ServerName => ServerNameOf(0);

        // The feature flags the heroes get (PlayerGeneral.enabledFeatures): by default the features and live switches
        // above.
        public string Features { get; set; } = string.Join(",", DefaultFeatures) + ",@states:" + Convert.ToBase64String(
            System.Text.Encoding.UTF8.GetBytes(new JObject { ["switches"] = new JObject(Switches.Select(key => new JProperty(key, true))), ["features"] = new JArray() }.ToString()));

        public int Port => m_Worlds[0].Port;

        // A world entry's name as one chat channel, its spaces as underscores (a channel name ends at a space).
        string ServerNameOf(int world) => m_Worlds[world].Name.Replace(' ', '_');

        public static GameServer Start(GameObject playerPrefab, List<GameObject> spawnPrefabs, AccountServer accounts, params WorldServer[] worlds)
        {
            var go = new GameObject("Game server");
            DontDestroyOnLoad(go);
            var listeners = go.AddComponent<Listeners>();
            listeners.Use(worlds.SelectMany(world => new Transport[]
            {
                Listen(go.AddComponent<TelepathyTransport>(), world.Port), Listen(go.AddComponent<kcp2k.KcpTransport>(), world.UdpPort),
            }).ToArray());
            var server = go.AddComponent<GameServer>();
            server.transport = listeners;
            server.m_Listeners = listeners;
            server.m_Worlds = worlds;
            server.playerPrefab = playerPrefab;
            server.spawnPrefabs = spawnPrefabs;
            server.m_Accounts = accounts;
            server.m_Players = new GameObject("Game server players");
            server.m_Players.SetActive(false);
            DontDestroyOnLoad(server.m_Players);
            server.StartServer();
            ServerCalls.OnCommand = server.OnCommand;
            foreach (WorldServer world in worlds)
                Console.WriteLine("[game server] " + world.Name + " listening on 127.0.0.1:" + world.Port + " (TCP) and " + world.UdpPort + " (UDP)");
            return server;
        }

        static Transport Listen(SocketTransport transport, int port)
        {
            transport.port = checked((ushort)port);
            return transport;
        }

        public override void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            GameObject player = Instantiate(playerPrefab, m_Players.transform);
            NetworkServer.AddPlayerForConnection(conn, player);
            Console.WriteLine("[game server] client " + conn.connectionId + " joined over " + (m_Listeners.Index(conn.connectionId) % 2 == 0 ? "TCP" : "UDP") + ": player spawned");
        }

        public override void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            if (conn.identity != null) Console.WriteLine("[game server] client " + conn.connectionId + " left");
            m_InWorld.Remove(conn);
            base.OnServerDisconnect(conn);
        }

        bool OnCommand(NetworkBehaviour behaviour, MethodInfo command, object[] args, NetworkConnectionToClient conn)
        {
            string call = behaviour.GetType().Name + "." + command.Name + "(" + string.Join(", ", args.Select(Format)) + ")";
            switch (command.Name)
            {
                case "CmdsignIn":
                    SignIn(behaviour.gameObject, (string)args[0], conn);
                    break;
                case "CmdSceneLoad":
                    Console.WriteLine("[game server] " + call + ": the client has loaded the map");
                    break;
                case "CmdAddTestData" when m_InWorld.TryGetValue(conn, out InWorld hero):
                    Console.WriteLine("[game server] " + call);
                    TestData(behaviour.gameObject, hero, (int)args[0], (string)args[1], conn);
                    break;
                case "CmdBetaDebug" when ((BetaDebugRequest)args[0]).action == BetaDebugAction.AddGems && m_InWorld.TryGetValue(conn, out InWorld hero):
                    Console.WriteLine("[game server] " + call + ": " + ((BetaDebugRequest)args[0]).value + " gems");
                    hero.Hero.Gems += ((BetaDebugRequest)args[0]).value;
                    ServerCalls.TargetRpc(behaviour.GetComponent<PlayerAccountInfo>(), conn, "TargetPlayerIAPcurrency", hero.Hero.Gems);
                    break;
                case "CmdRequestWholeInventory" when m_InWorld.TryGetValue(conn, out InWorld hero):
                    Console.WriteLine("[game server] " + call);
                    ServerCalls.TargetRpc(behaviour, conn, "TargetSendWholeInventory", Serialize(hero.Bag));
                    break;
                default:
                    Console.WriteLine("[game server] " + call);
                    break;
            }
            return true;
        }

        // The hero chosen on the account that holds the login token enters the world.
        void SignIn(GameObject player, string loginToken, NetworkConnectionToClient conn)
        {
            Hero hero = m_Accounts.ChosenHero(loginToken);
            if (hero == null)
            {
                Console.WriteLine("[game server] CmdsignIn refused: the login token is not the account's");
                conn.Disconnect();
                return;
            }
            Console.WriteLine("[game server] CmdsignIn: " + hero.Name + " (" + hero.Class + ", level " + hero.Level + ") enters " + StartingMap);

            player.GetComponent<PlayerAccountInfo>().PlayerNickname = hero.Name;
            PlayerStats stats = player.GetComponent<PlayerStats>();
            stats.PlayerSelectedClass = hero.Class;
            stats.PlayerLevel = hero.Level;
            stats.Total_rebirths = hero.Rebirths;
            stats.CurrentHP = stats.MaxHealth = 100;
            stats.CurrentMP = stats.MaxMana = 50;
            // Reach, in world units, and how fast the hero walks and swings.
            stats.AutoAttackRange = 1.5f;
            stats.AutoAttackSpeed = 1f;
            stats.SkillRange = 6f;
            stats.PlayerEnemySelectionRange = 8f;
            PlayerMPSync movement = player.GetComponent<PlayerMPSync>();
            movement.PlayerSpeed = 3f;
            movement.PlayerCanMove = true;
            player.GetComponent<PlayerGuild>().player_location_scene_name = StartingMap;
            PlayerGeneral general = player.GetComponent<PlayerGeneral>();
            general.NetworkenabledFeatures = Features;
            // The season whose items the tempering NPC works on.
            general.seasonalCurrentSeason = 1;
            general.seasonalItemTrackActive = true;
            var inWorld = new InWorld { Hero = hero };
            m_InWorld[conn] = inWorld;
            if (!m_WorldSpawned) SpawnWorld(player.transform.position, hero.Name);

            PlayerInventory inventory = player.GetComponent<PlayerInventory>();
            ServerCalls.TargetRpc(inventory, conn, "TargetSendWholeInventory", Serialize(inWorld.Bag));
            ServerCalls.TargetRpc(inventory, conn, "TargetSendWholeEquipment", Serialize(new List<InventoryItem>()));
            ServerCalls.TargetRpc(inventory, conn, "TargetSendInvSize", 30, 30, 0, 0);
            ServerCalls.TargetRpc(inventory, conn, "TargetGetMaterials", Serialize(inWorld.Materials));
            // Smithing on, at a new hero's level; the shard upgrade session, under the hero's name; and the hero's
            // professions: every skill at its first level.
            ServerCalls.TargetRpc(inventory, conn, "TargetSmithingState", true, 1);
            ServerCalls.TargetRpc(inventory, conn, "TargetShardUpgradeSession", hero.Name);
            ServerCalls.TargetRpc(general, conn, "TargetUpdateProfessions", "{}", 0, true);
            // The hero's fishing record, with a few of the first lure to cast with.
            var fishing = new FishingData();
            fishing.LuresList.Add(new IntIntPair(1, 5));
            ServerCalls.TargetRpc(general, conn, "TargetUpdateFishingData", Serialize(fishing));
            // The bestiary's catalogue: the server's one kind of monster.
            var bestiary = new BestiaryMessage();
            bestiary.Catalogue.Add(new BestiaryCatalogueEntry { MobId = 1, Name = MonsterName, Level = 1,
                Stats = new float[BestiaryCatalogueEntry.STAT_COUNT], MapIds = new[] { StartingMap }, Drops = new BestiaryDropEntry[0] });
            ServerCalls.TargetRpc(general, conn, "TargetUpdateBestiaryData", BestiaryMessage.Serialize(bestiary));
            ServerCalls.TargetRpc(general, conn, "TargetLoadFinish", ServerNameOf(m_Listeners.Index(conn.connectionId) / 2));
        }

        // In a row 3 above the hero, the NPCs 1.5 apart; below it, a monster, a drop for the hero, a gathering node
        // and a fishing spot.
        void SpawnWorld(Vector3 at, string owner)
        {
            m_WorldSpawned = true;
            for (int i = 0; i < NpcKinds.Length; i++)
                Spawn(NpcKinds[i] == "GuildMaster" ? "GuildMaster" : "NPC", at + new Vector3(1.5f * (i - NpcKinds.Length / 2), 3f), go =>
                {
                    go.GetComponent<NPCdetails>().NPC_name = NpcKinds[i];
                    go.GetComponent<NPCdetails>().NPC_type = NpcKinds[i];
                });
            Spawn("Enemy", at + new Vector3(1f, -1f), go =>
            {
                EnemyStats enemy = go.GetComponent<EnemyStats>();
                enemy.MobName = MonsterName;
                enemy.MobID = 1;
                enemy.Level = 1;
                enemy.CurrentHP = enemy.MaxHP = 100;
            });
            Spawn("Drop", at + new Vector3(3f, -1.5f), go =>
            {
                var drop = go.GetComponent<droppedItemInfo>();
                drop.itemID = 112;
                drop.owner = owner;
                drop.rarity = "common";
            });
            Spawn("GatheringNode", at + new Vector3(-3f, -1.5f), go =>
            {
                go.GetComponent<GatheringNode>().kindId = 1;
                go.GetComponent<GatheringNode>().yieldsLeft = GatheringNodeKinds.ORE_YIELDS;
            });
            Spawn("FishingSpot", at + new Vector3(-6f, -1.5f), go =>
            {
                go.GetComponent<FishingSpot>().syncedPosition = go.transform.position;
                go.GetComponent<FishingSpot>().fishCount = 50;
            });
        }

        void Spawn(string prefab, Vector3 at, Action<GameObject> set)
        {
            GameObject go = Instantiate(spawnPrefabs.First(p => p.name == prefab), m_Players.transform);
            go.transform.position = at;
            set(go);
            NetworkServer.Spawn(go);
        }

        // A staff hero's test data (the client sends it only for its admin team): an item by name (0), gold (2), N
        // more of every material (4), and items by id (8: "ID[,ID...] MOD... [qNN] [uNN] [tNN]") with those mods (the
        // elemental ones, 25-37, in meta_data's elemental block), quality, upgrade and temper tier on each mod.
        void TestData(GameObject player, InWorld hero, int option, string data, NetworkConnectionToClient conn)
        {
            PlayerInventory inventory = player.GetComponent<PlayerInventory>();
            if (option == 0 && ObjectHelper.Current.ItemDatabase.items.Find(i => string.Equals(i.name, data, StringComparison.OrdinalIgnoreCase)) is Item item)
                AddToBag(inventory, hero, new InventoryItem(item.ItemID, m_NextUniqueId++, new List<int>(), 0, 100, 0, 0, 0, ""), conn);
            else if (option == 2 && long.TryParse(data, out long gold))
            {
                hero.Gold += gold;
                ServerCalls.TargetRpc(inventory, conn, "TargetSetGoldInPlayer", hero.Gold, true);
            }
            else if (option == 4 && int.TryParse(data, out int amount) && amount > 0)
            {
                foreach (material.material_translation kind in Enum.GetValues(typeof(material.material_translation)))
                {
                    if (kind == material.material_translation.empty) continue;
                    material held = hero.Materials.Find(m => m.Material_name == kind);
                    if (held == null) hero.Materials.Add(held = new material(kind, 0));
                    held.Amount_held += amount;
                }
                ServerCalls.TargetRpc(inventory, conn, "TargetGetMaterials", Serialize(hero.Materials));
            }
            else if (option == 8)
            {
                string[] parts = data.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var mods = new List<int>();
                var elemental = new List<int>();
                int quality = 0, upgrade = 0, temper = 0;
                foreach (string part in parts.Skip(1))
                {
                    if (int.TryParse(part, out int mod))
                        (mod >= ItemModDefinitions.ELEMENTAL_MOD_MIN_ID && mod <= ItemModDefinitions.ELEMENTAL_MOD_MAX_ID
                            ? elemental : mods).Add(mod);
                    else if (int.TryParse(part.Substring(1), out int value))
                        switch (part[0])
                        {
                            case 'q': quality = value; break;
                            case 'u': upgrade = value; break;
                            case 't': temper = value; break;
                        }
                }
                // The temper token: a tier on each regular mod's slot (0-2) and each elemental mod's (from 3).
                var tiers = new int[SeasonalItemTokenReader.MAX_MOD_SLOTS];
                for (int slot = 0; slot < tiers.Length; slot++)
                    tiers[slot] = (slot < 3 ? slot < mods.Count : slot - 3 < elemental.Count) ? temper : 0;
                string meta = JsonUtility.ToJson(new SeasonalItemToken
                {
                    v = SeasonalItemTokenReader.TEMPER_TOKEN_VERSION, season = player.GetComponent<PlayerGeneral>().seasonalCurrentSeason,
                    type = SeasonalItemTokenReader.TEMPER_TYPE, tiers = tiers,
                    elem = new ItemElementalBlock { ev = ItemElementalReader.ITEM_ELEM_VERSION, emods = elemental.ToArray() },
                });
                foreach (string id in parts.FirstOrDefault()?.Split(',') ?? new string[0])
                    if (int.TryParse(id, out int itemId) && ObjectHelper.Current.ItemDatabase.FetchItemByID(itemId) != null)
                        AddToBag(inventory, hero, new InventoryItem(itemId, m_NextUniqueId++, new List<int>(mods), upgrade, 100, 0, quality, 0, meta), conn);
            }
        }

        // An item put in the hero's bag, in its next place.
        static void AddToBag(PlayerInventory inventory, InWorld hero, InventoryItem item, NetworkConnectionToClient conn)
        {
            hero.Bag.Add(item);
            ServerCalls.TargetRpc(inventory, conn, "TargetAddItemToInventory", Serialize(item), hero.Bag.Count - 1);
        }

        // Inventory lists travel as BinaryFormatter bytes, as the client reads them.
        public static byte[] Serialize(object list)
        {
            using var stream = new MemoryStream();
#pragma warning disable SYSLIB0011
            new BinaryFormatter().Serialize(stream, list);
#pragma warning restore SYSLIB0011
            return stream.ToArray();
        }

        static string Format(object arg) => arg switch
        {
            null => "null",
            string s => "\"" + s + "\"",
            bool b => b ? "true" : "false",
            byte[] bytes => "byte[" + bytes.Length + "]",
            IEnumerable items => "[" + string.Join(", ", items.Cast<object>().Select(Format)) + "]",
            _ => Convert.ToString(arg, System.Globalization.CultureInfo.InvariantCulture),
        };
    }
}
