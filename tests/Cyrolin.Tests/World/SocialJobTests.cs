/*
 * Exercises the social features: chat through a TLS relay, slash commands, translation, reactions,
 * muting, friends, mail, trading, the trade post and guild management. Each test sends server RPCs
 * to the client, clicks or types into named UI elements, and checks the commands the client sends
 * back. The helpers open the chat at a destination, set up a guild the hero owns, walk paged lists
 * and build serialized member lists. Chatter connects a second participant to the relay as a
 * line-based client, so messages can be checked in both directions. Dispose runs after every test,
 * closing open windows and resetting the guild, level and gold, so each test starts from the same
 * world.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

// Area H: chat, friends, mail, trades and guilds, played in the shared world as Brenna; "Aldo" is the other player.
[Collection("World")]
public class SocialJobTests : IDisposable
{
    /// <summary>
    /// The fixture is shared by the whole World collection, which is why Dispose undoes each test's
    /// changes.
    /// </summary>
    readonly WorldFixture world;

    public SocialJobTests(WorldFixture world)
    {
        this.world = world;
        // Cleared so commands from an earlier test never satisfy this test's checks.
        world.ClearCommands();
    }

    // Closes what a test opened and puts back what it changed on the server's copy of the hero.
    public void Dispose()
    {
        // Lists the close and cancel buttons of every window these tests open.
        world.CloseShown("popup-cancel", "guild-create-close", "guild-close-btn", "friends-close", "mail-close", "tp-close", "trade-close", "chat-close", "hud-menu-close");
        var guild = world.Server<PlayerGuild>();
        // The chained assignment zeroes id, role and member count; id 0 is what the wait below
        // treats as having no guild.
        guild.PlayerGuildID = guild.PlayerGuildRole = guild.PlayerGuildMembers = 0;
        guild.PlayerGuildName = guild.Guild_motd = "";
        // Puts back the level that the guild-creation test raises to 50.
        world.Server<PlayerStats>().PlayerLevel = 1;
        // Gold is reset through the client RPC, since some tests set it to 5000 or 100000.
        world.TargetRpc<PlayerInventory>("TargetSetGoldInPlayer", 0L, false);
        // Waits for the client copy to see guild id 0, so the next OpenGuild starts from no guild;
        // the result is not asserted.
        world.Until(() => world.Client<PlayerGuild>().PlayerGuildID == 0);
    }

    // Chat: the HUD's chat button, then the destination picked in "Send to" (the picker shows a page at a time).
    void OpenChat(string destination)
    {
        // Reuses a chat that is already open instead of pressing the HUD button again.
        if (Ui.Find("chat-message") == null) world.Click("hud-open-chat");
        world.Click("chat-destination");
        // Pages forward at most 8 times until the choice appears; if it never does, the click on
        // the next line is what fails.
        for (int page = 0; page < 8 && Ui.Find("chat-choice-" + destination) == null; page++) world.Click("chat-picker-next");
        world.Click("chat-choice-" + destination);
    }

    /// <summary>
    /// Returns false instead of throwing, so callers can assert with world.Shown() as the failure
    /// message.
    /// </summary>
    bool Shows(string text) => world.Until(() => world.Shown().Contains(text), 5);

    /// <summary>
    /// The arguments of the command last recorded under that name, for tests that check only the
    /// payload.
    /// </summary>
    object[] Args(string command) => world.LastCommand(command).Args;

    // Another player on the chat relay, in #global.
    internal sealed class Chatter : IDisposable
    {
        readonly TcpClient client;
        readonly StreamReader reader;
        /// <summary>
        /// The writer ends lines with CRLF and flushes each one, so every relay message leaves as a
        /// whole line.
        /// </summary>
        readonly StreamWriter writer;

        public Chatter(int port, string nick)
        {
            client = new TcpClient("127.0.0.1", port);
            // The reader and the writer both sit on this one TLS stream over the socket.
            var tls = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => true);
            // The handshake finishes before anything is read or written.
            tls.AuthenticateAsClient("127.0.0.1");
            reader = new StreamReader(tls);
            writer = new StreamWriter(tls) { AutoFlush = true, NewLine = "\r\n" };
            // Registers the nick and user and then joins #global, in the order the relay protocol
            // expects.
            Send("NICK " + nick, "USER " + nick + " 0 * :" + nick, "JOIN #global");
        }

        public void Send(params string[] lines)
        {
            foreach (string line in lines) writer.WriteLine(line);
        }

        // Reads what the relay sends until a line holds this text; false when the connection ends first.
        public bool Hear(string text)
        {
            string line;
            // ReadLine blocks, so Hear returns only on a matching line or when the relay closes
            // the connection.
            while ((line = reader.ReadLine()) != null)
                if (line.Contains(text)) return true;
            return false;
        }

        /// <summary>
        /// Closing the socket is the only cleanup; the using declarations in the tests call it.
        /// </summary>
        public void Dispose() => client.Close();
    }

    // The hero in guild 7, "Wolves", as its owner (rank 7), and the guild window opened from the menu.
    void OpenGuild()
    {
        // The guild is set on the server copy, and the client sees it only once it syncs, hence
        // the wait on the ID below.
        var guild = world.Server<PlayerGuild>();
        guild.PlayerGuildName = "Wolves";
        guild.PlayerGuildRole = 7;
        guild.PlayerGuildMembers = 2;
        guild.PlayerGuildID = 7;
        Assert.True(world.Until(() => world.Client<PlayerGuild>().PlayerGuildID == 7));
        world.Menu(2, "MyGuild");
        // The Guild/Workspace text shows that the guild window is up.
        Assert.True(Shows("Guild/Workspace"), world.Shown());
        // Every guild test starts from the Home tab.
        world.Click("Guild/Home");
    }

    // An entry of the guild's Management list, which shows a page at a time.
    void Manage(string entry)
    {
        // Rewinds to the first page, since an earlier call may have left the list paged forward.
        world.Click("Guild/Management");
        while (WorldFixture.Can("Guild/Previous")) world.Click("Guild/Previous");
        // At most 12 Next clicks; a missing entry then fails on the click below.
        for (int page = 0; page < 12 && Ui.Find("Guild/Row/" + entry) == null; page++) world.Click("Guild/Next");
        world.Click("Guild/Row/" + entry);
    }

    // The server's member list, as its bytes go over the wire.
    void GuildMembers(params (string name, string role)[] members)
    {
        // Each name and role becomes an online level-40 Warrior on "Cyrolin 1"; only name and role
        // differ between entries.
        var list = members.Select(member => new PlayerGuild.GuildMembersInfo
        {
            is_online = "1", member_level = 40, member_name = member.name, member_role = member.role,
            member_class = "Warrior", member_server = "Cyrolin 1",
        }).ToList();
        // Serialized with WorldFixture.Bytes so the client parses it as it would a server reply.
        world.TargetRpc<PlayerGuild>("TargetGuildInfoList", WorldFixture.Bytes(list));
    }

    [Fact]
    public void Channel_chat_goes_through_the_relay_both_ways()
    {
        // using var closes the relay connection when the test ends, even after a failed assert.
        using var aldo = new Chatter(world.Servers.Chat.Port, "Aldo");
        OpenChat("global");
        // Printed captures output until the text appears; the relayed line must carry the channel
        // and the hero's name.
        string relayed = world.Printed(() => world.Chat("hello all"), "hello all");
        Assert.Contains("#global <Brenna> hello all", relayed);
        // Sending also raises the bubble over the hero, through CmdChatBubble.
        Assert.Equal("hello all", Args("CmdChatBubble")[0]);

        // The other direction: a line from the second participant must reach the chat view.
        aldo.Send("PRIVMSG #global :welcome Brenna");
        Assert.True(Shows("welcome Brenna"), world.Shown());
    }

    [Fact]
    public void Data_for_other_game_instances_goes_to_the_data_channel()
    {
        IRC_engine engine = ObjectHelper.Current.IRC_engine;
        // The channel name is read from the engine rather than written into the test.
        string relayed = world.Printed(() => engine.sendDataChannel("loaded:True status:ok"), "loaded:True status:ok");
        Assert.Contains("#" + engine.dataChannel + " <Brenna> loaded:True status:ok", relayed);
    }

    [Fact]
    public void Local_chat_is_a_command_and_comes_back_in_the_local_tab_and_the_bubble()
    {
        OpenChat("local");
        world.Chat("anyone near");
        // Local chat does not use the relay; it goes to the server as a command.
        Assert.Equal("anyone near", Args("CmdLocalChat")[0]);

        // The server's local reply must show up in the local tab.
        world.TargetRpc<PlayerGeneral>("TargetLocalChat", "over here", "Aldo");
        Assert.True(Shows("over here"), world.Shown());
        // The bubble is driven by an RPC sent to all clients.
        world.ClientRpc<PlayerGeneral>("RpcChat", "hello there");
        GameObject bubble = world.Client<PlayerGeneral>().chat_bubble;
        // Checks both that the bubble is active and that its TextMeshPro child shows the text.
        Assert.True(world.Until(() => bubble.activeSelf && bubble.GetComponentInChildren<TextMeshPro>().text == "hello there"));
    }

    [Theory]
    [InlineData("/add Aldo", "CmdaddFriend", "Aldo")]
    [InlineData("/trade Aldo", "CmdSendTradeRequest_name", "Aldo")]
    [InlineData("/gkick Aldo", "CmdKickPlayerGuild", "Aldo")]
    [InlineData("/abandonGuild Aldo", "CmdLeaderLeaveGuild", "Aldo")]
    [InlineData("/towns", "CmdTownsInfo", null)]
    [InlineData("/plant", "CmdPlantTownTotem", null)]
    public void A_slash_command_typed_in_chat_sends_its_command(string line, string command, string argument)
    {
        // The line is parsed as a command instead of being sent as chat.
        OpenChat("local");
        world.Chat(line);
        object[] args = Args(command);
        // Commands without a target, such as /towns and /plant, only need to be sent, so their
        // arguments are not checked.
        if (argument != null) Assert.Equal(argument, args[0]);
    }

    // A line another player said in #global, as the chat holds it (the relay gives it a message id).
    IRC_UI.ChatEntry LineFrom(Chatter chatter, string text)
    {
        chatter.Send("PRIVMSG #global :" + text);
        IRC_UI chat = ObjectHelper.Current.IRC_UI;
        // The line must also carry the message id that the relay attaches.
        Assert.True(world.Until(() => chat.MixedChat.Any(line => line.Body == text && line.MsgId != null)), world.Shown());
        // Takes the last match, in case the same text arrived earlier.
        return chat.MixedChat.Last(line => line.Body == text);
    }

    [Fact]
    public void A_chat_line_is_translated_by_the_server()
    {
        using var aldo = new Chatter(world.Servers.Chat.Port, "Aldo");
        OpenChat("global");
        IRC_UI.ChatEntry line = LineFrom(aldo, "hola amigo");
        // The Translate button of the line's reaction picker.
        Assert.True(ObjectHelper.Current.IRC_UI.AskTranslation(line, "hola amigo"));

        // The first argument is a request id; the others are the text and the target language.
        object[] asked = Args("CmdTranslateChat");
        Assert.Equal(new object[] { "hola amigo", "English" }, asked.Skip(1));
        // The reply echoes that request id, which ties it to this request.
        world.TargetRpc<PlayerGeneral>("TargetChatTranslated", asked[0], ChatTranslate.Result.Ok, "hello friend");
        Assert.True(Shows("hello friend"), world.Shown());
    }

    [Fact]
    public void Thanking_a_helper_for_a_line_goes_to_the_server()
    {
        using var aldo = new Chatter(world.Servers.Chat.Port, "Aldo");
        OpenChat("global");
        IRC_UI.ChatEntry line = LineFrom(aldo, "the portal is east");
        // A double tap on the line: the thanks reaction.
        Assert.True(ObjectHelper.Current.IRC_UI.ToggleReaction(line, IRC_UI.THANKS_REACTION));
        // The thanks names the author of the line.
        Assert.Equal("Aldo", Args("CmdThankHelper")[0]);

        world.TargetRpc<PlayerAccountInfo>("TargetHelpThankResult", "ok", "Aldo");
        // The server's ok result must produce the confirmation notice.
        Assert.True(Shows("Thanks sent"), world.Shown());
    }

    [Fact]
    public void A_muted_player_is_kept_and_hidden_until_unmuted()
    {
        OpenChat("local");
        world.Chat("/mute Aldo");
        Assert.True(Shows("Aldo is muted."));
        // Muted names are stored in lower case, so the lowercased name is what the list holds.
        Assert.Contains("aldo", ObjectHelper.Current.IRC_UI.muted_players);
        world.TargetRpc<PlayerGeneral>("TargetLocalChat", "buy gold now", "Aldo");
        // The line is replaced by a placeholder, and its text must not appear anywhere.
        Assert.True(Shows("Message hidden (muted player)"));
        Assert.DoesNotContain("buy gold now", world.Shown());

        world.Chat("/unmute Aldo");
        // The unmute notice also uses the lowercased name.
        Assert.True(Shows("aldo is unmuted."));
        Assert.DoesNotContain("aldo", ObjectHelper.Current.IRC_UI.muted_players);
    }

    [Fact]
    public void Own_lines_are_reported_for_audit_and_other_players_badges_are_asked_for()
    {
        using var aldo = new Chatter(world.Servers.Chat.Port, "Aldo");
        OpenChat("global");
        world.Chat("anyone trading");
        object[] report = Args("CmdReportChatLine");
        // The hero's own public line is reported with its kind, its channel and its text.
        Assert.Equal(new object[] { ChatAudit.Kind.Public, "global", "anyone trading" }, report);

        // Clearing the badge cache makes the next line from that player send a fresh badge
        // request.
        IRC_poller.ForgetBadges();
        aldo.Send("PRIVMSG #global :I am gold");
        Assert.Equal("Aldo", Args("CmdChatBadges")[0]);
        world.TargetRpc<PlayerGeneral>("TargetChatBadges", "Aldo", "Gold", false);
        // This second line arrives after the badge reply, so it is the one checked for the badge.
        aldo.Send("PRIVMSG #global :told you");
        // The line carries the gold VIP badge before the name.
        IRC_UI chat = ObjectHelper.Current.IRC_UI;
        Assert.True(world.Until(() => chat.MixedChat.Any(line => line.Body == "told you")));
        Assert.Contains("<sprite=\"nameplate_icons\" index=44>", chat.MixedChat.Last(line => line.Body == "told you").Text);
    }

    [Fact]
    public void The_friends_window_lists_friends_and_answers_a_request()
    {
        world.Menu(2, "FriendsSection");
        // Opening the section must ask for the friend list.
        world.LastCommand("CmdGetFriends");

        // Friends are sent as one string joined with '+'.
        world.TargetRpc<PlayerFriendsController>("TargetRxFriendList", "Aldo+Mira");
        // The detail JSON has one incoming request and server info for one friend; the friend
        // missing from it is listed as offline.
        world.TargetRpc<PlayerFriendsController>("TargetRxFriendDetail", "{\"pending_in\":[\"Zed\"],\"pending_out\":[]}", "[{\"name\":\"Aldo\",\"server\":\"Cyrolin 1\"}]");
        Assert.True(Shows("friend-request-in-0"), world.Shown());
        Assert.Contains("Aldo", Ui.Find("friend-online-0").Q<Label>().text);
        Assert.Contains("Mira", Ui.Find("friend-offline-0").Q<Label>().text);
        world.Click("friend-request-in-0-accept");
        Assert.Equal("Zed", Args("CmdAcceptFriend")[0]);
        // Completes the accepted request on the client.
        world.TargetRpc<PlayerFriendsController>("TargetFriendRequestComplete", "Zed");

        // Removal acts on the selected row, so the offline friend is selected first.
        world.Click("friend-offline-0");
        world.Click("friends-remove");
        Assert.Equal("Mira", Args("CmdDeleteFriends")[0]);
    }

    [Fact]
    public void The_mailbox_lists_the_inbox_and_opens_a_mail()
    {
        world.Menu(2, "Mailbox");
        object[] inbox = Args("CmdMailInbox");
        // The second argument must be 0 for the first inbox request.
        Assert.Equal(0, inbox[1]);

        // The reply echoes the request id and carries one unread mail with id 42.
        world.TargetRpc<PlayerGeneral>("TargetMailReply", inbox[0], "ok",
            "{\"ok\":true,\"unread\":1,\"total\":1,\"mails\":[{\"id\":42,\"source\":\"player\",\"sender_name\":\"Aldo\",\"subject\":\"Hello there\",\"state\":\"unread\",\"created\":1700000000,\"expires\":1900000000}]}");
        Assert.True(Shows("mail-row-42"), world.Shown());
        Assert.Contains("Aldo", ((Button)Ui.Find("mail-row-42")).text);
        world.Click("mail-row-42");
        // The mail id is sent as a long in the second argument.
        Assert.Equal(42L, Args("CmdMailRead")[1]);
    }

    [Fact]
    public void A_trade_request_is_accepted_and_the_partners_offer_shows()
    {
        world.TargetRpc<PlayerInventory>("TargetOpenTradeRequest", "Aldo", 0);
        Assert.True(Shows("Wants to trade"), world.Shown());
        world.Click("hud-invite-accept-0");
        // Accepting names the partner, and the partner's offer panel opens.
        Assert.Equal("Aldo", Args("CmdTradeAccepted")[0]);
        Assert.True(Shows("Aldo’s offer"), world.Shown());

        world.TargetRpc<PlayerInventory>("TargetGoldOfferedByRemotePlayer", 250);
        world.TargetRpc<PlayerInventory>("TargetTradeRemotePlayerLocked", "Aldo");
        // The partner's gold and lock show as "Gold  250" and "Confirmed".
        Assert.True(Shows("Gold  250"), world.Shown());
        Assert.Contains("Confirmed", world.Shown());
        world.Click("trade-close");
        Assert.Equal("Aldo", Args("CmdCancelTrade")[0]);
        // The cancel reply must clear TradingWith on the client.
        world.TargetRpc<PlayerInventory>("TargetCancelTrade", null, "cancelled");
        Assert.True(world.Until(() => string.IsNullOrEmpty(world.Client<PlayerInventory>().TradingWith)));
    }

    [Fact]
    public void The_trade_post_finds_a_listing_and_buys_it()
    {
        // Gold is set above the 1500 price before the purchase.
        world.TargetRpc<PlayerInventory>("TargetSetGoldInPlayer", 5000L, false);
        world.TapNpc("Broker");
        // The search request id is echoed in the reply.
        object[] search = Args("CmdTradeSearch");
        world.TargetRpc<PlayerGeneral>("TargetTradeRead", search[0], "search", "ok",
            "{\"page\":1,\"pages\":1,\"total\":1,\"rows\":[{\"listing_id\":77,\"item\":{\"itemID\":2701,\"uniqueItemID\":5001},\"price\":1500,\"seller_name\":\"Aldo\"}]}");
        Assert.True(Shows("tp-row-77"), world.Shown());

        world.Click("tp-buy");
        world.Click("tp-confirm-buy");
        object[] buy = Args("CmdTradeBuy");
        // The listing id, as a long, and the price, as an int, follow the request id.
        Assert.Equal(new object[] { 77L, 1500 }, buy.Skip(1));
        world.TargetRpc<PlayerGeneral>("TargetTradeResult", buy[0], "ok", "{\"ok\":true,\"kind\":\"buy\",\"listing_id\":77}");
        // The ok result from the server produces the mailbox pickup notice.
        Assert.True(Shows("Bought. Collect in Social → Mailbox."), world.Shown());
    }

    [Fact]
    public void A_new_guild_is_asked_for_from_the_guild_master_and_the_refusal_shows()
    {
        // The required level and gold are set first; the form then reads the level as "50 / 50".
        world.Server<PlayerStats>().PlayerLevel = 50;
        world.TargetRpc<PlayerInventory>("TargetSetGoldInPlayer", 100000L, false);
        world.TapNpc("GuildMaster");
        world.Type("guild-create-tag", "WLF");
        world.Type("guild-create-name", "Wolves");
        Assert.True(world.Until(() => Ui.Find("guild-create-level-current") is Label { text: "50 / 50" }));
        world.Click("guild-create-done");
        // The tag is sent before the name.
        Assert.Equal(new object[] { "WLF", "Wolves" }, Args("CmdCreateNewGuild"));

        world.TargetRpc<PlayerGuild>("TargetNewGuildServerReply", "<color=red>TAG already in use</color>");
        // The server's reply text is shown as sent, markup included.
        Assert.True(world.Until(() => Ui.Find("guild-create-reply") is Label { text: "<color=red>TAG already in use</color>" }), world.Shown());
    }

    [Fact]
    public void A_guild_invite_is_sent_by_name_and_a_received_one_is_joined()
    {
        OpenGuild();
        Manage("invite");
        world.Type("act-invite-name-input", "Aldo");
        world.Click("act-invite-by-name-btn");
        Assert.Equal("Aldo", Args("CmdInvitePlayerGuild")[0]);

        // An incoming invite with inviter, guild name, tag, member count and invite id, shown as
        // one line.
        world.TargetRpc<PlayerGuild>("TargetShowGuildInvite", "Mira", "Foxes", "FOX", 12, "invite-1");
        Assert.True(Shows("12 members · [FOX] Foxes"), world.Shown());
        world.Click("hud-invite-accept-0");
        // Joining sends the invite id and the inviter.
        Assert.Equal(new object[] { "invite-1", "Mira" }, Args("CmdJoinGuild"));
    }

    [Fact]
    public void The_member_list_promotes_removes_and_blocks_a_member()
    {
        OpenGuild();
        world.Click("Guild/Members");
        // The list holds the hero at rank 7 and the other member at rank 1.
        GuildMembers(("Brenna", "7"), ("Aldo", "1"));
        Assert.True(Shows("Guild/MemberRow/Aldo"), world.Shown());
        world.Click("Guild/MemberRow/Aldo");

        world.Click("Guild/Promote");
        Assert.True(Shows("Promote Aldo?"));
        world.Click("popup-confirm");
        // Promotion needs the confirmation popup before the command is sent.
        Assert.Equal("Aldo", Args("CmdPromotePlayerGuild")[0]);
        world.Click("Guild/Remove");
        world.Click("popup-confirm");
        Assert.Equal("Aldo", Args("CmdKickPlayerGuild")[0]);

        world.Click("Guild/Block");
        object[] block = Args("CmdMailBlock");
        // Blocking goes through the mail block command with true, after the request id.
        Assert.Equal(new object[] { "Aldo", true }, block.Skip(1));
        world.TargetRpc<PlayerGeneral>("TargetMailReply", block[0], "ok", "");
        // The block notice is given a longer wait than the other checks.
        Assert.True(world.Until(() => world.Shown().Contains("Aldo is blocked."), 15), world.Shown());
    }

    [Fact]
    public void The_guild_home_and_member_list_show_the_servers_guild()
    {
        // The notice is set before OpenGuild so it has already synced when the home opens.
        world.Server<PlayerGuild>().Guild_motd = "Raid at nine";
        OpenGuild();
        Assert.True(Shows("Raid at nine"), world.Shown());
        Assert.Equal("Wolves", ((Label)Ui.Find("Guild/Title")).text);

        world.Click("Guild/Members");
        // The list asks when it first opens; after that its refresh button asks.
        if (!world.Until(() => world.CommandsNamed("CmdGetguildInfo").Any(), 1)) world.Click("Guild/MemberRefresh");
        world.LastCommand("CmdGetguildInfo");
        GuildMembers(("Brenna", "7"), ("Aldo", "1"));
        // The member count comes from the list the server sent.
        Assert.True(Shows("2 members"), world.Shown());
        Assert.NotNull(Ui.Find("Guild/MemberRow/Aldo"));
    }

    [Fact]
    public void A_gold_donation_is_confirmed_and_sent()
    {
        world.TargetRpc<PlayerInventory>("TargetSetGoldInPlayer", 5000L, false);
        OpenGuild();
        world.Click("Guild/Donate");
        world.Type("donate-amount-input", "1000");
        world.Click("donate-gold-btn");
        // The prompt formats the amount with a thousands separator.
        Assert.True(Shows("Donate 1,000 gold to the guild?"), world.Shown());
        world.Click("popup-confirm");
        // Gold 1000 comes first; the other three values are 0.
        Assert.Equal(new object[] { 1000, 0, 0, 0 }, Args("CmdDonateToGuild"));
    }

    [Fact]
    public void The_guild_notice_and_discord_invite_are_saved()
    {
        OpenGuild();
        world.Click("Guild/Row/notice");
        world.Click("Guild/EditNotice");
        world.Type("modpanel-motd-input", "Raid at nine");
        world.Click("modpanel-motd-save-btn");
        // The saved notice text is sent as the command's first argument.
        Assert.Equal("Raid at nine", Args("CmdSaveMotd")[0]);
        world.Type("modpanel-dinvite-input", "https://discord.gg/wolves");
        world.Click("modpanel-dinvite-save-btn");
        // The invite link is sent unchanged.
        Assert.Equal("https://discord.gg/wolves", Args("CmdSaveDinvite")[0]);
    }

    [Fact]
    public void An_alliance_invitation_from_another_guild_is_accepted()
    {
        OpenGuild();
        // Cleared after OpenGuild, so the relations request read below is the one Manage sent.
        world.ClearCommands();
        Manage("war");
        // The request id is echoed in both replies.
        object read = Args("CmdRequestGuildRelations")[0];
        // The foes reply has nothing pending in either direction.
        world.TargetRpc<PlayerGuild>("TargetGuildRelationsResult", read, "foes.read", null, "backend",
            "{\"ok\":true,\"code\":\"ok\",\"data\":{\"guild_id\":7,\"role\":7,\"fee\":5000,\"duration_seconds\":86400,\"outgoing\":[],\"incoming\":[]}}");
        // The allies reply has one incoming invitation, id 55, from guild 9.
        world.TargetRpc<PlayerGuild>("TargetGuildRelationsResult", read, "allies.read", null, "backend",
            "{\"ok\":true,\"code\":\"ok\",\"data\":{\"guild_id\":7,\"role\":7,\"outgoing\":[],\"incoming\":[{\"id\":55,\"guild_id\":9,\"other_guild_name\":\"Foxes\"}]}}");
        Assert.True(Shows("Guild/WarRelation/invitation/9"), world.Shown());
        Assert.Contains("Foxes", world.Shown());

        world.Click("Guild/WarAccept/55");
        // Accepting sends the other guild's id and the invitation id; only those first two
        // arguments are checked.
        Assert.Equal(new object[] { 9, 55L }, Args("CmdAcceptGuildAlly").Take(2));
    }

    [Fact]
    public void Guild_records_ask_for_achievements_and_honor()
    {
        // The achievements tab asks at most once in 2 s, and each opening of the guild window asks.
        world.Frames(2);
        OpenGuild();
        world.Click("Guild/Records");
        world.Click("Guild/Row/achievements");
        world.LastCommand("CmdRequestGuildAchievementsOverview");
        world.TargetRpc<PlayerGuild>("TargetReceiveGuildAchievementsOverview",
            "{\"unlocked_count\":3,\"total_count\":19,\"current_member_size\":2,\"rows\":[{\"id\":1,\"progress\":5,\"threshold\":5,\"unlocked\":true}]}");
        // Row 1 has reached its threshold, so its status reads UNLOCKED.
        Assert.True(world.Until(() => Ui.Find("ach-status-1") is Label { text: "UNLOCKED" }), world.Shown());

        world.Click("Guild/Row/honor");
        // Opening the honor row must ask for its summary.
        world.LastCommand("CmdRequestHonorTabSummary");
    }

    [Fact]
    public void The_guild_home_shows_the_towns_it_holds()
    {
        OpenGuild();
        // Opening the guild home asks for the towns.
        world.LastCommand("CmdRequestTownsOverview");
        world.TargetRpc<PlayerGuild>("TargetReceiveTownsOverview",
            "{\"rows\":[{\"town\":\"abyss\",\"guildId\":7,\"guildName\":\"Wolves\",\"server\":\"Cyrolin 1\"}]}");
        Assert.True(Shows("Guild/Totem/abyss"), world.Shown());
        // The town key in the row is shown under its display name.
        Assert.Contains("Grimhold", world.Shown());
    }
}
