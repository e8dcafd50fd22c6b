/*
 * Lets the user recolour the parts of a CAD model and returns the edited colours to the caller
 * only when they apply them. Edits go to a copy of the materials loaded from the folder. Selecting
 * a part loads its colour into the hex box and the palette. Picking a palette entry writes the hex
 * box, and every hex change is parsed back into the selected part. Previews save another copy into
 * a temporary folder for this window, render a PNG on a background thread and show it. The
 * _loading flag keeps programmatic hex writes from counting as user edits, and _closed stops late
 * preview work after the window closes.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using SkiaSharp;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using AvaloniaApplication = Avalonia.Application;
using AvaloniaPoint = Avalonia.Point;
using AvaloniaSize = Avalonia.Size;
using Button = Avalonia.Controls.Button;
using Brushes = Avalonia.Media.Brushes;
using CheckBox = Avalonia.Controls.CheckBox;
using System.Threading.Tasks;

namespace ValmeLix;

public sealed class CadMaterialsWindow : Window
{
    /// <summary>
    /// Links a list row to its part by Id rather than by position, and ToString supplies the text
    /// the ListBox shows.
    /// </summary>
    private sealed record PartRow(int Id, string Text)
    {
        public override string ToString() => Text;
    }

    private sealed record Swatch(string Name, string Hex)
    {
        public override string ToString() => Name + "  " + Hex;
    }

    /// <summary>
    /// Hex values are uppercase like the output of Hex, so the exact string match in the selection
    /// handler can find them; a part colour not listed here leaves the palette with no selection.
    /// </summary>
    private static readonly Swatch[] Palette =
    [
        new("Nero plastica", "#282B2F"),
        new("Grigio", "#80868A"),
        new("Bianco", "#E8E8E3"),
        new("Rosso", "#C82D27"),
        new("Arancione", "#DE762B"),
        new("Giallo", "#D8C836"),
        new("Verde", "#76A65A"),
        new("Blu", "#326DAB"),
        new("Metallo", "#B9BEC3")
    ];

    /// <summary>
    /// Every edit changes this copy; the window saves nothing back to the folder and hands a
    /// further copy to the caller on apply.
    /// </summary>
    private readonly CadMaterials _draft;
    private readonly string _mesh;
    private readonly int _view;
    private readonly ListBox _parts = new() { Name = "CadMaterialParts", MinHeight = 160 };
    private readonly TextBox _hex = new() { Name = "CadMaterialHex", Width = 130, Watermark = "#RRGGBB" };
    private readonly TextBox _reference = new() { Name = "CadColorReference", Watermark = "Link del produttore, nome della foto o scheda tecnica" };
    private readonly CheckBox _verified = new() { Name = "CadColorsVerified", Content = "Ho confrontato questi colori con la fonte indicata" };
    private readonly CheckBox _highlight = new() { Name = "CadHighlightPart", Content = "Evidenzia la parte selezionata nell'anteprima" };
    private readonly Image _preview = new() { Stretch = Stretch.Uniform, Height = 300 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button _apply = new() { Name = "ApplyCadMaterials", Content = "APPLICA COLORI" };
    /// <summary>
    /// Holds the preview now on screen so it can be disposed when a newer one replaces it or the
    /// window closes.
    /// </summary>
    private Bitmap? _bitmap;
    /// <summary>
    /// True only while the selection handler writes the hex box and palette, so UpdateColor and the
    /// palette handler ignore those writes.
    /// </summary>
    private bool _loading;
    private bool _closed;
    /// <summary>
    /// Created on the first preview, reused by later ones and deleted when the window closes.
    /// </summary>
    private string? _scratch;

    public CadMaterialsWindow(string folder, int view)
    {
        _draft = CadMaterials.Load(folder).Copy();
        _mesh = Path.Combine(folder, "ColorMesh.fcm");
        _view = view;
        Title = "FC QUAMERIA | Colori del modello CAD";
        Width = 860; Height = 850; MinWidth = 660; MinHeight = 630;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var content = new StackPanel { Margin = new Thickness(22), Spacing = 12 };
        content.Children.Add(new TextBlock { Text = "COLORI DEL MODELLO", FontSize = 24, FontWeight = FontWeight.Bold });
        content.Children.Add(new TextBlock
        {
            Text = "Il colore reale non si ricava dalla geometria. Confronta le parti con una foto o una scheda del produttore. I colori del CAD e quelli scelti qui sono distinti dalla verifica sul prodotto.",
            TextWrapping = TextWrapping.Wrap
        });
        _reference.Text = _draft.Reference;
        _verified.IsChecked = _draft.UserVerified;
        content.Children.Add(_reference);
        content.Children.Add(_verified);
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("*,250") };
        // Numbers are shown one-based, so the part with Id 0 is listed as "Parte 1".
        _parts.ItemsSource = _draft.Parts.Select(p => new PartRow(p.Id, $"Parte {p.Id + 1}: {p.Name} · {(p.HasCadColor ? "colore nel CAD" : "colore assente")}")).ToArray();
        body.Children.Add(_parts);
        var inspector = new StackPanel { Margin = new Thickness(14, 0, 0, 0), Spacing = 10 };
        inspector.Children.Add(new TextBlock { Text = "Colore della parte" });
        var palette = new ComboBox { Name = "CadColorPalette", ItemsSource = Palette };
        inspector.Children.Add(palette);
        inspector.Children.Add(_hex);
        var reset = new Button { Content = "Ripristina colore del CAD" };
        inspector.Children.Add(reset);
        inspector.Children.Add(_highlight);
        Grid.SetColumn(inspector, 1);
        body.Children.Add(inspector);
        content.Children.Add(body);
        content.Children.Add(new Border { Background = new SolidColorBrush(Color.Parse("#F1F3F5")), Padding = new Thickness(18), Child = _preview });
        content.Children.Add(_status);
        var preview = new Button { Name = "PreviewCadMaterials", Content = "AGGIORNA ANTEPRIMA" };
        content.Children.Add(preview);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        buttons.Children.Add(_apply);
        var cancel = new Button { Content = "ANNULLA" };
        cancel.Click += (_, _) => Close();
        buttons.Children.Add(cancel);
        content.Children.Add(buttons);
        Content = new ScrollViewer { Content = content };

        _parts.SelectionChanged += (_, _) =>
        {
            var part = SelectedPart(); if (part is null) return;
            _loading = true;
            _hex.Text = Hex(part.Rgb);
            // For example, a part at "#C82D27" selects Rosso; any colour not in the palette sets
            // the selection to null.
            palette.SelectedItem = Palette.FirstOrDefault(c => c.Hex == _hex.Text);
            _loading = false;
            _status.Text = $"Parte {part.Id + 1}: {part.Name}. {part.Source}. Premi AGGIORNA ANTEPRIMA per controllare il risultato.";
        };
        // Writing _hex raises TextChanged, which runs UpdateColor and stores the swatch in the
        // part.
        palette.SelectionChanged += (_, _) => { if (!_loading && palette.SelectedItem is Swatch s) _hex.Text = s.Hex; };
        _hex.TextChanged += (_, _) => UpdateColor();
        reset.Click += (_, _) =>
        {
            var p = SelectedPart(); if (p is null) return;
            // ToArray gives the part its own array instead of sharing the one in OriginalRgb.
            p.Rgb = p.OriginalRgb.ToArray();
            p.Source = p.HasCadColor ? "Colori del file CAD" : "Antracite provvisorio: colore non presente nel CAD";
            // UpdateColor runs on this write, but Rgb already equals the parsed value, so the
            // Source set above is kept.
            _hex.Text = Hex(p.Rgb);
            _verified.IsChecked = false;
        };
        // The button stays disabled during a render so two previews never write preview.png at
        // once.
        preview.Click += async (_, _) => { preview.IsEnabled = false; try { await RefreshPreview(); } finally { if (!_closed) preview.IsEnabled = true; } };
        _apply.Click += (_, _) =>
        {
            if (!SKColor.TryParse(_hex.Text, out _)) return;
            // Colours can only be marked as verified when a non-blank source is given.
            if (_verified.IsChecked == true && string.IsNullOrWhiteSpace(_reference.Text)) { _status.Text = "Indica la fonte prima di segnare i colori come verificati."; return; }
            _draft.Reference = _reference.Text?.Trim() ?? "";
            _draft.UserVerified = _verified.IsChecked == true;
            Close(_draft.Copy());
        };
        // Selecting the first row runs the selection handler, which fills the hex box before the
        // first preview.
        _parts.SelectedIndex = 0;
        Opened += async (_, _) => await RefreshPreview();
        // _closed stops a preview still rendering from touching the detached image or status text.
        // The scratch folder goes with the window.
        Closed += (_, _) => { _closed = true; _preview.Source = null; _bitmap?.Dispose(); try { if (_scratch != null) Directory.Delete(_scratch, true); } catch { } };
    }

    /// <summary>
    /// Expects at least three components, for example [200, 45, 39] gives "#C82D27".
    /// </summary>
    private static string Hex(int[] rgb) => $"#{rgb[0]:X2}{rgb[1]:X2}{rgb[2]:X2}";
    private CadMaterialPart? SelectedPart() => _parts.SelectedItem is PartRow row ? _draft.Parts.FirstOrDefault(p => p.Id == row.Id) : null;
    private void UpdateColor()
    {
        if (_loading || SelectedPart() is not { } part) return;
        // TryParse also accepts alpha forms, so "#80C82D27" parses but is rejected by the alpha
        // check, while a short form like "#F00" parses as opaque and is accepted.
        var ok = SKColor.TryParse(_hex.Text, out var color) && color.Alpha == 255;
        _apply.IsEnabled = ok; if (!ok) { _status.Text = "Inserisci un colore #RRGGBB valido."; return; }
        int[] next = [color.Red, color.Green, color.Blue];
        // Only a real change marks the colour as user-chosen and clears the verification;
        // re-entering the same value keeps the part's Source.
        if (!part.Rgb.SequenceEqual(next)) { part.Rgb = next; part.Source = "Colore scelto dall'utente; confrontare con la fonte"; _verified.IsChecked = false; }
    }
    private async Task RefreshPreview()
    {
        if (_closed) return;
        try
        {
            _scratch ??= Path.Combine(Path.GetTempPath(), "FCMH_MATERIAL_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_scratch);
            // The render uses a copy, so the magenta highlight never reaches _draft.
            var draft = _draft.Copy();
            if (_highlight.IsChecked == true && SelectedPart() is { } selected) draft.Parts.Single(x => x.Id == selected.Id).Rgb = [220, 48, 177];
            draft.Save(_scratch);
            var mesh = Path.Combine(_scratch, "ColorMesh.fcm");
            // The mesh is copied only once; later previews reuse it.
            if (!File.Exists(mesh)) File.Copy(_mesh, mesh);
            var image = Path.Combine(_scratch, "preview.png");
            _status.Text = "Generazione anteprima in corso...";
            // Rendering on the thread pool keeps the window responsive; the colour passed is
            // 40,43,47, the same as the "Nero plastica" swatch #282B2F.
            await Task.Run(() => CadColorRenderer.Render(mesh, image, _view, new SKColor(40, 43, 47), 0, false, false));
            // The window may close while a render or read is awaited, so _closed is checked after
            // each await.
            if (_closed) return;
            // Reading every byte first means the PNG file is closed before the bitmap is decoded.
            using var stream = new MemoryStream(await File.ReadAllBytesAsync(image));
            if (_closed) return;
            var next = new Bitmap(stream);
            // The image gets the new bitmap before the old one is disposed, so it never shows a
            // disposed bitmap.
            _preview.Source = next; _bitmap?.Dispose(); _bitmap = next;
            _status.Text = _highlight.IsChecked == true ? "Il magenta serve a identificare la parte selezionata; non viene salvato nel modello." : "Anteprima dei colori scelti. Applica per aggiornare automaticamente tutte le viste.";
        }
        catch (Exception ex) { if (!_closed) _status.Text = "Anteprima non disponibile: " + ex.Message; }
    }
}
