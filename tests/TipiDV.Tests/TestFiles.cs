/*
 * Builds throwaway inputs for tests in a fresh folder under the build output. These are PDFs with
 * set page widths and optional incompressible padding, and solid-colour PNGs. It also finds the
 * repository root by walking up to TipiDV.sln. LicenseServer uses that root to start the Python
 * script in stubs/license-server on a free loopback port, and exposes its API base until it is
 * disposed.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace TipiDV.Tests;

/// <summary>Files the tests make for themselves, each test in its own folder.</summary>
internal static class TestFiles
{
    public static string RepositoryRoot { get; } = FindRepositoryRoot();

    public static string NewFolder()
    {
        // A GUID in "N" form gives each call its own folder under "work", so tests never see one
        // another's files.
        var folder = Path.Combine(AppContext.BaseDirectory, "work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>A PDF with one page a width (points, A4 height); padding adds an unused stream of that many bytes.</summary>
    public static string Pdf(string folder, string name, int[] pageWidths, int padding = 0)
    {
        var path = Path.Combine(folder, name);
        using var document = new PdfDocument();
        foreach (var width in pageWidths)
        {
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(width);
            page.Height = XUnit.FromPoint(842);
            using var graphics = XGraphics.FromPdfPage(page);
            // The rectangle is inset 20 points on each side; for a width of 200 it is 160 points
            // wide.
            graphics.DrawRectangle(XBrushes.SteelBlue, 20, 20, width - 40, 200);
        }

        if (padding > 0)
        {
            var bytes = new byte[padding];
            // A fixed seed yields the same filler bytes on every run, so file sizes stay the same
            // between runs.
            new Random(1).NextBytes(bytes);
            var filler = new PdfDictionary(document);
            filler.CreateStream(bytes);
            document.Internals.AddObject(filler);
            // The filler is linked from the first page, so at least one page width is required.
            document.Pages[0].Elements["/Filler"] = filler.Reference;
        }

        document.Save(path);
        return path;
    }

    public static string Png(string path, int width, int height, Color color)
    {
        using var bitmap = new Bitmap(width, height);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(color);
        }

        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }

    private static string FindRepositoryRoot()
    {
        var folder = AppContext.BaseDirectory;
        // The search goes from the output folder to its parent until a folder holding TipiDV.sln
        // is found.
        while (!File.Exists(Path.Combine(folder, "TipiDV.sln")))
        {
            folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar))!;
        }

        return folder;
    }
}

/// <summary>The licence-server stand-in (stubs/license-server) on a free loopback port, with an optional release.</summary>
internal sealed class LicenseServer : IDisposable
{
    private readonly Process _process;

    public LicenseServer(string? releaseJson = null)
    {
        // Binding to port 0 lets the system pick a free port. The listener is stopped so the
        // server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var arguments = $"\"{Path.Combine(TestFiles.RepositoryRoot, "stubs", "license-server", "server.py")}\" --port {port}";
        if (releaseJson is not null)
        {
            var releaseFile = Path.Combine(TestFiles.NewFolder(), "release.json");
            File.WriteAllText(releaseFile, releaseJson);
            // The release JSON is written to its own new folder and passed by path.
            arguments += $" --release \"{releaseFile}\"";
        }

        _process = Process.Start(new ProcessStartInfo("python3", arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        // Reading the first output line blocks until the script prints, so requests made after the
        // constructor find it listening.
        _process.StandardOutput.ReadLine();
        ApiBase = $"http://127.0.0.1:{port}/api";
    }

    public string ApiBase { get; }

    public void Dispose()
    {
        // The process is killed rather than asked to stop, because the script has no other
        // shutdown path here.
        _process.Kill();
        _process.Dispose();
    }
}
