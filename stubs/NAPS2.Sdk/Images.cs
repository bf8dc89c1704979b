// Stand-in for the NAPS2.Sdk package (NAPS2.Images, NAPS2.Images.Gdi), which the registry here does not serve: only
// the members that ScannerSelectForm and ScannerService call.
namespace NAPS2.Images
{
    public enum BitDepth
    {
        Color,
    }

    public sealed class PageSize
    {
        public static readonly PageSize Letter = new();
    }

    public abstract class ImageContext
    {
    }

    /// <summary>One scanned sheet: the image file that the stand-in scanner read, at the scan's resolution.</summary>
    public sealed class ProcessedImage : IDisposable
    {
        internal ProcessedImage(string imagePath, int dpi)
        {
            ImagePath = imagePath;
            Dpi = dpi;
        }

        internal string ImagePath { get; }
        internal int Dpi { get; }

        public void Dispose()
        {
        }
    }
}

namespace NAPS2.Images.Gdi
{
    public sealed class GdiImageContext : ImageContext
    {
    }
}
