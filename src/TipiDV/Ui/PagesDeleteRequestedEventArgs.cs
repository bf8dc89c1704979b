/*
 * Carries the ids of the pages the user asked to delete.
 */
namespace TipificadorPDF.Ui;

internal sealed class PagesDeleteRequestedEventArgs : EventArgs
{
    public required IReadOnlyList<Guid> PageIds { get; init; }
}
