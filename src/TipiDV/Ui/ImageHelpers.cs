/*
 * Decodes PNG bytes into a standalone Bitmap and turns it by a whole quarter-turn angle.
 */
using System.Drawing;

namespace TipificadorPDF.Ui;

internal static class ImageHelpers
{
    public static Bitmap LoadRotated(byte[] png, int rotationDegrees)
    {
        using var stream = new MemoryStream(png);
        using var image = Image.FromStream(stream);
        // Copying into a new Bitmap separates the result from the stream and source image, which
        // are disposed on return; the caller owns the returned bitmap and must dispose it.
        var bitmap = new Bitmap(image);
        // Maps any integer into 0–359: −90 becomes 270 and 450 becomes 90. Any other result than
        // 90, 180 or 270 leaves the image unrotated.
        var normalized = (rotationDegrees % 360 + 360) % 360;
        var flip = normalized switch
        {
            90 => RotateFlipType.Rotate90FlipNone,
            180 => RotateFlipType.Rotate180FlipNone,
            270 => RotateFlipType.Rotate270FlipNone,
            _ => RotateFlipType.RotateNoneFlipNone,
        };

        if (flip != RotateFlipType.RotateNoneFlipNone)
        {
            bitmap.RotateFlip(flip);
        }

        return bitmap;
    }
}
