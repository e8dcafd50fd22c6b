/*
 * Finds where a connector should leave a sprite image. The image is decoded and the box around
 * pixels with alpha of at least 128 is measured. A probe line just inside the box edge facing the
 * requested direction is then scanned for its longest opaque run. The centre of that run, taken
 * relative to the image centre and paired with an axis-aligned direction, is the result, and
 * unsuitable images yield null.
 */
namespace ValmeLix;

using SkiaSharp;

public static class ConnectorExitGeometry
{
    /// <summary>
    /// X and Y are offsets from the image centre as fractions of width and height, so they lie
    /// between -0.5 and 0.5; the direction has exactly one component set to 1 or -1.
    /// </summary>
    public readonly record struct Exit(double X, double Y, double DirectionX, double DirectionY);

    public static Exit? Find(string imageFile, double currentX, double currentY)
    {
        using var bitmap = SKBitmap.Decode(imageFile);
        if (bitmap is null || bitmap.Width < 8 || bitmap.Height < 8)
            return null;

        int left = bitmap.Width;
        int right = -1;
        int top = bitmap.Height;
        int bottom = -1;
        // The image must have at least one edge pixel with alpha below 32, otherwise no exit is
        // returned.
        bool transparentBorder = false;
        for (int y = 0; y < bitmap.Height; y++)
        {
            for (int x = 0; x < bitmap.Width; x++)
            {
                byte alpha = bitmap.GetPixel(x, y).Alpha;
                if (alpha < 32 && (x == 0 || y == 0 || x == bitmap.Width - 1 || y == bitmap.Height - 1))
                    transparentBorder = true;
                if (alpha < 128)
                    continue;
                left = Math.Min(left, x); right = Math.Max(right, x);
                top = Math.Min(top, y); bottom = Math.Max(bottom, y);
            }
        }
        if (!transparentBorder || right - left < 4 || bottom - top < 4)
            return null;

        // Equal magnitudes pick the horizontal axis, so (0, 0) gives a horizontal exit with
        // direction +1.
        bool horizontal = Math.Abs(currentX) >= Math.Abs(currentY);
        int direction = (horizontal ? currentX : currentY) >= 0 ? 1 : -1;
        int mainStart = horizontal ? left : top;
        int mainEnd = horizontal ? right : bottom;
        // The probe sits 2.5% of the span inside the box, e.g. span 200 gives 5 pixels in; span 10
        // rounds 0.25 to 0, so the minimum of 1 applies.
        int probeAmount = Math.Max(1, (int)Math.Round((mainEnd - mainStart) * 0.025));
        int probe = direction > 0 ? mainEnd - probeAmount : mainStart + probeAmount;
        int crossCount = horizontal ? bitmap.Height : bitmap.Width;

        int runStart = -1, bestStart = -1, bestEnd = -1;
        // The extra pass at i == crossCount counts as unoccupied, so a run touching the far edge
        // is still closed and measured.
        for (int i = 0; i <= crossCount; i++)
        {
            bool occupied = i < crossCount
                && ((horizontal ? bitmap.GetPixel(probe, i) : bitmap.GetPixel(i, probe)).Alpha >= 128);
            if (occupied && runStart < 0)
                runStart = i;
            if ((!occupied || i == crossCount) && runStart >= 0)
            {
                // The strict comparison keeps the first of equally long runs; while nothing is
                // stored, the right side is 1, so only runs of two or more pixels are recorded.
                if (i - runStart > bestEnd - bestStart + 1) { bestStart = runStart; bestEnd = i - 1; }
                runStart = -1;
            }
        }
        if (bestStart < 0 || bestEnd - bestStart < 3)
            return null;

        double cross = (bestStart + bestEnd) / 2.0;
        double exitX = horizontal ? probe : cross;
        double exitY = horizontal ? cross : probe;
        // Pixel centres are used, e.g. width 100 and exitX 99 give 99.5 / 100 - 0.5 = 0.495.
        return new Exit((exitX + .5) / bitmap.Width - .5, (exitY + .5) / bitmap.Height - .5,
            horizontal ? direction : 0.0, horizontal ? 0.0 : direction);
    }
}
