/*
 * Turns a source picture into a PNG component asset. Header dimensions are checked before
 * decoding, and the pixels are redrawn into premultiplied RGBA. White connected to the border can
 * optionally be made transparent. The picture is then cropped to pixels with alpha above 8,
 * rotated by quarter turns, mirrored and encoded, with ClearOutsideWhite doing the optional flood
 * fill in place.
 */
namespace ValmeLix;

using SkiaSharp;

internal static class ConnectorImageAsset
{
    public static byte[] Prepare(string source, bool removeWhite, int turns, bool flipH, bool flipV)
    {
        // The size limits are read from the codec header, so oversized images are rejected before
        // a full decode allocates their pixels.
        using var codec = SKCodec.Create(source) ?? throw new InvalidDataException("Immagine non leggibile.");
        if (codec.Info.Width <= 0 || codec.Info.Height <= 0 || codec.Info.Width > 6000
            || codec.Info.Height > 6000 || (long)codec.Info.Width * codec.Info.Height > 24_000_000)
            throw new InvalidDataException("Immagine troppo grande: massimo 6000 px per lato e 24 megapixel.");

        using var original = SKBitmap.Decode(source) ?? throw new InvalidDataException("Immagine non leggibile.");
        // Redrawing into a fixed Rgba8888 premultiplied bitmap gives the alpha tests and SetPixel
        // calls one pixel format, whatever the source format is.
        using var pixels = new SKBitmap(original.Width, original.Height, SKColorType.Rgba8888,
            SKAlphaType.Premul);
        using (var canvas = new SKCanvas(pixels))
        {
            canvas.Clear(SKColors.Transparent);
            canvas.DrawBitmap(original, 0, 0);
        }
        if (removeWhite)
            ClearOutsideWhite(pixels);

        int minX = pixels.Width, minY = pixels.Height, maxX = -1, maxY = -1;
        for (int y = 0; y < pixels.Height; y++)
        for (int x = 0; x < pixels.Width; x++)
            if (pixels.GetPixel(x, y).Alpha > 8)
            {
                minX = Math.Min(minX, x); minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
            }
        // maxX stays -1 when no pixel passed the alpha test, including when the white removal
        // cleared everything.
        if (maxX < minX)
            throw new InvalidDataException("L'immagine non contiene un componente visibile.");

        int contentWidth = maxX - minX + 1;
        int contentHeight = maxY - minY + 1;
        using var cropped = new SKBitmap(contentWidth, contentHeight, SKColorType.Rgba8888,
            SKAlphaType.Premul);
        using (var canvas = new SKCanvas(cropped))
        {
            canvas.Clear(SKColors.Transparent);
            canvas.DrawBitmap(pixels, new SKRect(minX, minY, maxX + 1, maxY + 1),
                new SKRect(0, 0, contentWidth, contentHeight));
        }

        // Exact turns without pixelated re-sampling.
        turns = ((turns % 4) + 4) % 4;
        // Odd turns swap the sides, e.g. 300x100 content with one turn gives a 100x300 output; a
        // turns value of -1 was normalised to 3 just above.
        int rotatedWidth = turns % 2 == 0 ? contentWidth : contentHeight;
        int rotatedHeight = turns % 2 == 0 ? contentHeight : contentWidth;
        using var output = new SKBitmap(rotatedWidth, rotatedHeight, SKColorType.Rgba8888,
            SKAlphaType.Premul);
        using (var canvas = new SKCanvas(output))
        {
            canvas.Clear(SKColors.Transparent);
            // Canvas transforms apply to the drawing in reverse order: the image is centred on the
            // origin, rotated by turns*90 degrees, mirrored, then moved to the output centre, so
            // the flip acts after the rotation.
            canvas.Translate(rotatedWidth / 2f, rotatedHeight / 2f);
            canvas.Scale(flipH ? -1 : 1, flipV ? -1 : 1);
            canvas.RotateDegrees(turns * 90);
            canvas.DrawBitmap(cropped, -contentWidth / 2f, -contentHeight / 2f);
        }
        using var image = SKImage.FromBitmap(output);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    private static void ClearOutsideWhite(SKBitmap image)
    {
        // Each pixel is marked visited before its colour test, so a blocking pixel is examined
        // only once.
        var visited = new bool[image.Width * image.Height];
        var queue = new Queue<int>();
        void Add(int x, int y)
        {
            if (x < 0 || y < 0 || x >= image.Width || y >= image.Height)
                return;
            int index = y * image.Width + x;
            if (visited[index])
                return;
            visited[index] = true;
            // Transparent or near-white pixels are filled from the border; any darker pixel stops it.
            var color = image.GetPixel(x, y);
            if (color.Alpha > 8 && (color.Red < 242 || color.Green < 242 || color.Blue < 242))
                return;
            queue.Enqueue(index);
        }

        // Every edge pixel is a seed; corners are added twice, but the visited check drops the
        // repeat.
        for (int x = 0; x < image.Width; x++) { Add(x, 0); Add(x, image.Height - 1); }
        for (int y = 0; y < image.Height; y++) { Add(0, y); Add(image.Width - 1, y); }
        while (queue.Count > 0)
        {
            int index = queue.Dequeue();
            int x = index % image.Width, y = index / image.Width;
            // The fill spreads only through contiguous transparent or near-white pixels reachable
            // from the border, so white enclosed by darker pixels is kept.
            image.SetPixel(x, y, SKColors.Transparent);
            Add(x - 1, y); Add(x + 1, y); Add(x, y - 1); Add(x, y + 1);
        }
    }
}
