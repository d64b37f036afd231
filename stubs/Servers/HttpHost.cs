// Part of the server stand-ins (not an outside API): a plain HTTP listener on 127.0.0.1 that hands each request,
// one at a time, to its server's handler, and reads the form and JSON bodies the client sends. It answers over https
// too, on a port of its own: each TLS connection, made with the chat relay's certificate (see RelayCertificate), is
// passed through to the HTTP listener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace StandIn.Servers
{
    internal sealed class HttpHost
    {
        readonly HttpListener m_Listener = new HttpListener();
        readonly TcpListener m_Tls = new TcpListener(IPAddress.Loopback, 0);
        readonly Func<HttpListenerRequest, string, (int status, string body)> m_Handle;
        readonly Func<string, byte[]> m_Files;

        HttpHost(int port, Func<HttpListenerRequest, string, (int, string)> handle, Func<string, byte[]> files)
        {
            Port = port;
            m_Handle = handle;
            m_Files = files;
        }

        public int Port { get; }
        public int SecurePort => ((IPEndPoint)m_Tls.LocalEndpoint).Port;

        // Port 0 takes a free port; the https port is always a free one. Files, if given, answers a path with a file's
        // bytes as they are (null: the handler answers).
        public static HttpHost Start(int port, string name, Func<HttpListenerRequest, string, (int, string)> handle,
            Func<string, byte[]> files = null)
        {
            RelayCertificate.Get();
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            var host = new HttpHost(port, handle, files);
            host.m_Listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            host.m_Listener.Prefixes.Add("http://localhost:" + port + "/");
            host.m_Listener.Start();
            host.m_Tls.Start();
            new Thread(host.Serve) { IsBackground = true, Name = name }.Start();
            new Thread(host.ServeTls) { IsBackground = true, Name = name + " https" }.Start();
            return host;
        }

        public void Stop()
        {
            m_Listener.Close();
            m_Tls.Stop();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = m_Listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                HttpListenerResponse response = context.Response;
                try
                {
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    byte[] bytes = m_Files?.Invoke(context.Request.Url.AbsolutePath);
                    if (bytes == null)
                    {
                        (int status, string text) = m_Handle(context.Request, body);
                        bytes = Encoding.UTF8.GetBytes(text ?? "");
                        response.StatusCode = status;
                        response.ContentType = "text/plain; charset=utf-8";
                    }
                    response.ContentLength64 = bytes.Length;
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("[" + Thread.CurrentThread.Name + "] " + context.Request.Url.AbsolutePath + ": " + e);
                    try { response.StatusCode = 500; } catch (Exception) { }
                }
                finally
                {
                    try { response.Close(); } catch (Exception) { }
                }
            }
        }

        void ServeTls()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = m_Tls.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                _ = PassThrough(client);
            }
        }

        // One TLS connection, passed through to the HTTP listener both ways until either side closes.
        async Task PassThrough(TcpClient client)
        {
            using (client)
            using (var inner = new TcpClient())
            {
                try
                {
                    var tls = new SslStream(client.GetStream());
                    await tls.AuthenticateAsServerAsync(RelayCertificate.Get(), false, SslProtocols.None, false);
                    await inner.ConnectAsync(IPAddress.Loopback, Port);
                    NetworkStream plain = inner.GetStream();
                    await Task.WhenAny(tls.CopyToAsync(plain), plain.CopyToAsync(tls));
                }
                catch (Exception)
                {
                    // the client or the listener went away
                }
            }
        }

        // An URL-encoded form body: name=value pairs joined by '&'.
        public static Dictionary<string, string> Form(string body)
        {
            var fields = new Dictionary<string, string>();
            foreach (string pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                string name = equals < 0 ? pair : pair.Substring(0, equals);
                string value = equals < 0 ? "" : pair.Substring(equals + 1);
                fields[Unescape(name)] = Unescape(value);
            }
            return fields;
        }

        static string Unescape(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

        // A JSON object body, or null.
        public static JsonObject Json(string body)
        {
            try
            {
                return JsonNode.Parse(body) as JsonObject;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // A string member of a JSON object, or null.
        public static string Text(JsonObject json, string name) =>
            json?[name] is JsonValue value && value.TryGetValue(out string text) ? text : null;
    }
}
