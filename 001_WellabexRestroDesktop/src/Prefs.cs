using System.Text.Json.Serialization;
using Wellabex.Restro.Core;

namespace Wellabex.Restro.Desktop;

/// <summary>This till's own settings, kept in prefs.json on this PC, not on the server. Every toggle
/// saves at once.</summary>
internal sealed class Prefs
{
    /// <summary>While true (the demo), Save writes nothing.</summary>
    public static bool Frozen { get; set; }

    /// <summary>The defaults when there is no file, or a bad one.</summary>
    public static Prefs Load() => JsonFile.Load<Prefs>("prefs.json");

    public void Save() { if (!Frozen) JsonFile.Save("prefs.json", this); }

    // ---- printers: Settings edits both in place
    public PrinterLink Bill { get; set; } = new();
    public PrinterLink Kot { get; set; } = new();
    /// <summary>The kitchen has a printer of its own; without one, KOTs print on the bill printer.</summary>
    public bool KotOwn { get; set; }
    [JsonIgnore] public PrinterLink KotPrinter => KotOwn ? Kot : Bill;
    [JsonIgnore] public bool BillReady => Bill.Ready;
    [JsonIgnore] public bool KotReady => KotPrinter.Ready;

    // ---- what prints by itself
    public bool AutoBill { get; set; } = true;
    public bool AutoKot { get; set; } = true;
    public bool KotsFromPhones { get; set; }
    public bool Drawer { get; set; }
    public int Copies { get; set; } = 1;

    // ---- the bill: a Receipt.Designs key, and what it shows
    public string Design { get; set; } = "classic";
    public string Footer { get; set; } = "";
    public bool Logo { get; set; } = true;
    public string Tagline { get; set; } = "";
    public bool ShowAddress { get; set; } = true;
    public bool ShowPhone { get; set; } = true;
    public bool ShowFssai { get; set; } = true;
    public bool ShowCustomer { get; set; } = true;
    public bool ShowNotes { get; set; } = true;
    public bool ShowChange { get; set; } = true;
    public bool ShowBy { get; set; }
    [JsonIgnore] public Receipt.Look Look => new(Tagline, ShowAddress, ShowPhone, ShowFssai, ShowCustomer, ShowNotes, ShowChange, ShowBy);
    /// <summary>"small", "normal" or "large": the bill's type, as <see cref="Scale"/>.</summary>
    public string TextSize { get; set; } = "normal";
    [JsonIgnore] public double Scale => TextSize switch { "small" => 0.9, "large" => 1.15, _ => 1 };

    // ---- this screen
    public bool Sounds { get; set; } = true;
    /// <summary>Dishes a row on the billing screen, 2 to 8; 0 lets the screen choose.</summary>
    public int DishColumns { get; set; }
    /// <summary>A Walls preset id, "own" or "plain".</summary>
    public string Wall { get; set; } = "evening-cafe";
    public bool BigTiles { get; set; }
}
