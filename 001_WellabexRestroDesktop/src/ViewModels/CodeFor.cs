/*
 * Immutable id, label and URL triple whose string form is just its label.
 */
namespace Wellabex.Restro.Desktop.ViewModels;

internal sealed record CodeFor(string Id, string Label, string Url)
{
    public override string ToString() => Label;
}
