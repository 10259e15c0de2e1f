using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Wellabex.Restro.Desktop;

/// <summary>
/// Printers on the network, reached on port 9100: find them and send
/// them a slip.
///
/// Nothing here waits for an acknowledgement. A send that connected
/// and wrote its bytes is taken as printed.
/// </summary>
internal static class Lan
{
    public static async Task Send(string host, int port, byte[] bytes)
    {
        // The connect is cut off by the token after 4 s; the writes by their own after 8 s, since
        // SendTimeout does not reach asynchronous writes.
        using var client = new TcpClient { NoDelay = true, SendTimeout = 8000 };
        using var cts = new CancellationTokenSource(4000);
        try { await client.ConnectAsync(host.Trim(), port, cts.Token); }
        catch { throw new PrintError($"The printer at {host} did not answer. Check it is on and on this network."); }
        await using var net = client.GetStream();
        // A short pause after the flush lets the last bytes leave before
        // the connection is closed.
        using var slow = new CancellationTokenSource(8000);
        try { await net.WriteAsync(bytes, slow.Token); await net.FlushAsync(slow.Token); }
        catch (OperationCanceledException) { throw new PrintError($"The printer at {host} stopped taking the slip. Check its paper."); }
        // Leaving out this delay can cut off the end of the job when the socket closes.
        await Task.Delay(150);
    }

    /// <summary>
    /// Probe the subnets we are on for something listening on 9100.
    /// Cheap enough: /24 is 254 hosts and a connect either succeeds at
    /// once or dies at 350 ms, sixty-four at a time.
    /// </summary>
    public static async Task<List<string>> Search()
    {
        var subnets = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork
                && !IPAddress.IsLoopback(a) && !a.ToString().StartsWith("169.254."))
            .ToList();

        var found = new ConcurrentBag<string>();
        // At most 64 connects are open at any one time, so every probe task is queued while it
        // waits here.
        using var gate = new SemaphoreSlim(64);
        var probes = new List<Task>();
        foreach (var ip in subnets)
        {
            // Only /24 is probed, whatever the interface's real mask is: the last byte runs from 1
            // to 254.
            var b = ip.GetAddressBytes();
            for (int host = 1; host < 255; host++)
            {
                // This machine's own address is skipped.
                if (host == b[3]) continue;
                string candidate = $"{b[0]}.{b[1]}.{b[2]}.{host}";
                probes.Add(Task.Run(async () =>
                {
                    await gate.WaitAsync();
                    try
                    {
                        using var client = new TcpClient();
                        using var cts = new CancellationTokenSource(350);
                        await client.ConnectAsync(candidate, 9100, cts.Token);
                        found.Add(candidate);
                    }
                    catch { /* no printer, or firewalled: either way, not one we can use */ }
                    finally { gate.Release(); }
                }));
            }
        }
        await Task.WhenAll(probes);
        // Addresses are sorted by their numbers, not as text, so .9 comes before .10. Distinct
        // drops a host seen through two interfaces that share a subnet.
        return found.Distinct().OrderBy(s => Version.TryParse(s, out var v) ? v : new Version()).ToList();
    }
}
