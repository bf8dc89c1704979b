/*
 * Writes typed pages out as new PDFs in a folder named after the sanitized invoice prefix, under
 * the expanded base folder. Pages are grouped by TypeId, and both untyped pages and groups whose
 * type is unknown are skipped. Within a group pages keep their load order, and groups are
 * processed in the type's SortOrder. A type with MergePages off yields one file per page;
 * otherwise its pages are merged and split into several files by estimated size. Existing files
 * are never overwritten, because GetUniquePath picks a free numbered name.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using TipificadorPDF.Core.Models;
using TipificadorPDF.Core.Utilities;

namespace TipificadorPDF.Core.Services;

public sealed class PdfExportService
{
    public sealed record ExportResult(string OutputFolder, IReadOnlyList<string> CreatedFiles);

    public ExportResult Export(
        IReadOnlyList<PageItem> pages,
        IReadOnlyList<DocumentType> documentTypes,
        string outputBaseFolder,
        string invoicePrefix,
        int splitMaxSizeMb,
        IProgress<(int Current, int Total, string Message)>? progress = null)
    {
        // ToDictionary throws if two document types share an Id.
        var typeById = documentTypes.ToDictionary(t => t.Id, t => t);
        var outputFolder = Path.Combine(PathExpander.Expand(outputBaseFolder), FileNameSanitizer.SanitizeFolderName(invoicePrefix));
        Directory.CreateDirectory(outputFolder);

        var groups = pages
            .Where(p => !string.IsNullOrEmpty(p.TypeId))
            .GroupBy(p => p.TypeId!)
            .Select(g => new
            {
                Type = typeById.GetValueOrDefault(g.Key),
                Pages = g.OrderBy(p => p.LoadOrder).ToList()
            })
            .Where(x => x.Type is not null)
            .OrderBy(x => x.Type!.SortOrder)
            .ToList();

        var created = new List<string>();
        var totalGroups = groups.Count;
        var done = 0;

        foreach (var group in groups)
        {
            done++;
            var type = group.Type!;
            var baseName = FileNameSanitizer.Sanitize(type.Name);
            // Progress is reported once per group, not once per file.
            progress?.Report((done, totalGroups, $"Generando {baseName}.pdf"));

            // For example, three FMO pages produce FMO_1.pdf, FMO_2.pdf and FMO_3.pdf, while a
            // single page gives FMO.pdf.
            if (!type.MergePages)
            {
                var individualIndex = 1;
                foreach (var page in group.Pages)
                {
                    var fileName = group.Pages.Count == 1
                        ? $"{baseName}.pdf"
                        : $"{baseName}_{individualIndex++}.pdf";
                    var targetPath = GetUniquePath(outputFolder, fileName);
                    WriteSinglePagePdf(page, targetPath);
                    created.Add(targetPath);
                }

                continue;
            }

            var chunks = BuildChunks(group.Pages, splitMaxSizeMb);
            var chunkIndex = 1;
            foreach (var chunk in chunks)
            {
                var fileName = chunks.Count == 1
                    ? $"{baseName}.pdf"
                    : $"{baseName}_{chunkIndex++}.pdf";
                var targetPath = GetUniquePath(outputFolder, fileName);
                WriteMergedPdf(chunk, targetPath);
                created.Add(targetPath);
            }
        }

        return new ExportResult(outputFolder, created);
    }

    private static List<List<PageItem>> BuildChunks(IReadOnlyList<PageItem> pages, int splitMaxSizeMb)
    {
        // A non-positive limit puts every page into a single chunk.
        if (splitMaxSizeMb <= 0)
        {
            return [pages.ToList()];
        }

        var maxBytes = splitMaxSizeMb * 1024L * 1024L;
        var chunks = new List<List<PageItem>>();
        var current = new List<PageItem>();
        var currentSize = 0L;
        var pageSizes = new Dictionary<string, long>();

        foreach (var page in pages)
        {
            if (!pageSizes.TryGetValue(page.SourcePath, out var pageSize))
            {
                using var source = PdfReader.Open(page.SourcePath, PdfDocumentOpenMode.Import);
                // Page size is estimated as the source file's length divided by its page count and
                // cached per path; for example, each page of a 10 MB, 20-page file counts as
                // 524288 bytes.
                pageSizes[page.SourcePath] = pageSize = new FileInfo(page.SourcePath).Length / source.PageCount;
            }

            // With a 100 MB limit and 40 MB pages, the third page would raise the total to 120 MB,
            // so the chunk closes at two pages. The Count check lets a page larger than the limit
            // form its own chunk instead of leaving an empty one.
            if (current.Count > 0 && currentSize + pageSize > maxBytes)
            {
                chunks.Add(current);
                current = new List<PageItem>();
                currentSize = 0;
            }

            current.Add(page);
            currentSize += pageSize;
        }

        if (current.Count > 0)
        {
            chunks.Add(current);
        }

        return chunks;
    }

    private static void WriteMergedPdf(IReadOnlyList<PageItem> pages, string targetPath)
    {
        using var output = new PdfDocument();
        foreach (var page in pages)
        {
            AppendPage(output, page);
        }

        output.Save(targetPath);
    }

    private static void WriteSinglePagePdf(PageItem page, string targetPath)
    {
        using var output = new PdfDocument();
        AppendPage(output, page);
        output.Save(targetPath);
    }

    private static void AppendPage(PdfDocument output, PageItem page)
    {
        // The source file is reopened for every appended page.
        using var source = PdfReader.Open(page.SourcePath, PdfDocumentOpenMode.Import);
        // Page numbers outside the source's range are skipped without error, so the output can
        // hold fewer pages than were requested.
        if (page.PageNumber < 1 || page.PageNumber > source.PageCount)
        {
            return;
        }

        var importedPage = output.AddPage(source.Pages[page.PageNumber - 1]);
        if (page.Rotation != 0)
        {
            // Adds the user rotation to the page's existing one and wraps the sum into 0–359; for
            // example, 270 plus 180 gives 90, and 0 plus -90 gives 270.
            importedPage.Rotate = ((importedPage.Rotate + page.Rotation) % 360 + 360) % 360;
        }
    }

    private static string GetUniquePath(string folder, string fileName)
    {
        var fullPath = Path.Combine(folder, fileName);
        if (!File.Exists(fullPath))
        {
            return fullPath;
        }

        var name = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        var index = 2;
        // If FEV.pdf exists, the method tries FEV_2.pdf, then FEV_3.pdf, and so on until it finds
        // a name not on disk.
        while (File.Exists(fullPath))
        {
            fullPath = Path.Combine(folder, $"{name}_{index}{extension}");
            index++;
        }

        return fullPath;
    }
}
