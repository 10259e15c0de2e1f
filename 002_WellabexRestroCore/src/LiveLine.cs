using System.Net;

namespace Wellabex.Restro.Core;

/// <summary>
/// The server's push line: a long GET of restro/live that sends one event per change
/// ("event: kot" then "data: …"). When the server has no line, or it drops, this stays down and
/// tries again later; the pulse's polling covers the gap. Nothing here throws to its caller.
/// </summary>
public sealed class LiveLine
{
    private readonly RestroApi api;
    private readonly HttpClient http;
    private readonly object gate = new();
    private CancellationTokenSource? stop;
    private Task? loop;
    private bool up;

    /// <summary>True when the line is open, false when it is lost.</summary>
    public event Action<bool>? StateChanged;
    /// <summary>One push: its kind (order, kot, ready, tables, stock…) and what came with it.</summary>
    public event Action<string, string>? Poked;

    public LiveLine(RestroApi api, HttpMessageHandler? handler)
    {
        this.api = api;
        // No timeout: the line is meant to stay open.
        http = new HttpClient(handler ?? new HttpClientHandler(), disposeHandler: handler == null) { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>Opens the line in the background; a second call while it runs does nothing.</summary>
    public void Start()
    {
        lock (gate)
        {
            if (loop is { IsCompleted: false }) return;
            stop = new CancellationTokenSource();
            var ct = stop.Token;
            loop = Task.Run(() => Run(ct));
        }
    }

    /// <summary>Closes the line; Start opens it again later.</summary>
    public async Task Stop()
    {
        Task? l;
        lock (gate) { stop?.Cancel(); l = loop; loop = null; }
        if (l != null) try { await l; } catch { }
        Set(false);
    }

    private void Set(bool now)
    {
        if (up == now) return;
        up = now;
        try { StateChanged?.Invoke(now); } catch { }
    }

    private async Task Run(CancellationToken ct)
    {
        var wait = TimeSpan.FromSeconds(2);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var used = api.Access;
                using var r = api.NewRequest(HttpMethod.Get, "restro/live");
                using var res = await http.SendAsync(r, HttpCompletionOption.ResponseHeadersRead, ct);
                if (res.StatusCode == HttpStatusCode.Unauthorized) await api.Renew(used);
                else if (res.IsSuccessStatusCode)
                {
                    Set(true);
                    wait = TimeSpan.FromSeconds(2);
                    using var s = new StreamReader(await res.Content.ReadAsStreamAsync(ct));
                    string kind = "", data = "";
                    while (await s.ReadLineAsync(ct) is { } line)
                    {
                        if (line.StartsWith("event:")) kind = line[6..].Trim();
                        else if (line.StartsWith("data:")) data += line[5..].Trim();
                        else if (line.Length == 0 && (kind.Length > 0 || data.Length > 0))
                        {
                            try { Poked?.Invoke(kind.Length > 0 ? kind : "change", data); } catch { }
                            kind = data = "";
                        }
                    }
                }
            }
            catch { }
            Set(false);
            if (ct.IsCancellationRequested) return;
            // Longer each time the line will not come up, at most a minute.
            try { await Task.Delay(wait, ct); } catch { return; }
            wait = TimeSpan.FromSeconds(Math.Min(60, wait.TotalSeconds * 2));
        }
    }
}
