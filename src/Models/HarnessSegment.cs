/*
 * Holds the stored geometry and covering of one layout segment between two node ids. This includes
 * its cable attachments, manual curve points, sleeve print settings and items placed along it,
 * such as labels or heat-shrink. Each Copy method returns a member-wise clone. Since those classes
 * hold only numbers and strings, a copy shares nothing that can change. SleevePrinting turns the
 * sleeve print settings into a repeat pitch and a starting phase in millimetres.
 */
using System.Text.Json.Serialization;

namespace ValmeLix.Models;

public sealed class HarnessSegment
{
    /// <summary>
    /// Wires list segments by this id in RouteSegmentIds, and HarnessRouting.PreserveSplit inserts
    /// new ids next to it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// FromId and ToId are node ids. Routing maps them through HarnessRouting.Canonical and uses a
    /// segment in either direction.
    /// </summary>
    public string FromId { get; set; } = "";
    public string ToId { get; set; } = "";
    public HarnessCableAttachment? FromAttachment { get; set; }
    public HarnessCableAttachment? ToAttachment { get; set; }
    /// <summary>
    /// HarnessRouting adds this value into the length of every route that passes over the segment.
    /// </summary>
    public double LengthMm { get; set; }
    /// <summary>0 means estimated from the wires.</summary>
    public double DiameterMm { get; set; }
    public string SegmentType { get; set; } = "Automatico";
    public string PathStyle { get; set; } = "Curvo";
    /// <summary>Null means the automatic control point.</summary>
    public double? ControlFromX { get; set; }
    public double? ControlFromY { get; set; }
    public double? ControlToX { get; set; }
    public double? ControlToY { get; set; }
    public List<HarnessCurvePoint> CurvePoints { get; set; } = new();
    /// <summary>
    /// This is true as soon as any one control coordinate is set or any curve point exists. Because
    /// it is computed, it is not stored.
    /// </summary>
    [JsonIgnore] public bool HasManualCurve => ControlFromX.HasValue || ControlFromY.HasValue || ControlToX.HasValue || ControlToY.HasValue || CurvePoints.Count > 0;
    public double LengthLabelPosition { get; set; } = 0.5;
    public string? Sleeve { get; set; }
    public string SleeveCatalogKey { get; set; } = "";
    public string SleeveManufacturer { get; set; } = "";
    /// <summary>0 means the automatic display diameter.</summary>
    public double SleeveDisplayDiameterMm { get; set; }
    public string SleevePrintColor { get; set; } = "Bianco";
    /// <summary>
    /// The repeat is in centimetres. PitchMm multiplies it by 10 and divides it by
    /// SleevePrintMultiplier.
    /// </summary>
    public double SleevePrintRepeatCm { get; set; } = 20;
    public double SleevePrintMultiplier { get; set; } = 1;
    public double SleevePrintPhaseMm { get; set; }
    public List<HarnessSurfaceItem> SurfaceItems { get; set; } = new();
}

public sealed class HarnessCableAttachment
{
    /// <summary>Fractions of the connector box, in its local frame.</summary>
    public double X { get; set; }
    public double Y { get; set; }
    public double DirectionX { get; set; }
    public double DirectionY { get; set; }
    /// <summary>
    /// A member-wise clone gives an independent attachment, because every field is a number.
    /// </summary>
    public HarnessCableAttachment Copy() => (HarnessCableAttachment)MemberwiseClone();
}

public sealed class HarnessCurvePoint
{
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>Handle offsets from the point.</summary>
    public double InX { get; set; }
    public double InY { get; set; }
    public double OutX { get; set; }
    public double OutY { get; set; }
    public HarnessCurvePoint Copy() => (HarnessCurvePoint)MemberwiseClone();
}

public sealed class HarnessSurfaceItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Kind { get; set; } = "Label";
    public string Part { get; set; } = "";
    public string CatalogKey { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Text { get; set; } = "";
    public string Color { get; set; } = "Giallo";
    public string? FontFamily { get; set; }
    public bool FontBold { get; set; }
    public bool FontItalic { get; set; }
    public double HeightMm { get; set; } = 9;
    public double LengthMm { get; set; } = 30;
    /// <summary>0..1 along the segment's arc.</summary>
    public double Position { get; set; } = 0.5;
    /// <summary>
    /// The id is cloned too, so the copy keeps the same Id as the item it came from.
    /// </summary>
    public HarnessSurfaceItem Copy() => (HarnessSurfaceItem)MemberwiseClone();
}

public static class SleevePrinting
{
    /// <summary>Repeat in cm divided by the multiplier: 20 cm ×2 prints every 100 mm.</summary>
    public static double PitchMm(HarnessSegment segment)
    {
        // For example, a 15 cm repeat with a multiplier of 0.5 gives 15 × 10 / 0.5 = 300 mm.
        var pitch = segment.SleevePrintRepeatCm * 10 / segment.SleevePrintMultiplier;
        // A zero multiplier gives infinity or NaN, and a zero or negative repeat gives a pitch of
        // 0 or less. Each of these falls back to 200 mm.
        return double.IsFinite(pitch) && pitch > 0 ? pitch : 200;
    }

    /// <summary>The print phase wrapped into [0, pitch).</summary>
    public static double Phase(HarnessSegment segment)
    {
        var pitch = PitchMm(segment);
        // In C#, % keeps the sign of the left operand: 450 % 200 is 50, and -50 % 200 is -50. A
        // non-finite phase becomes 0.
        var phase = double.IsFinite(segment.SleevePrintPhaseMm) ? segment.SleevePrintPhaseMm % pitch : 0;
        // A negative remainder is moved up by one pitch, so -50 with a 200 mm pitch becomes 150.
        return phase < 0 ? phase + pitch : phase;
    }
}
