/*
 * Imports a colour side view of a connector, lets the user fill in its part code, pin count,
 * manufacturer, family, view width and orientation, and saves the prepared image into the
 * connector library. ImportImage copies the chosen file into a temporary folder owned by the
 * window and points _source at it. RefreshPreview runs ConnectorImageAsset.Prepare on that source
 * with the current white-removal, turn and flip settings, then caches the bytes and shows them.
 * SaveImage writes those cached bytes and info.json under the library key and closes with that
 * key. When the window is opened for an existing key, LoadExisting fills the form and previews the
 * stored colour asset.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ValmeLix.Controls;

namespace ValmeLix;

public sealed class ConnectorImageWindow : Window
{
    /// <summary>
    /// Null for a new connector; otherwise this key is reused on save, so the existing folder and
    /// its info.json are updated in place.
    /// </summary>
    private readonly string? _existingKey;
    private readonly TextBox _part = new() { Watermark = "Codice articolo", Width = 230 };
    private readonly TextBox _manufacturer = new() { Watermark = "Costruttore", Width = 190 };
    private readonly TextBox _family = new() { Watermark = "Famiglia", Width = 190 };
    /// <summary>
    /// LoadExisting and SaveImage fall back to 2 when there is no value.
    /// </summary>
    private readonly NumericUpDown _pins = new() { Minimum = 1, Maximum = 256, Value = 2, FormatString = "0", Width = 100 };
    private readonly NumericUpDown _width = new() { Minimum = 0, Maximum = 300, Value = 0, FormatString = "0.##", Width = 130 };
    private readonly CheckBox _removeWhite = new() { Content = "Rendi trasparente lo sfondo bianco esterno" };
    private readonly Image _preview = new() { Stretch = Avalonia.Media.Stretch.Uniform, Margin = new Thickness(20) };
    private readonly TextBlock _info = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button _save = new() { Content = "SALVA E USA NEL DISEGNO", IsEnabled = false };
    /// <summary>
    /// Image that Prepare reads: either the stored colour asset or an imported temp copy; while it
    /// is null, RefreshPreview does nothing and save stays disabled.
    /// </summary>
    private string? _source;
    /// <summary>
    /// Created on the first import, shared by later imports and deleted recursively when the window
    /// closes.
    /// </summary>
    private string? _tempFolder;
    /// <summary>
    /// Bytes from the last successful Prepare, written unchanged on save so the file matches the
    /// preview; set to null on failure.
    /// </summary>
    private byte[]? _prepared;
    /// <summary>
    /// Net count of quarter turns, passed to Prepare without wrapping: three clicks on ↷ and one on
    /// ↶ leave 2.
    /// </summary>
    private int _turns;
    private bool _flipH;
    private bool _flipV;
    /// <summary>
    /// Kept so the replaced bitmap can be disposed after a new one is shown, and again on close.
    /// </summary>
    private Bitmap? _previewBitmap;

    public ConnectorImageWindow(string? existingKey = null)
    {
        _existingKey = existingKey;
        Title = existingKey is null ? "FC QUAMERIA | Nuova spina a colori" : "FC QUAMERIA | Grafica a colori della spina";
        Width = 740; Height = 800; MinWidth = 660; MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new StackPanel { Margin = new Thickness(22), Spacing = 12 };
        root.Children.Add(new TextBlock
        {
            Text = "SPINE GRAFICHE A COLORI", FontSize = 23, FontWeight = FontWeight.Bold
        });
        root.Children.Add(new TextBlock
        {
            Text = existingKey is null
                ? "Importa la vista laterale di una spina in PNG, JPG o WebP. Il colore originale viene mantenuto."
                : "Associa un'immagine a colori a questa spina. Le viste tecniche STEP/STL restano disponibili.",
            TextWrapping = TextWrapping.Wrap
        });

        var choose = new Button { Content = "SCEGLI IMMAGINE PNG / JPG / WEBP" };
        choose.Click += async (_, _) => await ImportImage();
        root.Children.Add(choose);

        var form = new WrapPanel { Orientation = Orientation.Horizontal };
        form.Children.Add(new StackPanel { Margin = new Thickness(0,0,16,0), Children = { new TextBlock { Text = "Codice articolo" }, _part } });
        form.Children.Add(new StackPanel { Children = { new TextBlock { Text = "Numero di vie" }, _pins } });
        root.Children.Add(form);
        var metadata = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        metadata.Children.Add(_manufacturer); metadata.Children.Add(_family);
        root.Children.Add(metadata);
        var width = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        width.Children.Add(new TextBlock { Text = "Larghezza della vista [mm]", VerticalAlignment = VerticalAlignment.Center });
        width.Children.Add(_width);
        root.Children.Add(width);
        root.Children.Add(new TextBlock
        {
            Text = "0 = dimensione grafica provvisoria. Inserisci la larghezza reale della vista per usare la scala del disegno.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DimGray
        });
        // Re-runs Prepare from the source file, so unticking the box brings back the white
        // background.
        _removeWhite.IsCheckedChanged += (_, _) => RefreshPreview();
        root.Children.Add(_removeWhite);

        var orientation = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // Each button changes the orientation state and then rebuilds the preview from the source,
        // so rotations and flips combine instead of applying to the previous preview.
        Button OrientationButton(string label, Action action)
        {
            var button = new Button { Content = label };
            button.Click += (_, _) => { action(); RefreshPreview(); };
            orientation.Children.Add(button);
            return button;
        }
        OrientationButton("↶ 90°", () => _turns--);
        OrientationButton("↷ 90°", () => _turns++);
        OrientationButton("Ribalta ↔", () => _flipH = !_flipH);
        OrientationButton("Ribalta ↕", () => _flipV = !_flipV);
        root.Children.Add(orientation);

        var border = new Border
        {
            Height = 300,
            Background = new SolidColorBrush(Color.Parse("#E8EDF2")),
            BorderBrush = new SolidColorBrush(Color.Parse("#CBD5DF")),
            BorderThickness = new Thickness(1),
            Child = _preview
        };
        root.Children.Add(border);
        root.Children.Add(_info);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        _save.Click += (_, _) => SaveImage();
        actions.Children.Add(_save);
        var cancel = new Button { Content = "Annulla" };
        // A null result means cancel; SaveImage closes with the saved key instead.
        cancel.Click += (_, _) => Close(null);
        actions.Children.Add(cancel);
        root.Children.Add(actions);
        root.Children.Add(new TextBlock
        {
            Text = "Nel disegno: trascina il cerchio arancione per ruotare. R = +15°, Shift+R = −15°, Alt+R = +1°. Imposta l'uscita dei cavi sul retro della spina.",
            TextWrapping = TextWrapping.Wrap
        });

        Content = new ScrollViewer { Content = root };
        // Runs after all controls exist, because it fills them and may call RefreshPreview.
        if (existingKey is not null) LoadExisting(existingKey);
        Closed += (_, _) =>
        {
            // The image is detached before its bitmap is disposed, so it never renders a disposed
            // bitmap; errors while deleting the temp folder are ignored.
            _preview.Source = null;
            _previewBitmap?.Dispose();
            try { if (_tempFolder is not null) Directory.Delete(_tempFolder, true); } catch { }
        };
    }

    private void LoadExisting(string key)
    {
        try
        {
            // A missing file, bad JSON or a non-object root throws here; the catch reports it, and
            // the fields keep whatever was already set.
            var node = JsonNode.Parse(File.ReadAllText(Path.Combine(ConnectorLibraryWindow.Root, key, "info.json")))!.AsObject();
            _part.Text = node["part"]?.GetValue<string>() ?? "";
            _manufacturer.Text = node["manufacturer"]?.GetValue<string>() ?? "";
            _family.Text = node["family"]?.GetValue<string>() ?? "";
            _pins.Value = node["pins"]?.GetValue<int>() ?? 2;
            _width.Value = (decimal)(node["imageWidthMm"]?.GetValue<double>() ?? 0);
            string source = ConnectorLibraryWindow.ColorAssetPath(key);
            // With no colour asset on disk, save stays disabled until an image is imported.
            if (File.Exists(source)) { _source = source; RefreshPreview(); }
        }
        catch (Exception ex) { _info.Text = "Scheda non leggibile: " + ex.Message; }
    }

    private async Task ImportImage()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Scegli una vista a colori della spina",
            AllowMultiple = false,
            FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Immagini") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp" } } }
        });
        // The user closed the picker without choosing a file.
        if (files.Count == 0) return;
        try
        {
            _tempFolder ??= Path.Combine(Path.GetTempPath(), "FCMH_IMAGE_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_tempFolder);
            // Every import writes a file of its own, so a failed import leaves the current source
            // intact.
            string file = Path.Combine(_tempFolder, "source_" + Guid.NewGuid().ToString("N") + Path.GetExtension(files[0].Name));
            await using (var input = await files[0].OpenReadAsync())
            {
                // Rejects a large seekable stream before copying; streams that can't seek skip
                // this check.
                if (input.CanSeek && input.Length > 30_000_000) throw new InvalidDataException("Immagine oltre 30 MB.");
                await using var output = File.Create(file);
                await input.CopyToAsync(output);
            }
            // Checks the copied file again, which also covers streams that can't seek.
            if (new FileInfo(file).Length > 30_000_000) throw new InvalidDataException("Immagine oltre 30 MB.");
            // Orientation is reset because it belonged to the previous image.
            _source = file; _turns = 0; _flipH = _flipV = false;
            // Fills the part code only when it is empty: "AB12.png" gives "AB12".
            if (string.IsNullOrWhiteSpace(_part.Text)) _part.Text = Path.GetFileNameWithoutExtension(files[0].Name);
            RefreshPreview();
        }
        catch (Exception ex) { _info.Text = "Importazione non riuscita: " + ex.Message; }
    }

    private void RefreshPreview()
    {
        if (_source is null) return;
        try
        {
            // Always prepared from the untouched source, so repeated refreshes never add up image
            // losses.
            _prepared = ConnectorImageAsset.Prepare(_source, _removeWhite.IsChecked == true, _turns, _flipH, _flipV);
            using var stream = new MemoryStream(_prepared);
            var bitmap = new Bitmap(stream);
            _preview.Source = bitmap;
            // The old bitmap is disposed only after the new one becomes the source.
            _previewBitmap?.Dispose();
            _previewBitmap = bitmap;
            _save.IsEnabled = true;
            _info.Text = "Colori originali mantenuti. I margini trasparenti sono rimossi automaticamente.";
        }
        catch (Exception ex) { _prepared = null; _save.IsEnabled = false; _info.Text = "Anteprima non disponibile: " + ex.Message; }
    }

    private void SaveImage()
    {
        string part = _part.Text?.Trim() ?? "";
        // After Trim, a part code of only whitespace counts as missing.
        if (_prepared is null || part.Length == 0) { _info.Text = "Scegli un'immagine e inserisci il codice articolo."; return; }
        try
        {
            // A new entry gets "IMG_" plus 32 hex digits.
            string key = _existingKey ?? "IMG_" + Guid.NewGuid().ToString("N");
            string folder = Path.Combine(ConnectorLibraryWindow.Root, key);
            Directory.CreateDirectory(folder);
            string infoPath = Path.Combine(folder, "info.json");
            // Merges into an existing info.json, so keys this method doesn't set are kept.
            var node = File.Exists(infoPath) ? JsonNode.Parse(File.ReadAllText(infoPath))!.AsObject() : new JsonObject();
            node["key"] = key; node["part"] = part; node["pins"] = (int)(_pins.Value ?? 2);
            node["manufacturer"] = _manufacturer.Text?.Trim() ?? ""; node["family"] = _family.Text?.Trim() ?? "";
            node["imageWidthMm"] = (double)(_width.Value ?? 0); node["imageSource"] = "COLOR.png";
            // Removes any colorRenderVersion entry now that the colour image has been replaced.
            node.Remove("colorRenderVersion");
            // Only IMG_ keys, which this method creates for new entries, are marked as
            // image-sourced and also get the bytes as their main asset; other keys only have their
            // colour asset replaced.
            if (key.StartsWith("IMG_", StringComparison.Ordinal)) node["sourceType"] = "image";
            File.WriteAllBytes(ConnectorLibraryWindow.ColorAssetPath(key), _prepared);
            if (key.StartsWith("IMG_", StringComparison.Ordinal)) File.WriteAllBytes(ConnectorLibraryWindow.AssetPath(key), _prepared);
            // info.json is written after the image files, so a failed image write leaves the old
            // record unchanged.
            File.WriteAllText(infoPath, node.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            // Tells the canvas to drop any cached picture for this key, so the drawing shows the
            // new image.
            HarnessCanvas.InvalidateConnectorImage(key);
            Close(key);
        }
        catch (Exception ex) { _info.Text = "Salvataggio non riuscito: " + ex.Message; Program.LogCrash("Connector image save", ex); }
    }
}
