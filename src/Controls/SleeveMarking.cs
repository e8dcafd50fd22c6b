using System.Text.RegularExpressions;

namespace ValmeLix.Controls;

/// <summary>
/// Turns a DR-25 sleeve part number into its display text: "DR-25-1/2-0" becomes
/// "Raychem ½ DR-25". Anything else is returned unchanged.
/// </summary>
internal static class SleeveMarking
{
    public static string TextFor(string part)
    {
        // The trailing hyphen after the size is required. "dr-25-tw-3/8-x" gives "Raychem ⅜
        // DR-25-TW".
        var parsed = Regex.Match(part.Trim(), @"^(DR-25(?:-TW)?)-(\d+(?:/\d+)?)-", RegexOptions.IgnoreCase);
        if (!parsed.Success) return part;
        var size = parsed.Groups[2].Value switch
        {
            "1/2" => "½", "1/4" => "¼", "3/4" => "¾", "1/8" => "⅛",
            "3/8" => "⅜", "5/8" => "⅝", "7/8" => "⅞", var other => other
        };
        return $"Raychem {size} {parsed.Groups[1].Value.ToUpperInvariant()}";
    }
}
