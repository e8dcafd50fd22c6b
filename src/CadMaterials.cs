/*
 * Loads and saves a part list with colour metadata as "cad_materials.json" in a given folder, and
 * builds a status text from it. Load rejects files that cannot be read or have bad parts, and Save
 * writes through a temporary file.
 */
using System.Text.Json;

namespace ValmeLix;

public sealed class CadMaterials
{
    public List<CadMaterialPart> Parts { get; set; } = new();
    public bool HasCadColors { get; set; }
    public string Reference { get; set; } = "";
    public bool UserVerified { get; set; }
    /// <summary>
    /// Shared by Load, Save and Copy: camelCase names on write, case-insensitive names on read,
    /// indented output.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    public static CadMaterials Load(string folder)
    {
        var path = Path.Combine(folder, "cad_materials.json");
        var materials = JsonSerializer.Deserialize<CadMaterials>(File.ReadAllText(path), Options)
            ?? throw new InvalidDataException("Materiali CAD non leggibili.");
        // Rejects an empty list or any Id used twice, e.g. two parts both with Id 3.
        if (materials.Parts.Count == 0 || materials.Parts.GroupBy(p => p.Id).Any(g => g.Count() != 1))
            throw new InvalidDataException("Parti CAD non valide.");
        // Reads Color and converts OriginalRgb for each part only so any exception they raise
        // comes from Load.
        foreach (var part in materials.Parts) { _ = part.Color; CadMaterialPart.ToColor(part.OriginalRgb); }
        return materials;
    }
    public void Save(string folder)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "cad_materials.json");
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Options));
        // The overwrite happens only after the full text is written, so an old file is replaced by
        // a complete one.
        File.Move(tmp, path, true);
    }
    /// <summary>
    /// Deep copy through a JSON round trip with the same options.
    /// </summary>
    public CadMaterials Copy() => JsonSerializer.Deserialize<CadMaterials>(JsonSerializer.Serialize(this, Options), Options)!;
    /// <summary>
    /// Checks run in order: user confirmation with a non-blank Reference, then any part chosen by
    /// hand, then colours from the CAD, then the fallback text.
    /// </summary>
    public string Description => UserVerified && !string.IsNullOrWhiteSpace(Reference) ? "Colori confermati dall'utente sulla fonte: " + Reference :
        Parts.Any(p => p.Source.StartsWith("Colore scelto", System.StringComparison.Ordinal)) ? "Colori personalizzati: non ancora verificati su una fonte del prodotto." :
        HasCadColors ? "Colori presenti nel CAD: verifica la corrispondenza con il prodotto reale." :
        "Il CAD non contiene colori. L'antracite è una vista provvisoria: usa COLORI DEL MODELLO e una foto di riferimento.";
}
