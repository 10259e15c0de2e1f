using Wellabex.Restro.Core;

namespace Wellabex.Restro.Desktop;

internal sealed partial class Hub
{
    /// <summary>
    /// Sends the bills made without the internet, oldest first. A bill the server refuses is marked
    /// with its reason and the rest go on; with the line still down, a server error, a wait (429) or a
    /// dead session, the rest wait for the next try.
    /// Called on the UI thread (the timer, the line coming back, the offline chip), so the sending
    /// flag is only touched there. Never throws: the timer drops the task.
    /// </summary>
    public async Task SendOffline()
    {
        if (sending || !SignedIn) return;
        sending = true;
        try
        {
            while (Offline.NextToSend() is { } b)
            {
                try
                {
                    var a = await Api.SendOfflineBill(b);
                    Offline.Sent(b.ClientRef, a);
                    // The server holds the numbering: a number it changed is always said.
                    if (a.Renumbered is { } r) Notice?.Invoke($"Bill {r.Was}, made without the internet, is now {r.Now}.");
                    Tell("order");
                }
                catch (ApiException e) when (e.Offline || e.Passing || e.Code == 401) { break; }
                catch (ApiException e) { Offline.Refused(b.ClientRef, e.Message); }
            }
        }
        catch (Exception e) { Log.Write("offline bills not sent", e); }
        finally { sending = false; Counted(); }
    }
}
