/*
 * One page of a loaded source PDF, identified by path and 1-based page number; TypeId, the
 * rendered PNGs and an extra Rotation in degrees are set later.
 */
namespace TipificadorPDF.Core.Models;

public sealed class PageItem
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string SourcePath { get; init; }
    public required int PageNumber { get; init; }
    public required int LoadOrder { get; init; }
    public string? TypeId { get; set; }
    public byte[]? ThumbnailPng { get; set; }
    public byte[]? PreviewPng { get; set; }
    public int Rotation { get; set; }
    public bool IsTyped => !string.IsNullOrEmpty(TypeId);
}
