/*
 * Holds who manages an account and their contact details, and derives display text from them: a
 * name with fallbacks, the phone to show, a label chosen from By, and a WhatsApp link.
 */
using System.Text.Json.Serialization;

namespace Wellabex.Restro.Core;

public sealed class Managed
{
    public string By { get; set; } = "partner";
    public string Name { get; set; } = "";
    public string Business { get; set; } = "";
    public string Phone { get; set; } = "";
    public string PhoneText { get; set; } = "";

    [JsonIgnore] public string Who =>
        string.IsNullOrWhiteSpace(Business) ? (string.IsNullOrWhiteSpace(Name) ? "your Wellabex partner" : Name) : Business;
    [JsonIgnore] public string Shown => !string.IsNullOrWhiteSpace(PhoneText) ? PhoneText : Phone;
    [JsonIgnore] public string Label => By == "partner" ? "Authorized partner" : "Wellabex support";
    [JsonIgnore] public string WhatsApp
    {
        get
        {
            var d = new string(Phone.Where(char.IsDigit).ToArray());
            // Only the last 10 digits are kept after the 91 prefix. For example, Phone
            // "0-12345-67890" yields 11 digits, and the link ends in 911234567890.
            return "https://wa.me/91" + (d.Length > 10 ? d[^10..] : d);
        }
    }

    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
}
