/*
 * Shows a filterable catalogue of components as a grid of cards and returns the chosen item as the
 * dialog result. The constructor loads the catalogue once into _items, optionally limited to the
 * given categories. It then builds the filter row, the card list and the right-hand preview, and
 * wires each filter control to Filter. Filter rebuilds the list and selects its first entry, which
 * raises SelectionChanged and so drives PreviewSelection. Card thumbnails are cached by file path
 * for the window's lifetime, while the single large preview bitmap is replaced on each selection;
 * both are disposed when the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.Text.Json;
using System.Linq;

namespace ValmeLix;

public sealed class ComponentCatalogWindow : Window
{
    /// <summary>
    /// Starts empty and stays empty if loading fails, so the filters and the list still build with
    /// no entries.
    /// </summary>
    private readonly List<ComponentCatalogItem> _items = [];
    /// <summary>
    /// Thumbnail cache keyed by image file path, so repeated filtering reuses decoded bitmaps
    /// instead of reading the files again; the Closed handler disposes every entry.
    /// </summary>
    private readonly Dictionary<string, Bitmap> _thumbnails = [];
    private readonly ListBox _list = new();
    private readonly TextBox _search = new() { Watermark = "Cerca codice, descrizione o produttore…", MinWidth = 330 };
    private readonly ComboBox _category = new() { MinWidth = 190 };
    private readonly ComboBox _manufacturer = new() { MinWidth = 200 };
    private readonly CheckBox _personalOnly = new() { Content = "Solo i miei componenti" };
    private readonly TextBlock _count = new();
    private readonly TextBlock _details = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _part = new() { FontSize = 21, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap };
    private readonly Image _preview = new() { Height = 240, Stretch = Stretch.Uniform };
    private readonly Border _materialPreview = new() { Height = 150, IsVisible = false };
    private readonly Button _insert = new() { Content = "INSERISCI NEL DISEGNO", IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Full-size bitmap for the current selection only; PreviewSelection disposes it before loading
    /// the next one.
    /// </summary>
    private Bitmap? _previewBitmap;
    /// <summary>
    /// Null means no category restriction; when set, it also hides the personal import button.
    /// </summary>
    private readonly HashSet<string>? _allowedCategories;

    public ComponentCatalogWindow(params string[] categories)
    {
        // With no arguments every category is allowed; otherwise names are matched ordinally,
        // case-sensitive, against each item's Category.
        _allowedCategories = categories.Length > 0
            ? categories.ToHashSet(StringComparer.Ordinal)
            : null;

        Title = "FC QUAMERIA | Catalogo spine, soffietti e guaine";
        Width = 1120;
        Height = 790;
        MinWidth = 900;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        try
        {
            // On failure the error text stays in the details pane, and Filter keeps it there
            // because it only overwrites the details when _items is not empty.
            _items = ComponentCatalog.Load()
                .Where(x => _allowedCategories is null || _allowedCategories.Contains(x.Category))
                .ToList();
        }
        catch (Exception ex)
        {
            _details.Text = "Caricamento catalogo: " + ex.Message;
            Program.LogCrash("Component catalog", ex);
        }

        var root = new DockPanel { Margin = new Thickness(20), LastChildFill = true };
        var top = new StackPanel { Spacing = 12, Margin = new Thickness(0, 0, 0, 14) };
        top.Children.Add(new TextBlock { Text = "LIBRERIA COMPONENTI", FontSize = 25, FontWeight = FontWeight.Bold });
        top.Children.Add(new TextBlock
        {
            Text = "Spine, soffietti e adattatori con le immagini originali della libreria. Disponibili anche senza connessione.",
            TextWrapping = TextWrapping.Wrap
        });
        var filters = new WrapPanel { Orientation = Orientation.Horizontal };
        // The first entry is the "all" sentinel that Filter compares by exact text, so the two
        // strings must stay identical. The options use CategoryLabel, while the constructor's
        // restriction uses Category.
        _category.ItemsSource = new[] { "Tutte le categorie" }
            .Concat(_items.Select(x => x.CategoryLabel).Distinct().Order())
            .ToArray();
        // Empty manufacturer names are left out of the options, but such items still appear under
        // the "all" entry.
        _manufacturer.ItemsSource = new[] { "Tutti i produttori" }
            .Concat(_items.Select(x => x.Manufacturer).Where(x => x.Length > 0).Distinct().Order())
            .ToArray();
        // Set before the SelectionChanged handlers are attached, so no filtering runs until the
        // explicit Filter call at the end of the constructor.
        _category.SelectedIndex = _manufacturer.SelectedIndex = 0;
        filters.Children.Add(_search);
        filters.Children.Add(_category);
        filters.Children.Add(_manufacturer);
        foreach (var filter in filters.Children) filter.Margin = new Thickness(0, 0, 10, 5);
        top.Children.Add(filters);
        top.Children.Add(_personalOnly);
        top.Children.Add(_count);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        var bottom = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 12, 0, 0) };
        var importButton = new Button { Content = "IMPORTA CAD / IMMAGINE PERSONALE" };
        importButton.Click += async (_, _) =>
        {
            // The import dialog yields a folder key under ConnectorLibraryWindow.Root. This window
            // then closes at once with a new item built from that folder's info.json, using the
            // key as the part name when "part" is null.
            if (await new ConnectorLibraryWindow().ShowDialog<string?>(this) is { } imported)
            {
                using var meta = JsonDocument.Parse(File.ReadAllText(
                    Path.Combine(ConnectorLibraryWindow.Root, imported, "info.json")));
                Close(new ComponentCatalogItem
                {
                    Key = imported,
                    Part = meta.RootElement.GetProperty("part").GetString() ?? imported,
                    Pins = meta.RootElement.GetProperty("pins").GetInt32()
                });
            }
        };
        var close = new Button { Content = "Chiudi" };
        // A null result tells the caller that nothing was chosen.
        close.Click += (_, _) => Close(null);
        // Importing is offered only in the unrestricted catalogue.
        if (_allowedCategories is null) bottom.Children.Add(importButton);
        bottom.Children.Add(close);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        var preview = new StackPanel { Width = 300, Spacing = 16, Margin = new Thickness(18, 0, 0, 0) };
        preview.Children.Add(_part);
        preview.Children.Add(_preview);
        preview.Children.Add(_materialPreview);
        preview.Children.Add(_details);
        preview.Children.Add(_insert);
        DockPanel.SetDock(preview, Dock.Right);
        root.Children.Add(new ScrollViewer { Content = preview, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        // The dock must be set on the ScrollViewer, because it is the DockPanel's direct child.
        DockPanel.SetDock(root.Children[^1], Dock.Right);

        _list.ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });
        // Recycling is enabled, so a card control may be reused for another item; Card builds a
        // fresh panel each time it is called.
        _list.ItemTemplate = new FuncDataTemplate<ComponentCatalogItem>((item, _) => Card(item), true);
        _list.SelectionChanged += (_, _) => PreviewSelection();
        // Added last so that LastChildFill gives the list all the space left between the top,
        // bottom and right panels.
        root.Children.Add(_list);
        Content = root;

        _search.TextChanged += (_, _) => Filter();
        _category.SelectionChanged += (_, _) => Filter();
        _manufacturer.SelectionChanged += (_, _) => Filter();
        _personalOnly.IsCheckedChanged += (_, _) => Filter();
        _insert.Click += (_, _) =>
        {
            // The button is disabled for items that cannot be inserted, but CanInsert is checked
            // again here before the item is returned.
            if (_list.SelectedItem is ComponentCatalogItem item && item.CanInsert) Close(item);
        };
        Closed += (_, _) =>
        {
            // Disposes the preview and every cached thumbnail, since this window created them.
            _previewBitmap?.Dispose();
            foreach (var bitmap in _thumbnails.Values) bitmap.Dispose();
        };
        // Fills the list and the preview for the initial, unfiltered state.
        Filter();
    }

    /// <summary>
    /// Builds one card of fixed 185-pixel width: an image, a material swatch or a placeholder, then
    /// the part, the detail and an optional personal marker.
    /// </summary>
    private Control Card(ComponentCatalogItem item)
    {
        var panel = new StackPanel { Width = 185, Spacing = 7, Margin = new Thickness(8) };
        if (item.HasImage)
        {
            // The colour asset is used when its file exists; otherwise the default asset path is
            // used. PreviewSelection applies the same rule.
            var path = File.Exists(ConnectorLibraryWindow.ColorAssetPath(item.Key))
                ? ConnectorLibraryWindow.ColorAssetPath(item.Key)
                : ConnectorLibraryWindow.AssetPath(item.Key);
            if (!_thumbnails.TryGetValue(path, out var bitmap))
            {
                using var stream = File.OpenRead(path);
                // Decoded at the card width, so a large source image is kept in memory only at
                // thumbnail size.
                bitmap = Bitmap.DecodeToWidth(stream, 185, BitmapInterpolationMode.HighQuality);
                _thumbnails[path] = bitmap;
            }
            panel.Children.Add(new Image { Source = bitmap, Height = 92, Stretch = Stretch.Uniform });
        }
        else
            panel.Children.Add(item.Category is "Covering" or "Heat Shrink" or "Label" or "Splice"
                ? MaterialSwatch(item, 92)
                : new TextBlock { Text = "Scheda senza immagine", Height = 92, VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = item.Part, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = item.Detail, FontSize = 11, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap });
        if (item.IsPersonal)
            panel.Children.Add(new TextBlock { Text = "Il mio componente", FontSize = 11, Foreground = Brushes.DarkOrange });
        return panel;
    }

    /// <summary>
    /// Applies all active filters together, then orders the result with image items first and then
    /// by part code. For example, a search for "abc" matches a part "XABC-1", because part,
    /// manufacturer and description are joined and searched without regard to case.
    /// </summary>
    private void Filter()
    {
        var search = _search.Text?.Trim() ?? "";
        var category = _category.SelectedItem as string ?? "Tutte le categorie";
        var manufacturer = _manufacturer.SelectedItem as string ?? "Tutti i produttori";
        var filtered = _items.Where(x =>
                (_personalOnly.IsChecked != true || x.IsPersonal) &&
                (category == "Tutte le categorie" || x.CategoryLabel == category) &&
                (manufacturer == "Tutti i produttori" || x.Manufacturer == manufacturer) &&
                (search.Length == 0 || $"{x.Part} {x.Manufacturer} {x.Description}".Contains(search, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(x => x.HasImage)
            .ThenBy(x => x.Part)
            .ToArray();
        _list.ItemsSource = filtered;
        _count.Text = $"{filtered.Length} articoli · {filtered.Count(x => x.HasImage)} con immagine";
        // Selecting the first row raises SelectionChanged, which refreshes the preview. The else
        // branch clears the preview directly, because an empty list gives no selection event that
        // would describe it.
        if (filtered.Length > 0) _list.SelectedIndex = 0;
        else
        {
            _insert.IsEnabled = false;
            _part.Text = "Nessun risultato";
            _preview.Source = null;
            _materialPreview.IsVisible = false;
            // An empty catalogue keeps its load error in the details.
            if (_items.Count > 0) _details.Text = "Prova un altro codice o modifica i filtri.";
        }
    }

    /// <summary>
    /// Updates the right-hand panel for the selected item; a null selection, such as while
    /// ItemsSource is being replaced, leaves the panel unchanged.
    /// </summary>
    private void PreviewSelection()
    {
        if (_list.SelectedItem is not ComponentCatalogItem item) return;
        _preview.IsVisible = item.HasImage;
        // The swatch appears only for items that have no image but can still be inserted, and it
        // is rebuilt at preview height.
        _materialPreview.IsVisible = !item.HasImage && item.CanInsert;
        if (_materialPreview.IsVisible) _materialPreview.Child = MaterialSwatch(item, 140);
        _preview.Source = null;
        // The previous full-size bitmap is disposed before the new one is assigned, so only one
        // preview image is held at a time.
        _previewBitmap?.Dispose();
        _previewBitmap = null;
        _part.Text = item.Part;
        _details.Text = item.Detail + "\n\n" + item.Description + (item.Note.Length > 0 ? "\n\n" + item.Note : "");
        if (item.HasImage)
        {
            var path = File.Exists(ConnectorLibraryWindow.ColorAssetPath(item.Key))
                ? ConnectorLibraryWindow.ColorAssetPath(item.Key)
                : ConnectorLibraryWindow.AssetPath(item.Key);
            // Loaded at full resolution and not cached, unlike the card thumbnails.
            _preview.Source = _previewBitmap = new Bitmap(path);
            _details.Text += item.IsPersonal
                ? "\n\nVista ricavata dal CAD personale. Scala e punto di uscita conservati; il colore del corpo è nero."
                : "\n\nScala grafica regolabile. Le immagini non contengono quote fisiche.";
        }
        else
        {
            _details.Text += item.Category switch
            {
                "Covering" => "\n\nCopertura grafica sul tratto selezionato con il codice stampato lungo la curva.",
                "Heat Shrink" => "\n\nSpezzone termorestringente applicabile sul tratto selezionato.",
                "Label" => "\n\nEtichetta con testo personalizzato, bianca o gialla, applicabile sul cavo.",
                "Splice" => "\n\nGiunzione elettrica assegnabile nel Pinout Editor.",
                _ => "\n\nLa libreria di origine non include un'immagine per questo articolo."
            };
        }
        // The button text states what inserting does for the category, while whether it is enabled
        // depends only on CanInsert.
        _insert.Content = item.Category switch
        {
            "Covering" => "APPLICA COPERTURA",
            "Heat Shrink" => "APPLICA SPEZZONE",
            "Label" => "PERSONALIZZA ETICHETTA",
            "Splice" => "CREA GIUNZIONE",
            _ => "INSERISCI NEL DISEGNO"
        };
        _insert.IsEnabled = item.CanInsert;
    }

    /// <summary>
    /// Draws a material strip inside a border of the requested height. Labels get a flat rectangle
    /// with placeholder text and a background chosen by whether the description contains "white";
    /// every other category gets a dark rounded strip showing the part code.
    /// </summary>
    private static Control MaterialSwatch(ComponentCatalogItem item, double height)
    {
        var isLabel = item.Category == "Label";
        var white = item.Description.Contains("white", StringComparison.OrdinalIgnoreCase);
        var background = isLabel ? (white ? "#FAFAF6" : "#FFE15C") : "#171717";
        return new Border
        {
            Height = height,
            Child = new Border
            {
                Height = isLabel ? 35 : 30,
                Margin = new Thickness(6),
                Padding = new Thickness(9, 4),
                Background = new SolidColorBrush(Color.Parse(background)),
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(isLabel ? 2 : 8),
                Child = new TextBlock
                {
                    Text = isLabel ? "TESTO PERSONALIZZATO" : item.Part,
                    Foreground = isLabel ? Brushes.Black : Brushes.LightGray,
                    FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            },
            VerticalAlignment = VerticalAlignment.Center
        };
    }
}
