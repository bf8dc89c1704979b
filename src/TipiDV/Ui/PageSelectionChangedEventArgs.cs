/*
 * Carries the selected page ids and the one page holding focus.
 */
namespace TipificadorPDF.Ui;

internal sealed class PageSelectionChangedEventArgs : EventArgs
{
    public required IReadOnlyList<Guid> SelectedIds { get; init; }
    public required Guid FocusId { get; init; }
}
