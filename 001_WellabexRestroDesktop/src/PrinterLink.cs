using System.Text.Json.Serialization;
using Wellabex.Restro.Core;

namespace Wellabex.Restro.Desktop;

/// <summary>One printer: where it is, and how it is sent a slip. Edited in place by Settings.</summary>
internal sealed class PrinterLink
{
    /// <summary>"usb": raw bytes to the Windows queue <see cref="Name"/>; "lan": raw bytes to
    /// <see cref="Host"/>:<see cref="Port"/>; "driver": drawn through the queue's own Windows driver.</summary>
    public string Kind { get; set; } = "usb";
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 9100;
    /// <summary>58 or 80 mm.</summary>
    public int Paper { get; set; } = 80;
    /// <summary>Dots across; 0 follows the paper.</summary>
    public int Dots { get; set; }
    /// <summary>"picture" or "text".</summary>
    public string Mode { get; set; } = "picture";
    /// <summary>"gsv0" or "escstar", how a picture is sent.</summary>
    public string Image { get; set; } = "gsv0";
    /// <summary>Letters a line in text mode, 24 to 64; 0 works it out from the width.</summary>
    public int Cols { get; set; }

    [JsonIgnore] public bool Driver => Kind == "driver";
    [JsonIgnore] public int Width => EscPos.DotsOf(Paper, Dots);
    [JsonIgnore] public int Letters => Cols is >= 24 and <= 64 ? Cols : PrinterText.ColsOf(Width);
    /// <summary>Set up enough to be sent something.</summary>
    [JsonIgnore] public bool Ready => Kind == "lan" ? Host != "" : Name != "";
    [JsonIgnore] public string Label => Kind == "lan" ? $"{Host}:{Port}" : Name;
}
