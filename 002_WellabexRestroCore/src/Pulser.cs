namespace Wellabex.Restro.Core;

/// <summary>
/// Asks restro/pulse now and then what happened elsewhere, and raises what is new since the last
/// answer: guest orders from the QR menu, KOTs raised on phones, tickets that turned ready and
/// stock running low. Events come on the poll thread. Every error is swallowed; the next poll
/// tries again.
/// </summary>
public sealed class Pulser : IAsyncDisposable
{
    /// <summary>Often while the live line is down; slowly while it is up, since pushes then come as Poke.</summary>
    private static readonly TimeSpan Fast = TimeSpan.FromSeconds(10), Slow = TimeSpan.FromSeconds(60);

    private readonly RestroApi api;
    private readonly object gate = new();
    private readonly SemaphoreSlim wake = new(0, 1);
    private readonly HashSet<string> mine = [];
    private CancellationTokenSource? stop;
    private Task? loop;
    private volatile bool lineUp;

    // What the last answer held, and the server's clock from it.
    private string? since;
    private bool first = true;
    private HashSet<string> guests = [], kots = [], ready = [], low = [];

    public event Action<IReadOnlyList<PulseOrder>>? Guests;
    public event Action<IReadOnlyList<PulseKot>>? NewKots;
    public event Action<IReadOnlyList<PulseKot>>? Ready;
    public event Action<IReadOnlyList<PulseLow>>? Low;

    public Pulser(RestroApi api) => this.api = api;

    public bool LineUp { set => lineUp = value; }

    /// <summary>Starts polling; a second call while it runs does nothing.</summary>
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

    /// <summary>Polls at once; a burst of pokes makes one poll.</summary>
    public void Poke()
    {
        try { if (wake.CurrentCount == 0) wake.Release(); } catch (SemaphoreFullException) { }
    }

    /// <summary>KOTs this till made and printed itself, so the pulse does not raise them again.</summary>
    public void Mine(IEnumerable<Kot> made)
    {
        lock (gate) foreach (var k in made) mine.Add(k.Id);
    }

    /// <summary>A stop, not an end: the same pulser starts again after the next sign-in, from nothing.</summary>
    public async ValueTask DisposeAsync()
    {
        Task? l;
        lock (gate) { stop?.Cancel(); l = loop; loop = null; }
        if (l != null) try { await l; } catch { }
        lock (gate) { mine.Clear(); since = null; first = true; guests = []; kots = []; ready = []; low = []; }
    }

    private async Task Run(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { Take(await api.GetPulse(since, ct)); } catch { }
            try { await wake.WaitAsync(lineUp ? Slow : Fast, ct); } catch { return; }
        }
    }

    /// <summary>
    /// The first answer after a start only sets where things stand for tickets, so nothing made
    /// before is printed again; guests waiting and stock already low are told at once.
    /// </summary>
    private void Take(Pulse p)
    {
        List<PulseOrder> g; List<PulseKot> k, r; List<PulseLow> l;
        lock (gate)
        {
            since = string.IsNullOrEmpty(p.Now) ? since : p.Now;
            g = [.. p.Orders.Where(o => !guests.Contains(o.Id))];
            k = [.. p.Kots.Where(x => !kots.Contains(x.Id) && !mine.Remove(x.Id))];
            r = [.. p.Ready.Where(x => !ready.Contains(x.Id))];
            l = [.. p.Low.Where(x => !low.Contains(x.Id))];
            guests = [.. p.Orders.Select(o => o.Id)];
            kots = [.. p.Kots.Select(x => x.Id)];
            ready = [.. p.Ready.Select(x => x.Id)];
            low = [.. p.Low.Select(x => x.Id)];
            if (first) { k = []; r = []; first = false; }
        }
        if (g.Count > 0) Guests?.Invoke(g);
        if (k.Count > 0) NewKots?.Invoke(k);
        if (r.Count > 0) Ready?.Invoke(r);
        if (l.Count > 0) Low?.Invoke(l);
    }
}
