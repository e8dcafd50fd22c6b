/*
 * Describes one coloured part of a CAD model as stored in JSON, holding its current and original
 * RGB values and a Color view that validates the channels.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using SkiaSharp;
namespace ValmeLix;

public sealed class CadMaterialPart
{
    public int Id { get; set; }
    public string Name { get; set; } = "Parte";
    public int[] Rgb { get; set; } = [40, 43, 47];
    public int[] OriginalRgb { get; set; } = [40, 43, 47];
    public bool HasCadColor { get; set; }
    public string Source { get; set; } = "Antracite provvisorio";
    [System.Text.Json.Serialization.JsonIgnore] public SKColor Color => ToColor(Rgb);
    internal static SKColor ToColor(int[] rgb)
    {
        // Exactly three channels are required, each from 0 to 255; any other input throws instead
        // of being truncated.
        if (rgb.Length != 3 || rgb.Any(c => c is < 0 or > 255))
            throw new InvalidDataException("Colore CAD non valido.");
        return new((byte)rgb[0], (byte)rgb[1], (byte)rgb[2]);
    }
}
