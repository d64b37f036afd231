/*
 * Decides which transport to try first for a server and which, if any, to fall back to. It parses
 * the TCP and UDP ports, drops UDP when it is not allowed or has no port, and orders the two
 * endpoints by the preference or a remembered transport.
 */
using Newtonsoft.Json.Linq;
using System;

public static class ConnectionChoice
{
    public static Plan Resolve(RemoteData.Servers server, Preference preference, bool allowed, Type? remembered)
    {
        Endpoint primary = new Endpoint(Type.TCP, ReadPort(server?.port));
        Endpoint udp = new Endpoint(Type.UDP, ReadPort(server?.udp_port));
        // Port 0 means missing or unparsable. With UDP unusable the plan is TCP alone, even when
        // its port is also 0.
        if (!allowed || udp.Port == 0)
        {
            return new Plan(primary);
        }
        if (primary.Port == 0)
        {
            return new Plan(udp);
        }

        // Automatic follows the remembered type, and a null or TCP memory puts TCP first. For
        // example, Automatic with remembered UDP gives Plan(udp, primary).
        bool udpFirst = preference == Preference.UDP || (preference == Preference.Automatic && remembered == Type.UDP);
        return udpFirst ? new Plan(udp, primary) : new Plan(primary, udp);
    }

    private static int ReadPort(string port)
    {
        // Null, non-numeric text or values outside 0 to 65535 all give 0.
        return ushort.TryParse(port, out ushort value) ? value : 0;
    }

    public enum Preference
    {
        Automatic,
        TCP,
        UDP,
    }

    public enum Type : byte
    {
        TCP,
        UDP,
    }

    public readonly struct Endpoint
    {
        public readonly Type Type;
        public readonly int Port;
        public Endpoint(Type type, int port) { Type = type; Port = port; }
    }

    public readonly struct Plan
    {
        public readonly Endpoint Primary;
        public readonly Endpoint? Fallback;
        public Plan(Endpoint primary, Endpoint? fallback = null) { Primary = primary; Fallback = fallback; }
    }
}
