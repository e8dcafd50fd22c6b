/*
 * Builds the list of wiring components the app offers, from a bundled catalog plus the user's
 * library folders. ReadBundled parses catalog.json. InstallAssets turns each catalog entry into a
 * per-key folder holding COLOR.png, SIDE.png and info.json. Load installs the bundled assets and
 * runs two more installers first, and only then scans the library root. During the scan, any
 * folder that is not a bundled key and has an asset image becomes a personal item read from its
 * info.json.
 */
using System.Text.Json.Serialization;

namespace ValmeLix;

public sealed class ComponentCatalogItem
{
    public string Key { get; set; } = "";
    public string Part { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Category { get; set; } = "Connector";
    public string Description { get; set; } = "";
    public string ImageFile { get; set; } = "";
    public string ImageSource { get; set; } = "";
    public int Pins { get; set; }
    public string[] PinLabels { get; set; } = Array.Empty<string>();
    public bool IsPersonal { get; set; }
    public string Note { get; set; } = "";
    /// <summary>
    /// A blank key gives false without building a path; otherwise the result depends on the file
    /// ConnectorLibraryWindow.AssetPath returns for the key.
    /// </summary>
    [JsonIgnore] public bool HasImage => !string.IsNullOrWhiteSpace(Key) && File.Exists(ConnectorLibraryWindow.AssetPath(Key));
    /// <summary>
    /// Items in these four categories can be inserted even without an image.
    /// </summary>
    [JsonIgnore] public bool CanInsert => HasImage || Category is "Covering" or "Heat Shrink" or "Label" or "Splice";
    [JsonIgnore] public string CategoryLabel => CategoryName(Category);
    /// <summary>
    /// A Connector from maker "X" with 12 pins shows "X · 12 vie"; other categories show the
    /// translated label instead of a pin count.
    /// </summary>
    [JsonIgnore] public string Detail => Category == "Connector" ? $"{Manufacturer} · {Pins} vie" : $"{Manufacturer} · {CategoryLabel}";
    /// <summary>
    /// Unknown categories are returned unchanged as their own label.
    /// </summary>
    public static string CategoryName(string category) => category switch { "Connector" => "Spine", "Boot" => "Soffietti", "Backshell" => "Adattatori", "Cover" => "Coperchi", "Covering" => "Guaine", "Heat Shrink" => "Termorestringenti", "Wire" => "Fili", "Contact" => "Contatti", "Lock" => "Blocchi", "Wire Seal" => "Guarnizioni", "Splice" => "Giunzioni", "Label" => "Etichette", _ => category };
}

public static class ComponentCatalog
{
    public static string BundleRoot => Path.Combine(AppContext.BaseDirectory, "ConnectorAssets", "WiringStudio");
    /// <summary>
    /// Case-insensitive names let lowercase JSON keys bind to these PascalCase properties.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    /// <summary>
    /// A JSON null document yields an empty list; a missing or malformed file throws.
    /// </summary>
    public static List<ComponentCatalogItem> ReadBundled(string? directory = null) =>
        System.Text.Json.JsonSerializer.Deserialize<List<ComponentCatalogItem>>(File.ReadAllText(Path.Combine(directory ?? BundleRoot, "catalog.json")), JsonOptions) ?? new();

    /// <summary>Copies standard bundled component assets into the user library when missing.</summary>
    public static int InstallAssets(string bundleDirectory, string libraryDirectory)
    {
        Directory.CreateDirectory(libraryDirectory);
        int copied = 0;
        foreach (var item in ReadBundled(bundleDirectory).Where(x => x.ImageFile.Length > 0)) {
            // Keys must have the IMG_WIRING_ prefix, and keys and image names must be bare file
            // names, so the Path.Combine calls below stay inside the library and Images folders.
            // One bad entry aborts the install, and entries copied before it remain.
            if (!item.Key.StartsWith("IMG_WIRING_", StringComparison.Ordinal) || Path.GetFileName(item.Key) != item.Key || Path.GetFileName(item.ImageFile) != item.ImageFile)
                throw new InvalidDataException("Percorso catalogo non valido.");
            var target = Path.Combine(libraryDirectory, item.Key);
            // An existing info.json marks an installed item: only missing images are restored,
            // with SIDE.png copied from COLOR.png. Its metadata is kept, and it is not counted.
            if (File.Exists(Path.Combine(target, "info.json"))) {
                var source = Path.Combine(bundleDirectory, "Images", item.ImageFile);
                if (!File.Exists(Path.Combine(target, "COLOR.png"))) File.Copy(source, Path.Combine(target, "COLOR.png"));
                if (!File.Exists(Path.Combine(target, "SIDE.png"))) File.Copy(Path.Combine(target, "COLOR.png"), Path.Combine(target, "SIDE.png"));
                continue;
            }
            var image = Path.Combine(bundleDirectory, "Images", item.ImageFile);
            if (!File.Exists(image)) throw new FileNotFoundException("Immagine catalogo mancante.", image);
            Directory.CreateDirectory(target);
            // Overwriting replaces leftover images in a folder that lacks info.json.
            File.Copy(image, Path.Combine(target, "COLOR.png"), true);
            File.Copy(image, Path.Combine(target, "SIDE.png"), true);
            // family stores the translated label, which Load later reads back as Description for
            // personal items.
            var metadata = new { part = item.Part, pins = item.Pins, key = item.Key, manufacturer = item.Manufacturer, family = item.CategoryLabel, category = item.Category, description = item.Description, pinLabels = item.PinLabels, note = item.Note, imageSource = item.ImageSource, imageWidthMm = 0, exitX = -0.50, exitY = 0, catalog = "WiringStudio" };
            File.WriteAllText(Path.Combine(target, "info.json"), System.Text.Json.JsonSerializer.Serialize(metadata, JsonOptions));
            copied++;
        }
        // Counts only newly created item folders.
        return copied;
    }

    public static List<ComponentCatalogItem> Load()
    {
        var builtIn = ReadBundled();
        InstallAssets(BundleRoot, ConnectorLibraryWindow.Root);
        BundledLibrary.Install(Path.Combine(AppContext.BaseDirectory, "ConnectorAssets", "WELNEVIKLibrary"), ConnectorLibraryWindow.Root);
        PersonalGraphicsUpgrade.Install(Path.Combine(AppContext.BaseDirectory, "ConnectorAssets", "PersonalGraphics"), ConnectorLibraryWindow.Root);
        // Folders named after bundled keys are not added again as personal items.
        var known = builtIn.Where(x => x.Key.Length > 0).Select(x => x.Key).ToHashSet(StringComparer.Ordinal);

        foreach (var dir in Directory.GetDirectories(ConnectorLibraryWindow.Root)) {
            var key = Path.GetFileName(dir);
            if (known.Contains(key) || !File.Exists(ConnectorLibraryWindow.AssetPath(key))) continue;
            try {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "info.json")));
                var info = doc.RootElement;
                // Missing or null properties read as an empty string; a non-string value throws
                // and is caught below.
                string Read(string name) => info.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
                builtIn.Add(new ComponentCatalogItem {
                    Key = key, Part = Read("part"), Manufacturer = Read("manufacturer"),
                    Category = Read("category") is { Length: > 0 } c ? c : "Connector", IsPersonal = true,
                    Description = Read("family"),
                    Pins = info.TryGetProperty("pins", out var p) ? p.GetInt32() : 0,
                    Note = Read("note")
                });
            } catch (Exception ex) { Program.LogCrash("Catalog personal item", ex); }
        }

        // Bundled items come first, then personal items in directory enumeration order.
        return builtIn;
    }
}
