using System;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Wellabex.Restro.Desktop;

/// <summary>Windows notification centre toasts: a title and a line of text. A toast that
/// cannot be shown is logged, never thrown.</summary>
internal static class Notices
{
    public static void Show(string title, string body)
    {
        try
        {
            // The first text becomes the toast's title line.
            new ToastContentBuilder()
                .AddText(title)
                .AddText(body)
                .Show();
        }
        catch (Exception ex) { Log.Write("notice not shown", ex); }   // no notification centre / no AUMID
    }
}
