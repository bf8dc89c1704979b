/*
 * Carries the screen point, affected page ids and focused page for a thumbnail context menu.
 */
namespace TipificadorPDF.Ui;

internal sealed class ThumbnailContextMenuEventArgs : EventArgs
{
    public required Point ScreenLocation { get; init; }
    public required IReadOnlyList<Guid> PageIds { get; init; }
    public required Guid FocusPageId { get; init; }
}
