using System;
using UnityEngine.UIElements;

/// <summary>The build label: the application version and build number, then the
/// server the client holds or was asked for.</summary>
public static class ClientVersionLabel
{
    /// <summary>Writes the label now and every two seconds after; the server part
    /// is left off while withServer returns false.</summary>
    public static void Install(Label label, Func<bool> withServer = null)
    {
        // Without a label, nothing is written or scheduled.
        if (label == null) return;
        // The version and build part is built once, and only the server part is recomputed on each
        // tick.
        var prefix = "v" + UnityEngine.Application.version + " · " + BuildNumber();
        void Write()
        {
            var server = ServerText(ObjectHelper.Current);
            // withServer is asked on every write, so the server part can appear or vanish without
            // reinstalling.
            var text = string.IsNullOrEmpty(server) || (withServer != null && !withServer())
                ? prefix : prefix + " · " + server;
            // Assigning only on change leaves the label untouched on ticks where nothing changed.
            if (label.text != text) label.text = text;
        }
        Write();
        // The interval is 2000 milliseconds.
        label.schedule.Execute(Write).Every(2000);
    }

    /// <summary>The server the client holds: its name from the downloaded server
    /// list, "instance" for the current instance, or in debug builds the address
    /// with the port. When not connected, the target followed by "not connected".
    /// Empty without a helper, or in release builds for an unlisted server.</summary>
    public static string ServerText(ObjectHelper helper)
    {
        if (helper == null) return "";
        var network = helper._ServerNetworkManager;
        if (network == null || !Mirror.NetworkClient.isConnected
            || string.IsNullOrEmpty(network.AttemptIp))
        {
            return helper.ConnectTo + " · not connected";
        }
        // TCP or kcp_udp: both listed ports name the same server.
        bool Listed(string listed, int port) =>
            int.TryParse(listed, out var parsed) && parsed != 0 && parsed == port;
        var address = network.AttemptIp;
        var attemptPort = network.AttemptPort;
        // Only the worlds of the first downloaded entry are searched, and the first matching
        // server wins.
        if (helper.RemoteData_list != null && helper.RemoteData_list.Count > 0
            && helper.RemoteData_list[0].all_worlds != null)
        {
            foreach (var world in helper.RemoteData_list[0].all_worlds)
            {
                if (world.servers == null) continue;
                foreach (var server in world.servers)
                {
                    if (server != null && server.IP == address
                        && (Listed(server.port, attemptPort) || Listed(server.udp_port, attemptPort)))
                    {
                        return server.name;
                    }
                }
            }
        }
        // Release builds show no address; debug builds keep the full address.
        bool debugBuild = UnityEngine.Debug.isDebugBuild;
        // This is checked after the list, so a listed name takes precedence over "instance".
        if (helper.current_instance_ip == address && helper.current_instance_port == attemptPort)
        {
            return debugBuild ? "instance " + attemptPort : "instance";
        }
        // In release builds this empty result makes the label show the version part alone.
        return debugBuild ? address + ":" + attemptPort : "";
    }

    /// <summary>The first word of the build identity.</summary>
    private static string BuildNumber() =>
        BuildInfo.Identity.Split(' ')[0];
}
