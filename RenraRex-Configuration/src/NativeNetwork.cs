/*
 * Finds the addresses at which other machines on the local network reach this PC, and builds the
 * link that the wizard shows for them from native.json.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

internal static class NativeNetwork
{
    /// <summary>
    /// IPv4 addresses of the interfaces that are up, loopback left out.
    /// </summary>
    internal static string[] Addresses()
    {
        var result = new List<string>();
        foreach (var face in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (face.OperationalStatus != OperationalStatus.Up || face.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var unicast in face.GetIPProperties().UnicastAddresses)
                if (unicast.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(unicast.Address)) result.Add(unicast.Address.ToString());
        }
        return result.ToArray();
    }

    /// <summary>
    /// http://first-address:port/ from native.json's "port"; empty when "network_enabled" is false
    /// or there is no address, which switches the share button to enabling the network.
    /// </summary>
    internal static string ShareAddress(Dictionary<string, object> configuration, string[] addresses)
    {
        object enabled;
        if (addresses.Length == 0 || (configuration.TryGetValue("network_enabled", out enabled) && Equals(enabled, false))) return "";
        return "http://" + addresses[0] + ":" + configuration["port"] + "/";
    }
}
