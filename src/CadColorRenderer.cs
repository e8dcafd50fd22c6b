/*
 * Loads a triangle mesh from a per-part coloured mesh, a binary STL or an ASCII STL, and turns it
 * to one of six axis-aligned views. It then rasterizes the mesh in software, using a depth buffer,
 * per-pixel smoothed normals and per-part or fallback colours. A second pass shades each covered
 * pixel with a key and fill light and a specular highlight. It darkens pixels at silhouettes,
 * depth jumps and creases. Skia then rotates, mirrors and halves the image and writes it as PNG.
 * Render owns all buffers and drives Load, Project and VertexKey.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using SkiaSharp;
namespace ValmeLix;

// Rasterizza il modello CAD virtuale, con materiali e profondità.
internal static class CadColorRenderer
{
    /// <summary>
    /// Reads three consecutive little-endian floats, advancing the stream by 12 bytes.
    /// </summary>
    private static Vector3 Read(BinaryReader reader) => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    /// <summary>
    /// Color stays null for STL triangles, which then take the material colour passed to Render.
    /// </summary>
    private sealed record Triangle(Vector3 A, Vector3 B, Vector3 C, SKColor? Color = null);
    /// <summary>
    /// Formats are tried in order: the coloured mesh when the extension matches, then binary STL
    /// when the length fits exactly, otherwise ASCII STL read from the start of the stream.
    /// </summary>
    private static List<Triangle> Load(string file)
    {
        using var input = File.OpenRead(file);
        if (input.Length > 120_000_000) throw new InvalidDataException("STL troppo grande.");
        var result = new List<Triangle>();
        if (Path.GetExtension(file).Equals(".fcm", StringComparison.OrdinalIgnoreCase))
        {
            // Maps part Id to colour from the material file in the mesh's folder; duplicate Ids
            // make ToDictionary throw, and out-of-range RGB makes ToColor throw.
            var parts = CadMaterials.Load(Path.GetDirectoryName(file)!).Parts.ToDictionary(part => part.Id, part => part.Color);
            using var reader = new BinaryReader(input, Encoding.UTF8, leaveOpen: true);
            if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "FCMMESH1")
                throw new InvalidDataException("Mesh a colori non valida.");
            var count = reader.ReadUInt32();
            // The layout is an 8-byte tag and a 4-byte count, then 40 bytes per triangle (a 4-byte
            // part Id and nine floats); for example, 1000 triangles need exactly 40,012 bytes.
            if (count == 0 || count > 500_000 || input.Length != 12L + count * 40L)
                throw new InvalidDataException("Dimensioni mesh a colori non valide.");
            for (var t = 0; t < count; t++)
            {
                var part = reader.ReadInt32();
                if (!parts.TryGetValue(part, out var color)) throw new InvalidDataException("Materiale mesh mancante.");
                var a = Read(reader); var b = Read(reader); var c = Read(reader);
                // NaN or infinite coordinates are rejected here before they can reach the bounds
                // and depth computations.
                if (!float.IsFinite(a.X) || !float.IsFinite(a.Y) || !float.IsFinite(a.Z) ||
                    !float.IsFinite(b.X) || !float.IsFinite(b.Y) || !float.IsFinite(b.Z) ||
                    !float.IsFinite(c.X) || !float.IsFinite(c.Y) || !float.IsFinite(c.Z))
                    throw new InvalidDataException("Coordinate mesh non valide.");
                result.Add(new(a, b, c, color));
            }
            return result;
        }
        // Binary STL has an 80-byte header, a count, and then 50 bytes per triangle; the length
        // must match exactly (2 triangles need 184 bytes), otherwise reading falls through to the
        // text parser.
        if (input.Length >= 84)
        {
            input.Position = 80;
            using var reader = new BinaryReader(input, Encoding.UTF8, leaveOpen: true);
            var count = reader.ReadUInt32();
            if (count <= 500_000 && input.Length == 84 + count * 50L)
            {
                for (var t = 0; t < count; t++)
                {
                    // Skips the stored facet normal; Render recomputes normals from the vertices.
                    Read(reader);
                    result.Add(new(Read(reader), Read(reader), Read(reader)));
                    // Skips the 2-byte attribute field.
                    reader.ReadUInt16();
                }
                return result;
            }
        }
        // Only lines whose first token is "vertex" count, taken three at a time as a triangle;
        // other keywords are ignored, a trailing incomplete group is dropped, and a malformed
        // number makes float.Parse throw.
        input.Position = 0;
        using var text = new StreamReader(input);
        var vertices = new List<Vector3>();
        while (text.ReadLine() is { } line)
        {
            var p = line.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length < 4 || p[0] != "vertex") continue;
            vertices.Add(new(float.Parse(p[1], CultureInfo.InvariantCulture),
                float.Parse(p[2], CultureInfo.InvariantCulture),
                float.Parse(p[3], CultureInfo.InvariantCulture)));
            if (vertices.Count == 3) { result.Add(new(vertices[0], vertices[1], vertices[2])); vertices.Clear(); }
            // The check runs after each add, so the throw happens as soon as the count passes
            // 500,000.
            if (result.Count > 500_000) throw new InvalidDataException("STL oltre 500.000 triangoli.");
        }
        return result;
    }
    /// <summary>
    /// Reorders and negates axes so that X and Y become image axes with Y pointing down and Z
    /// becomes depth, with larger values nearer; views 0–3 circle around the model's Z axis, 4
    /// looks from +Z, and any other value looks from -Z.
    /// </summary>
    private static Vector3 Project(Vector3 p, int view) => view switch
    {
        0 => new(p.Y, -p.Z, p.X),
        1 => new(-p.Y, -p.Z, -p.X),
        2 => new(-p.X, -p.Z, p.Y),
        3 => new(p.X, -p.Z, -p.Y),
        4 => new(p.X, -p.Y, p.Z),
        _ => new(-p.X, -p.Y, -p.Z)
    };
    /// <summary>
    /// Quantizes to 1e-4 units so vertices shared by adjacent triangles get the same key despite
    /// float noise; for example, 1.23456 becomes 12346.
    /// </summary>
    private static (long, long, long) VertexKey(Vector3 p) => (
        (long)Math.Round(p.X * 10000), (long)Math.Round(p.Y * 10000), (long)Math.Round(p.Z * 10000));
    /// <summary>
    /// turns gives 90° steps of rotation, with negative values wrapping; the flips mirror the final
    /// image.
    /// </summary>
    public static void Render(string meshFile, string output, int view, SKColor material,
        int turns = 0, bool flipH = false, bool flipV = false)
    {
        var full = Load(meshFile);
        if (full.Count == 0) throw new InvalidDataException("Modello vuoto.");
        var triangles = full.Select(t => new Triangle(Project(t.A, view), Project(t.B, view), Project(t.C, view), t.Color)).ToArray();
        // These face normals are unnormalized; their length is twice the triangle area, so larger
        // faces weigh more in smoothing, and a near-zero length marks a degenerate triangle.
        var faces = triangles.Select(t => Vector3.Cross(t.B - t.A, t.C - t.A)).ToArray();
        // Maps each quantized projected vertex to the triangles that touch it; the projection only
        // permutes and negates coordinates, so shared vertices still match.
        var incident = new Dictionary<(long, long, long), List<int>>();
        for (var i = 0; i < triangles.Length; i++)
            foreach (var p in new[] { triangles[i].A, triangles[i].B, triangles[i].C })
            {
                var vertexKey = VertexKey(p);
                if (!incident.TryGetValue(vertexKey, out var list)) incident[vertexKey] = list = new();
                list.Add(i);
            }
        // Normali di vertice lisce senza alterare le normali piane delle facce:
        // ombreggiatura continua e comunque robusta ai contatti esattamente coplanari.
        Vector3 SmoothNormal(Vector3 p, int index)
        {
            if (faces[index].LengthSquared() < 1e-15f) return Vector3.UnitZ;
            var normal = Vector3.Normalize(faces[index]);
            var sum = Vector3.Zero;
            foreach (var other in incident[VertexKey(p)])
                if (faces[other].LengthSquared() >= 1e-15f)
                {
                    var candidate = Vector3.Normalize(faces[other]);
                    // Only neighbours within about 35° (cosine 0.82) are added, so hard edges stay
                    // sharp while curved surfaces shade continuously.
                    if (Vector3.Dot(normal, candidate) > 0.82f) sum += faces[other];
                }
            if (sum.LengthSquared() < 1e-15f) sum = normal;
            sum = Vector3.Normalize(sum);
            // Flipped toward the viewer (+Z) so that faces with either winding light as
            // front-facing.
            if (sum.Z < 0) sum = -sum;
            return sum;
        }
        var minX = triangles.Min(t => MathF.Min(t.A.X, MathF.Min(t.B.X, t.C.X)));
        var maxX = triangles.Max(t => MathF.Max(t.A.X, MathF.Max(t.B.X, t.C.X)));
        var minY = triangles.Min(t => MathF.Min(t.A.Y, MathF.Min(t.B.Y, t.C.Y)));
        var maxY = triangles.Max(t => MathF.Max(t.A.Y, MathF.Max(t.B.Y, t.C.Y)));
        var size = MathF.Max(maxX - minX, maxY - minY);
        // The negated comparison also rejects a NaN size.
        if (!(size > 1e-05f)) throw new InvalidDataException("Modello degenerato.");
        // The longer projected side maps to 1800 pixels, plus an 8-pixel margin on each side; for
        // example, a 90×45 model gets scale 20 and a 1816×916 buffer.
        var scale = 1800f / size;
        var width = (int)Math.Ceiling((maxX - minX) * scale) + 16;
        var height = (int)Math.Ceiling((maxY - minY) * scale) + 16;
        var depth = new float[width * height];
        Array.Fill(depth, float.NegativeInfinity);
        // Il channel buffer conserva materiale, normale liscia/piana e colore
        // finale per ogni pixel. Le normali sono interpolate tra vertici condivisi
        // ma la normale piana delle facce non viene modificata.
        var smoothNormals = new Vector3[width * height];
        var faceNormals = new Vector3[width * height];
        var colors = new SKColor[width * height];
        Vector3 Screen(Vector3 p) => new((p.X - minX) * scale + 8, (p.Y - minY) * scale + 8, p.Z);
        for (var ti = 0; ti < triangles.Length; ti++)
        {
            var t = triangles[ti];
            var a = Screen(t.A); var b = Screen(t.B); var c = Screen(t.C);
            // Twice the signed screen area, used to normalize the barycentric weights; a near-zero
            // value means the triangle is edge-on and is skipped.
            var den = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
            if (MathF.Abs(den) < 1e-8f || faces[ti].LengthSquared() < 1e-15f) continue;
            var smoothA = SmoothNormal(t.A, ti); var smoothB = SmoothNormal(t.B, ti); var smoothC = SmoothNormal(t.C, ti);
            var flat = Vector3.Normalize(faces[ti]);
            if (flat.Z < 0) flat = -flat;
            var minPx = Math.Max(0, (int)MathF.Floor(MathF.Min(a.X, MathF.Min(b.X, c.X))));
            var maxPx = Math.Min(width - 1, (int)MathF.Ceiling(MathF.Max(a.X, MathF.Max(b.X, c.X))));
            var minPy = Math.Max(0, (int)MathF.Floor(MathF.Min(a.Y, MathF.Min(b.Y, c.Y))));
            var maxPy = Math.Min(height - 1, (int)MathF.Ceiling(MathF.Max(a.Y, MathF.Max(b.Y, c.Y))));
            for (var py = minPy; py <= maxPy; py++)
            {
                for (var px = minPx; px <= maxPx; px++)
                {
                    // Samples at pixel centres.
                    var x = px + .5f; var y = py + .5f;
                    var wa = ((b.Y - c.Y) * (x - c.X) + (c.X - b.X) * (y - c.Y)) / den;
                    var wb = ((c.Y - a.Y) * (x - c.X) + (a.X - c.X) * (y - c.Y)) / den;
                    var wc = 1 - wa - wb;
                    // The small tolerance lets pixels lying exactly on a shared edge be claimed,
                    // so no cracks open between neighbouring triangles.
                    if (wa < -1e-5f || wb < -1e-5f || wc < -1e-5f) continue;
                    var z = wa * a.Z + wb * b.Z + wc * c.Z;
                    var index = py * width + px;
                    // Keeps the nearest surface (largest z); on equal depth, the triangle drawn
                    // first wins.
                    if (z <= depth[index]) continue;
                    depth[index] = z;
                    // The interpolated normal drives lighting, while the flat normal is kept for
                    // crease detection in the shading pass.
                    smoothNormals[index] = Vector3.Normalize(wa * smoothA + wb * smoothB + wc * smoothC);
                    faceNormals[index] = flat;
                    colors[index] = t.Color ?? material;
                }
            }
        }
        // Fixed key and fill directions in view space, with a Blinn half vector for a viewer along
        // +Z.
        var key = Vector3.Normalize(new(-0.4f, -0.55f, 0.8f));
        var fill = Vector3.Normalize(new(0.7f, 0.15f, 0.75f));
        var halfVector = Vector3.Normalize(key + Vector3.UnitZ);
        using var rendered = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var renderedCanvas = new SKCanvas(rendered)) renderedCanvas.Clear(SKColors.Transparent);
        // The one-pixel border is skipped so that the four-neighbour lookups stay in range; it
        // lies in the empty 8-pixel margin anyway.
        for (var y = 1; y < height - 1; y++)
        {
            for (var x = 1; x < width - 1; x++)
            {
                var index = y * width + x;
                if (float.IsNegativeInfinity(depth[index])) continue;
                var normal = smoothNormals[index];
                // Ambient 0.45 plus up to 0.52 from the key light and 0.15 from the fill light, so
                // light is at most 1.12 and can slightly brighten a colour.
                var light = .45f + .52f * MathF.Max(0, Vector3.Dot(normal, key)) +
                    .15f * MathF.Max(0, Vector3.Dot(normal, fill));
                // Adds up to 30 to each channel, and the exponent 26 keeps the highlight tight.
                var specular = 30f * MathF.Pow(MathF.Max(0, Vector3.Dot(normal, halfVector)), 26f);
                var edgeShade = 1f;
                // A pixel beside the background drops to 18%; a depth jump over 0.6% of the model
                // size, or a flat-normal angle over about 49° (cosine 0.66), drops it to 45%.
                foreach (var n in new[] { index - 1, index + 1, index - width, index + width })
                {
                    if (float.IsNegativeInfinity(depth[n])) { edgeShade = .18f; break; }
                    if (MathF.Abs(depth[index] - depth[n]) > size * .006f ||
                        Vector3.Dot(faceNormals[index], faceNormals[n]) < .66f) edgeShade = MathF.Min(edgeShade, .45f);
                }
                // For example, a channel of 100 with light 0.8, no specular and an edge factor of
                // 1 gives 80; results are clamped to 0–255.
                byte Channel(byte color) => (byte)Math.Clamp((color * light + specular) * edgeShade, 0, 255);
                colors[index] = new(Channel(colors[index].Red), Channel(colors[index].Green), Channel(colors[index].Blue));
            }
        }
        // Pixels never covered keep the default colour, which is fully transparent.
        rendered.Pixels = colors;
        // Wraps into 0–3; for example, -1 becomes 3.
        turns = ((turns % 4) + 4) % 4;
        // Odd turns swap the sides; the output is half size, but at least 1 pixel.
        var canvasWidth = Math.Max(1, (turns % 2 == 0 ? width : height) / 2);
        var canvasHeight = Math.Max(1, (turns % 2 == 0 ? height : width) / 2);
        using var scene = new SKBitmap(canvasWidth, canvasHeight, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(scene))
        using (var paint = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High })
        {
            canvas.Clear(SKColors.Transparent);
            // Skia applies these transforms to the bitmap in reverse order: rotate about its
            // centre, halve and mirror, then move to the canvas centre.
            canvas.Translate(canvasWidth / 2f, canvasHeight / 2f);
            canvas.Scale((flipH ? -1 : 1) * .5f, (flipV ? -1 : 1) * .5f);
            canvas.RotateDegrees(turns * 90);
            canvas.DrawBitmap(rendered, -width / 2f, -height / 2f, paint);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        using var image = SKImage.FromBitmap(scene);
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(output, encoded.ToArray());
    }
}
