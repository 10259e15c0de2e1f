/*
 * Send opens the named Windows queue, starts one RAW document with one page, writes every byte,
 * then ends the page and document and closes the handle. The nested finally blocks close each
 * stage that was opened, even when a later step throws. Any failure reaches the caller as a
 * PrintError carrying the Windows error text. Installed separately lists the queue names that Send
 * can be given.
 */
using System.ComponentModel;
using System.Printing;
using System.Runtime.InteropServices;

namespace Wellabex.Restro.Desktop;

/// <summary>Raw bytes to a Windows print queue, past its driver: the ESC/POS job goes to the printer as it is.</summary>
internal static class Spooler
{
    /// <summary>
    /// DataType "RAW" makes the spooler pass the bytes on without the driver drawing them. A null
    /// OutputFile sends the job to the printer rather than to a file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo { public string DocName = ""; public string? OutputFile; public string DataType = "RAW"; }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);
    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr handle, int level, [In] DocInfo info);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, out int written);

    /// <summary>Throws <see cref="PrintError"/>, worded for the till, on any failure.</summary>
    public static void Send(string printer, byte[] bytes, string docTitle)
    {
        if (!OpenPrinter(printer, out var handle, IntPtr.Zero))
            throw new PrintError($"Printer \"{printer}\" was not found. Check it is on and set up in Windows.");
        try
        {
            // Level 1 means the info is read as DOC_INFO_1. The call returns a job id, and 0 on
            // failure.
            if (StartDocPrinter(handle, 1, new DocInfo { DocName = docTitle }) == 0) throw Refused(printer);
            try
            {
                if (!StartPagePrinter(handle)) throw Refused(printer);
                // A short write also counts as a failure, so a slip that is only partly sent is
                // reported rather than cut off unseen.
                if (!WritePrinter(handle, bytes, bytes.Length, out int written) || written != bytes.Length)
                {
                    var error = Refused(printer);   // read before EndPagePrinter sets a new last error
                    EndPagePrinter(handle);
                    throw error;
                }
                EndPagePrinter(handle);
            }
            finally { EndDocPrinter(handle); }
        }
        finally { ClosePrinter(handle); }
    }

    /// <summary>
    /// Call this straight after the failing call. It reads the last error set by a SetLastError
    /// import, and any later call can replace that error.
    /// </summary>
    private static PrintError Refused(string printer) =>
        new($"\"{printer}\" did not take the job: {new Win32Exception(Marshal.GetLastWin32Error()).Message}");

    /// <summary>This PC's queues, its own and those shared from another PC, by full name. Never throws.</summary>
    public static IEnumerable<string> Installed()
    {
        try
        {
            using var server = new LocalPrintServer();
            var names = new List<string>();
            // Covers this PC's own queues and the ones it is connected to on another PC. Each
            // queue is disposed once its full name is read.
            foreach (var q in server.GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections]))
                using (q) names.Add(q.FullName);
            return names;
        }
        catch (Exception e) { Log.Write("printers not listed", e); return []; }
    }
}
