// Part of the server stand-ins (not an outside API): a plain HTTP listener on 127.0.0.1 that hands each request,
// one at a time, to its server's handler, and reads the form and JSON bodies the client sends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace StandIn.Servers
{
    internal sealed class HttpHost
    {
        readonly HttpListener m_Listener = new HttpListener();
        readonly Func<HttpListenerRequest, string, (int status, string body)> m_Handle;

        HttpHost(int port, Func<HttpListenerRequest, string, (int, string)> handle)
        {
            Port = port;
            m_Handle = handle;
        }

        public int Port { get; }

        // Port 0 takes a free port.
        public static HttpHost Start(int port, string name, Func<HttpListenerRequest, string, (int, string)> handle)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            var host = new HttpHost(port, handle);
            host.m_Listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            host.m_Listener.Prefixes.Add("http://localhost:" + port + "/");
            host.m_Listener.Start();
            new Thread(host.Serve) { IsBackground = true, Name = name }.Start();
            return host;
        }

        public void Stop() => m_Listener.Close();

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
                    (int status, string text) = m_Handle(context.Request, body);
                    byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
                    response.StatusCode = status;
                    response.ContentType = "text/plain; charset=utf-8";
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
