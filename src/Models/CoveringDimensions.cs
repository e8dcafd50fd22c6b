/*
 * Reads a nominal diameter in millimetres from a part-number string, or returns null when the
 * string matches no known pattern or gives a value outside (0, 100] mm.
 */
using System.Globalization;using System.Text.RegularExpressions;
namespace ValmeLix.Models;
internal static class CoveringDimensions{
    public static double? NominalDiameterMm(string part){
        // The first pattern carries the value directly in millimetres: its first number, before
        // the slash.
        var m=Regex.Match((part??"").Trim().ToUpperInvariant(),@"^HFT-?5000-(\d+(?:\.\d+)?)/(\d+(?:\.\d+)?)-");
        if(m.Success&&double.TryParse(m.Groups[1].Value,NumberStyles.Float,CultureInfo.InvariantCulture,out var directMm)&&directMm>0&&directMm<=100)return directMm;
        // The second pattern carries a value in inches, whole or as a fraction, which is converted
        // below: for example 3/8 gives 0.375 × 25.4 = 9.525 mm.
        var b=Regex.Match((part??"").Trim().ToUpperInvariant(),@"^(?:DR-25(?:-TW)?|RW-200(?:-E)?)-(\d+(?:/\d+)?)-");
        if(!b.Success)return null;
        var p=b.Groups[1].Value.Split('/');
        if(!double.TryParse(p[0],CultureInfo.InvariantCulture,out var n))return null;
        // The regex allows only digits after the slash, so Parse does not fail here. A zero
        // denominator is turned into null by the den>0 test.
        double den=p.Length==2?double.Parse(p[1],CultureInfo.InvariantCulture):1;
        var mm=n/den*25.4;
        return den>0&&mm>0&&mm<=100?mm:null;
    }
}
