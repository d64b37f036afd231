// Stand-in for the game's server (Mirror, over TCP on 127.0.0.1): accepts the client, spawns its player object
// from the same prefab the client spawns, answers CmdsignIn with the chosen hero's SyncVars, the inventory RPCs and
// TargetLoadFinish, accepts CmdSceneLoad, and prints every other Command it receives with its arguments. The
// server's player objects sit under an inactive holder: they keep state and take Commands, and run none of the
// client's scripts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using Mirror;
using UnityEngine;

namespace StandIn.Servers
{
    public sealed class GameServer : NetworkManager
    {
        // The map a hero enters.
        public const string StartingMap = "39_starting_zone";

        AccountServer m_Accounts;
        GameObject m_Players;

        // The name TargetLoadFinish sends: the world's name as one chat channel, its spaces as underscores (a
        // channel name ends at a space).
        public string ServerName { get; private set; }

        // The feature flags the heroes get (PlayerGeneral.enabledFeatures), or null.
        public string Features { get; set; }

        public int Port => ((TelepathyTransport)transport).port;

        public static GameServer Start(int port, GameObject playerPrefab, AccountServer accounts, string serverName)
        {
            var go = new GameObject("Game server");
            DontDestroyOnLoad(go);
            go.AddComponent<TelepathyTransport>().port = checked((ushort)port);
            var server = go.AddComponent<GameServer>();
            server.playerPrefab = playerPrefab;
            server.m_Accounts = accounts;
            server.ServerName = serverName.Replace(' ', '_');
            server.m_Players = new GameObject("Game server players");
            server.m_Players.SetActive(false);
            DontDestroyOnLoad(server.m_Players);
            server.StartServer();
            ServerCalls.OnCommand = server.OnCommand;
            Console.WriteLine("[game server] " + serverName + " listening on 127.0.0.1:" + port);
            return server;
        }

        public override void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            GameObject player = Instantiate(playerPrefab, m_Players.transform);
            NetworkServer.AddPlayerForConnection(conn, player);
            Console.WriteLine("[game server] client " + conn.connectionId + " joined: player spawned");
        }

        public override void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            if (conn.identity != null) Console.WriteLine("[game server] client " + conn.connectionId + " left");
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
            player.GetComponent<PlayerGuild>().player_location_scene_name = StartingMap;
            if (Features != null) player.GetComponent<PlayerGeneral>().NetworkenabledFeatures = Features;

            PlayerInventory inventory = player.GetComponent<PlayerInventory>();
            ServerCalls.TargetRpc(inventory, conn, "TargetSendWholeInventory", Serialize(new List<InventoryItem>()));
            ServerCalls.TargetRpc(inventory, conn, "TargetSendWholeEquipment", Serialize(new List<InventoryItem>()));
            ServerCalls.TargetRpc(inventory, conn, "TargetSendInvSize", 30, 30, 0, 0);
            ServerCalls.TargetRpc(inventory, conn, "TargetGetMaterials", Serialize(new List<material>()));
            ServerCalls.TargetRpc(player.GetComponent<PlayerGeneral>(), conn, "TargetLoadFinish", ServerName);
        }

        // Inventory lists travel as BinaryFormatter bytes, as the client reads them.
        static byte[] Serialize(object list)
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
