/*
 * Turns file paths into one PageItem per page, numbering pages from 1 and giving them consecutive
 * LoadOrder values starting at startLoadOrder, so a later load can continue an earlier sequence.
 * Paths that don't exist are skipped without using up an order number.
 */
using TipificadorPDF.Core.Models;
using UglyToad.PdfPig;

namespace TipificadorPDF.Core.Services;

public sealed class PdfLoadService
{
    public IReadOnlyList<PageItem> LoadFiles(IEnumerable<string> filePaths, int startLoadOrder = 0)
    {
        var pages = new List<PageItem>();
        var loadOrder = startLoadOrder;

        foreach (var filePath in filePaths)
        {
            if (!File.Exists(filePath))
            {
                continue;
            }

            using var document = UglyToad.PdfPig.PdfDocument.Open(filePath);
            for (var pageNumber = 1; pageNumber <= document.NumberOfPages; pageNumber++)
            {
                pages.Add(new PageItem
                {
                    SourcePath = filePath,
                    PageNumber = pageNumber,
                    LoadOrder = loadOrder++
                });
            }
        }

        return pages;
    }
}
