/*
 * Tests the core services without a UI: loading PDFs into page items, rendering thumbnails and
 * previews, exporting typed pages into per-type PDFs, and the helpers for paths, file names,
 * settings and version checks. TestFiles.Pdf writes one page for each given width. PageWidths
 * reads those widths back, so each output page can be matched to its source page. Each test
 * instance writes into its own folder, _folder.
 */
using PdfSharp.Pdf.IO;
using TipificadorPDF.Core.Configuration;
using TipificadorPDF.Core.Licensing;
using TipificadorPDF.Core.Models;
using TipificadorPDF.Core.Services;
using TipificadorPDF.Core.Utilities;
using Xunit;

namespace TipiDV.Tests;

public class CoreTests
{
    private readonly string _folder = TestFiles.NewFolder();

    /// <summary>
    /// With no type the page has a null TypeId, and the export leaves it out.
    /// </summary>
    private static PageItem Page(string path, int number, int loadOrder, DocumentType? type, int rotation = 0) => new()
    {
        SourcePath = path,
        PageNumber = number,
        LoadOrder = loadOrder,
        TypeId = type?.Id,
        Rotation = rotation
    };

    /// <summary>
    /// Opens the file for import and rounds each page width in points, the values TestFiles.Pdf was
    /// given.
    /// </summary>
    private static int[] PageWidths(string path)
    {
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return document.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(p => (int)Math.Round(p.Width.Point)).ToArray();
    }

    [Fact]
    public void LoadFiles_GivesOnePageItemPerPage_InLoadOrder_AndSkipsMissingFiles()
    {
        var first = TestFiles.Pdf(_folder, "a.pdf", [300, 310, 320]);
        var second = TestFiles.Pdf(_folder, "b.pdf", [400, 410]);

        // The starting order 5 numbers pages across files: a.pdf takes 5 to 7, the missing path
        // adds nothing and is not an error, and b.pdf continues at 8 and 9.
        var pages = new PdfLoadService().LoadFiles([first, Path.Combine(_folder, "missing.pdf"), second], 5);

        Assert.Equal([(first, 1, 5), (first, 2, 6), (first, 3, 7), (second, 1, 8), (second, 2, 9)],
            pages.Select(p => (p.SourcePath, p.PageNumber, p.LoadOrder)));
        Assert.All(pages, p => Assert.False(p.IsTyped));
    }

    [Fact]
    public async Task RenderPages_GivesThumbnailAndPreviewPngs_KeepingThePageShape()
    {
        var pdf = TestFiles.Pdf(_folder, "a.pdf", [595, 300]);
        var pages = new PdfLoadService().LoadFiles([pdf]);
        var reports = new List<(int, int, string)>();

        // SyncProgress adds each report at once. Progress<T> posts its reports to a
        // synchronization context or the thread pool, so they could arrive after the await.
        await new PdfRenderService().RenderPagesAsync(pages, new SyncProgress(reports));

        using var thumbnail = new Bitmap(new MemoryStream(pages[0].ThumbnailPng!));
        using var preview = new Bitmap(new MemoryStream(pages[0].PreviewPng!));
        using var narrow = new Bitmap(new MemoryStream(pages[1].PreviewPng!));
        // Thumbnails come out 140 pixels wide and previews 900. Heights follow the page's
        // proportions, so the 300-point page's preview is about twice as tall as the 595-point
        // page's.
        Assert.Equal(140, thumbnail.Width);
        Assert.Equal(900, preview.Width);
        Assert.InRange(preview.Height, 1265, 1285);
        Assert.InRange(narrow.Height, 2515, 2535);
        Assert.Equal([1, 2], reports.Select(r => r.Item1));
    }

    private sealed class SyncProgress(List<(int, int, string)> reports) : IProgress<(int Current, int Total, string Message)>
    {
        public void Report((int Current, int Total, string Message) value) => reports.Add(value);
    }

    [Fact]
    public void Export_WritesOneMergedPdfPerType_InSortOrder_IntoThePrefixFolder()
    {
        var source = TestFiles.Pdf(_folder, "src.pdf", [300, 310, 320, 330, 340]);
        var types = DefaultDocumentTypes.Create();
        // Only fev and hev are passed to Export. The assertion below checks that the third default
        // type produces no file.
        var (fev, hev, inactive) = (types[0], types[1], types[2]);
        var pages = new[]
        {
            Page(source, 1, 4, hev), Page(source, 2, 1, fev), Page(source, 3, 3, fev), Page(source, 4, 2, null),
            Page(source, 5, 0, hev)
        };

        // The types are passed HEV first, yet the files come out FEV then HEV, following the
        // types' own order. Inside a type, pages go by LoadOrder. FEV gets page 2 (order 1) and
        // page 3 (order 3), widths 310 and 320. HEV gets page 5 (order 0) before page 1 (order 4),
        // widths 340 and 300. The untyped page 4 is dropped, and the "/" in the prefix becomes "_"
        // in the folder name.
        var result = new PdfExportService().Export(pages, [hev, fev], _folder, "FE 1234/5", 0);

        Assert.Equal(Path.Combine(_folder, "FE 1234_5"), result.OutputFolder);
        Assert.Equal(["FEV.pdf", "HEV.pdf"], result.CreatedFiles.Select(Path.GetFileName));
        Assert.Equal([310, 320], PageWidths(result.CreatedFiles[0]));
        Assert.Equal([340, 300], PageWidths(result.CreatedFiles[1]));
        Assert.DoesNotContain(result.CreatedFiles, f => f.Contains(inactive.Name));
    }

    [Fact]
    public void Export_WithMergeOff_WritesOnePdfPerPage_AndAnotherExportDoesNotOverwrite()
    {
        var source = TestFiles.Pdf(_folder, "src.pdf", [300, 310]);
        var type = new DocumentType { Name = "EPI", MergePages = false };
        var single = new DocumentType { Name = "PDX", MergePages = false, SortOrder = 1 };
        PageItem[] pages = [Page(source, 1, 0, type), Page(source, 2, 1, type), Page(source, 2, 2, single)];

        // Both exports use the same folder and prefix, and the second adds "_2" to each name
        // instead of overwriting. With MergePages off, each page of a type gets a numbered file,
        // while PDX, with its single page, keeps the plain name.
        var first = new PdfExportService().Export(pages, [type, single], _folder, "F1", 0);
        var second = new PdfExportService().Export(pages, [type, single], _folder, "F1", 0);

        Assert.Equal(["EPI_1.pdf", "EPI_2.pdf", "PDX.pdf"], first.CreatedFiles.Select(Path.GetFileName));
        Assert.Equal(["EPI_1_2.pdf", "EPI_2_2.pdf", "PDX_2.pdf"], second.CreatedFiles.Select(Path.GetFileName));
        Assert.Equal([300], PageWidths(first.CreatedFiles[0]));
        Assert.Equal([310], PageWidths(first.CreatedFiles[1]));
    }

    [Fact]
    public void Export_SplitsByMaximumMegabytes_CountingEachPageAsItsShareOfTheFile_AndZeroMeansOneFile()
    {
        var big = TestFiles.Pdf(_folder, "big.pdf", [300, 310], padding: 700_000);
        var other = TestFiles.Pdf(_folder, "other.pdf", [320], padding: 700_000);
        var type = new DocumentType { Name = "FEV" };
        PageItem[] pages = [Page(big, 1, 0, type), Page(big, 2, 1, type), Page(other, 1, 2, type)];

        // Each source carries about 700 KB of padding, and a page counts as its share of its file.
        // That makes each big.pdf page about 350 KB and the other.pdf page about 700 KB. Under a 1
        // MB limit the two big.pdf pages (about 700 KB) fit, adding the third would pass the
        // limit, so it starts FEV_2. A limit of 0 gives one file.
        var split = new PdfExportService().Export(pages, [type], _folder, "split", 1);
        var whole = new PdfExportService().Export(pages, [type], _folder, "whole", 0);

        Assert.Equal(["FEV_1.pdf", "FEV_2.pdf"], split.CreatedFiles.Select(Path.GetFileName));
        Assert.Equal([300, 310], PageWidths(split.CreatedFiles[0]));
        Assert.Equal(["FEV.pdf"], whole.CreatedFiles.Select(Path.GetFileName));
        Assert.Equal([300, 310, 320], PageWidths(whole.CreatedFiles[0]));
    }

    [Fact]
    public void Export_CarriesThePageRotationIntoTheOutput()
    {
        var source = TestFiles.Pdf(_folder, "src.pdf", [300, 310, 320]);
        var type = new DocumentType { Name = "FEV" };
        PageItem[] pages = [Page(source, 1, 0, type, 90), Page(source, 2, 1, type, -90), Page(source, 3, 2, type)];

        // A rotation of -90 is written as 270, the same turn as a positive angle; an unrotated
        // page stays at 0.
        var result = new PdfExportService().Export(pages, [type], _folder, "rot", 0);

        using var document = PdfReader.Open(result.CreatedFiles[0], PdfDocumentOpenMode.Import);
        Assert.Equal([90, 270, 0], document.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(p => p.Rotate));
    }

    [Fact]
    public void PathsAndNames_ExpandTheProfileInAnyCase_AndReplaceInvalidCharacters()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The %userprofile% token is matched regardless of case, and a blank path falls back to
        // the Documents folder.
        Assert.Equal(home + "/SALIDA", PathExpander.Expand("%userprofile%/SALIDA"));
        Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), PathExpander.Expand(" "));
        // Surrounding spaces and the trailing dot go, and the invalid "/" becomes "_". A name with
        // nothing left becomes DOCUMENTO.
        Assert.Equal("a_b", FileNameSanitizer.Sanitize(" a/b. "));
        Assert.Equal("DOCUMENTO", FileNameSanitizer.Sanitize("  "));
    }

    [Fact]
    public void SettingsValidator_RefusesEmptyAndLongNames()
    {
        // The name is trimmed before it is measured: 80 characters wrapped in spaces pass and 81
        // fail. A blank name fails as empty, and on success the message is the empty string.
        Assert.False(SettingsValidator.TryValidateDocumentTypeName("  ", out var empty));
        Assert.Equal("El nombre no puede estar vacío.", empty);
        Assert.False(SettingsValidator.TryValidateDocumentTypeName(new string('A', 81), out var tooLong));
        Assert.Equal("El nombre no puede superar 80 caracteres.", tooLong);
        Assert.True(SettingsValidator.TryValidateDocumentTypeName($"  {new string('A', 80)}  ", out var none));
        Assert.Equal(string.Empty, none);
    }

    /// <summary>
    /// A leading "v" and a trailing suffix such as "(beta)" are ignored when comparing. An equal,
    /// older, unparsable or null remote version counts as not newer.
    /// </summary>
    [Theory]
    [InlineData("v1.2.0", "1.1.9", true)]
    [InlineData("1.2.0 (beta)", "1.1.0", true)]
    [InlineData("1.0.0", "1.0.0", false)]
    [InlineData("0.9", "1.0.0", false)]
    [InlineData("nueva", "1.0.0", false)]
    [InlineData(null, "1.0.0", false)]
    public void IsRemoteNewer_ComparesNormalizedVersions(string? remote, string current, bool newer) =>
        Assert.Equal(newer, AppReleaseClient.IsRemoteNewer(remote, current));
}
