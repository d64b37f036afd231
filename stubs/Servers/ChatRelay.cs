// Stand-in for the game's IRC chat server, on 127.0.0.1 over TLS (see RelayCertificate): registration (CAP, PASS,
// NICK, USER), JOIN, PART, NAMES, PRIVMSG/NOTICE to a channel's other members or to a nick, ISON, PING and QUIT,
// in the line forms the client parses. A member that takes the message-tags capability gets a msgid tag on channel
// messages and the client tags (+...) of other members' TAGMSGs (reactions). It prints each chat line it relays.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace StandIn.Servers
{
    public sealed class ChatRelay
    {
        const string Name = "relay";
        static readonly Regex Nick = new Regex(@"^[A-Za-z0-9_\-\[\]\\`^{}|]+$");

        readonly TcpListener m_Listener;
        readonly object m_Lock = new object();
        readonly List<ChatMember> m_Members = new List<ChatMember>();
        readonly Dictionary<string, List<ChatMember>> m_Channels = new Dictionary<string, List<ChatMember>>(StringComparer.OrdinalIgnoreCase);
        long m_MessageId;

        ChatRelay(TcpListener listener)
        {
            m_Listener = listener;
        }

        public int Port => ((IPEndPoint)m_Listener.LocalEndpoint).Port;

        // Port 0 takes a free port.
        public static ChatRelay Start(int port)
        {
            RelayCertificate.Get();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            var relay = new ChatRelay(listener);
            new Thread(relay.Accept) { IsBackground = true, Name = "chat relay" }.Start();
            return relay;
        }

        public void Stop()
        {
            m_Listener.Stop();
            lock (m_Lock)
                foreach (ChatMember member in m_Members) member.Close();
        }

        void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = m_Listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                new Thread(() => Serve(client)) { IsBackground = true, Name = "chat relay member" }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            var stream = new SslStream(client.GetStream());
            try
            {
                stream.AuthenticateAsServer(RelayCertificate.Get(), false, SslProtocols.None, false);
            }
            catch (Exception)
            {
                client.Close();
                return;
            }
            var member = new ChatMember(client, stream);
            lock (m_Lock) m_Members.Add(member);
            string reason = "Connection closed";
            try
            {
                var reader = new StreamReader(stream, Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lock (m_Lock)
                    {
                        if (!Handle(member, line, ref reason)) break;
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            lock (m_Lock) Leave(member, reason);
            client.Close();
        }

        // One line from a member; false ends its connection.
        bool Handle(ChatMember member, string line, ref string quitReason)
        {
            // Of the tags only the client ones (+...) are relayed; a source prefix is not used.
            string tags = null;
            if (line.StartsWith("@"))
            {
                tags = string.Join(";", line.Substring(1, Math.Max(0, line.IndexOf(' ') - 1)).Split(';').Where(tag => tag.StartsWith("+")));
                line = line.Substring(Math.Max(0, line.IndexOf(' ') + 1));
            }
            if (line.StartsWith(":")) line = line.Substring(Math.Max(0, line.IndexOf(' ') + 1));
            string trailing = null;
            int colon = line.IndexOf(" :", StringComparison.Ordinal);
            if (colon >= 0)
            {
                trailing = line.Substring(colon + 2);
                line = line.Substring(0, colon);
            }
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            string command = words[0].ToUpperInvariant();
            string first = words.Length > 1 ? words[1] : trailing;
            string me = member.Nick ?? "*";

            switch (command)
            {
                case "CAP":
                    // message-tags is the one capability offered.
                    if (string.Equals(first, "LS", StringComparison.OrdinalIgnoreCase)) member.Send(":" + Name + " CAP " + me + " LS :message-tags");
                    else if (string.Equals(first, "REQ", StringComparison.OrdinalIgnoreCase))
                    {
                        member.Tags = trailing == "message-tags";
                        member.Send(":" + Name + " CAP " + me + (member.Tags ? " ACK :" : " NAK :") + trailing);
                    }
                    return true;
                case "PASS":
                case "PONG":
                    return true;
                case "NICK":
                    ChangeNick(member, first);
                    return true;
                case "USER":
                    member.User = true;
                    Welcome(member);
                    return true;
                case "PING":
                    member.Send(":" + Name + " PONG " + Name + " :" + first);
                    return true;
                case "QUIT":
                    quitReason = trailing ?? "Quit";
                    return false;
            }
            if (!member.Registered)
            {
                member.Send(":" + Name + " 451 " + me + " :You have not registered");
                return true;
            }
            switch (command)
            {
                case "JOIN":
                    foreach (string channel in (first ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)) Join(member, channel);
                    break;
                case "PART":
                    foreach (string channel in (first ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)) Part(member, channel);
                    break;
                case "NAMES":
                    foreach (string channel in (first ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)) Names(member, channel);
                    break;
                case "PRIVMSG":
                case "NOTICE":
                    if (first != null && trailing != null) Relay(member, command, first, trailing);
                    break;
                case "TAGMSG":
                    if (first != null && !string.IsNullOrEmpty(tags) && m_Channels.TryGetValue(first, out List<ChatMember> room))
                        foreach (ChatMember other in room)
                            if (other != member && other.Tags) other.Send("@" + tags + " " + member.Prefix + " TAGMSG " + first);
                    break;
                case "ISON":
                    IEnumerable<string> asked = words.Skip(1).Concat((trailing ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries));
                    member.Send(":" + Name + " 303 " + me + " :" + string.Join(" ", asked.Where(nick => Find(nick) != null)));
                    break;
                default:
                    member.Send(":" + Name + " 421 " + me + " " + words[0] + " :Unknown command");
                    break;
            }
            return true;
        }

        void ChangeNick(ChatMember member, string nick)
        {
            string me = member.Nick ?? "*";
            if (string.IsNullOrEmpty(nick)) { member.Send(":" + Name + " 431 " + me + " :No nickname given"); return; }
            if (!Nick.IsMatch(nick)) { member.Send(":" + Name + " 432 " + me + " " + nick + " :Erroneous nickname"); return; }
            ChatMember owner = Find(nick);
            if (owner != null && owner != member) { member.Send(":" + Name + " 433 " + me + " " + nick + " :Nickname is already in use"); return; }
            if (member.Registered)
            {
                string line = member.Prefix + " NICK " + nick;
                member.Send(line);
                foreach (ChatMember peer in Peers(member)) peer.Send(line);
            }
            member.Nick = nick;
            Welcome(member);
        }

        // Registration ends once both NICK and USER have come.
        void Welcome(ChatMember member)
        {
            if (member.Registered || member.Nick == null || !member.User) return;
            member.Registered = true;
            member.Send(":" + Name + " 001 " + member.Nick + " :Welcome to the chat relay " + member.Nick);
            member.Send(":" + Name + " 002 " + member.Nick + " :Your host is " + Name);
            member.Send(":" + Name + " 422 " + member.Nick + " :MOTD File is missing");
        }

        void Join(ChatMember member, string channel)
        {
            if (!channel.StartsWith("#") || channel.Length < 2 || !member.Channels.Add(channel)) return;
            if (!m_Channels.TryGetValue(channel, out List<ChatMember> members)) m_Channels[channel] = members = new List<ChatMember>();
            members.Add(member);
            foreach (ChatMember other in members) other.Send(member.Prefix + " JOIN " + channel);
            Names(member, channel);
        }

        void Part(ChatMember member, string channel)
        {
            if (!member.Channels.Remove(channel)) return;
            foreach (ChatMember other in m_Channels[channel]) other.Send(member.Prefix + " PART " + channel);
            RemoveFrom(channel, member);
        }

        // Takes the member off the channel's list; a channel left empty goes.
        void RemoveFrom(string channel, ChatMember member)
        {
            List<ChatMember> members = m_Channels[channel];
            members.Remove(member);
            if (members.Count == 0) m_Channels.Remove(channel);
        }

        void Names(ChatMember member, string channel)
        {
            if (m_Channels.TryGetValue(channel, out List<ChatMember> members))
                member.Send(":" + Name + " 353 " + member.Nick + " = " + channel + " :" + string.Join(" ", members.Select(m => m.Nick)));
            member.Send(":" + Name + " 366 " + member.Nick + " " + channel + " :End of /NAMES list");
        }

        void Relay(ChatMember member, string command, string target, string text)
        {
            string line = member.Prefix + " " + command + " " + target + " :" + text;
            if (target.StartsWith("#"))
            {
                // The client's watchdog room carries a keep-alive, not chat.
                if (!target.StartsWith("#watch_", StringComparison.OrdinalIgnoreCase))
                    Console.WriteLine("[chat relay] " + target + " <" + member.Nick + "> " + text);
                string tagged = "@msgid=" + ++m_MessageId + " " + line;
                if (m_Channels.TryGetValue(target, out List<ChatMember> members))
                    foreach (ChatMember other in members)
                        if (other != member) other.Send(other.Tags && command == "PRIVMSG" ? tagged : line);
                return;
            }
            ChatMember receiver = Find(target);
            if (receiver == null)
            {
                member.Send(":" + Name + " 401 " + member.Nick + " " + target + " :No such nick/channel");
                return;
            }
            Console.WriteLine("[chat relay] " + member.Nick + " -> " + target + ": " + text);
            receiver.Send(line);
        }

        void Leave(ChatMember member, string reason)
        {
            if (!m_Members.Remove(member)) return;
            if (member.Registered)
                foreach (ChatMember peer in Peers(member)) peer.Send(member.Prefix + " QUIT :" + reason);
            foreach (string channel in member.Channels) RemoveFrom(channel, member);
            member.Channels.Clear();
        }

        ChatMember Find(string nick) =>
            m_Members.Find(m => string.Equals(m.Nick, nick, StringComparison.OrdinalIgnoreCase));

        // The other members that share a channel with this one.
        IEnumerable<ChatMember> Peers(ChatMember member) =>
            member.Channels.SelectMany(channel => m_Channels[channel]).Where(m => m != member).Distinct().ToList();
    }
}
