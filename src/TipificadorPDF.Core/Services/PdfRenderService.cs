/*
 * Renders each page's thumbnail (140 px wide) and preview (900 px wide) as PNG bytes on the
 * PageItem, one page after another and off the calling thread. Cancellation is checked before each
 * page and also passed to Task.Run; pages already rendered keep their images.
 */
using System.Runtime.Versioning;
using PDFtoImage;
using SkiaSharp;
using TipificadorPDF.Core.Models;

namespace TipificadorPDF.Core.Services;

[SupportedOSPlatform("windows")]
public sealed class PdfRenderService
{
    public async Task RenderPagesAsync(
        IReadOnlyList<PageItem> pages,
        IProgress<(int Current, int Total, string Message)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var total = pages.Count;
        var index = 0;

        while (index < total)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var page = pages[index];
            // Progress is reported before rendering, so Current is the page now being rendered.
            progress?.Report((
                index + 1,
                total,
                "Extrayendo imágenes de los pdf (Puede demorar dependiendo de la cantidad de imágenes en los pdf cargados)"));

            page.ThumbnailPng = await Task.Run(() => RenderPage(page.SourcePath, page.PageNumber, 140), cancellationToken);
            page.PreviewPng = await Task.Run(() => RenderPage(page.SourcePath, page.PageNumber, 900), cancellationToken);

            index++;
        }
    }

    private static byte[] RenderPage(string sourcePath, int pageNumber, int width)
    {
        // The whole file is read again for every render, which means twice per page.
        var bytes = File.ReadAllBytes(sourcePath);
        var options = new RenderOptions(
            Dpi: 120,
            Width: width,
            WithAnnotations: true,
            WithAspectRatio: true);

        // PageItem page numbers are 1-based, while the renderer's index is 0-based.
        using var bitmap = Conversion.ToImage(bytes, Index.FromStart(pageNumber - 1), options: options);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 90);
        return data.ToArray();
    }
}
