// Part of the server stand-ins (not an outside API): one connection to the chat relay, its nick and its channels.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace StandIn.Servers
{
    internal sealed class ChatMember
    {
        readonly TcpClient m_Client;
        readonly StreamWriter m_Writer;

        public ChatMember(TcpClient client, SslStream stream)
        {
            m_Client = client;
            m_Writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n" };
        }

        public string Nick;
        public bool User;
        public bool Registered;
        public bool Tags;
        public readonly HashSet<string> Channels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public string Prefix => ":" + Nick + "!" + Nick + "@localhost";

        public void Send(string line)
        {
            try
            {
                m_Writer.WriteLine(line);
                m_Writer.Flush();
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The reader sees the closed connection and lets the member leave.
            }
        }

        public void Close() => m_Client.Close();
    }
}
