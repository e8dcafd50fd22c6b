using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ValmeLix.Controls;
using ValmeLix.Models;

namespace ValmeLix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Filter and unit choices live on the window rather than in the built tabs, so they persist
    /// when RefreshDocumentTab replaces the tab content.
    /// </summary>
    bool _sheetCentimeters = false;
    string? _sheetSearch, _materialSearch, _materialCategory;
    bool _materialOnlyMissing;
    readonly HarnessCanvas _canvas;
    readonly StackPanel _props;
    readonly TextBlock _status;
    readonly TabControl _tabs;
    readonly Grid _workspace;
    Border? _startupPanel;
    HarnessProject _project;
    string? _filePath;
    bool _savingProject;
    bool _diagramDialogOpening;
    readonly Stack<string> _undo;
    readonly Stack<string> _redo;
    const int HistoryLimit = 60;
    bool _restoring;
    bool _pinoutOpening;
    bool _updatingProperties;
    object? _propertiesSelection;
    int _propertyGeneration;
    HarnessNode? _copiedConnector;
    int _pasteCount;
    string? _wiringSelectedConnectorId;
    bool _wiringOnlyUsed;
    TextBlock? _headerProject;
    TextBlock? _headerRevision;
    TextBlock? _footerVersion;
    readonly SolidColorBrush _fcOrange;
    readonly SolidColorBrush _fcNavy;
    readonly SolidColorBrush _fcMuted;
    HarnessProject? _document;
    readonly StackPanel _harnessTabs;
    string? _harnessTabsSignature;
    bool _exportingPdf;
    readonly Dictionary<EditorTool, Button> _studioTools;
    readonly Dictionary<string, bool> _studioPropertyGroups;
    TextBlock? _studioHarness;
    readonly Border _updateBanner;
    DownloadedUpdate? _readyUpdate;
    bool _checkingUpdate;
    bool _installingUpdate;
    readonly CancellationTokenSource _updateCancellation;

    void RefreshDocumentTab()
    {
        // Indices 2 and 3 are the construction sheet and the bill of materials. With any other tab
        // count they would not point at those tabs, so nothing is rebuilt. Only the tab on screen
        // is recreated, and it rereads the project and the filter fields.
        if (_tabs.Items.Count != 4) return;
        if (_tabs.SelectedIndex == 2) ((TabItem)_tabs.Items[2]!).Content = MakeWireList();
        if (_tabs.SelectedIndex == 3) ((TabItem)_tabs.Items[3]!).Content = MakeBom();
    }
    /// <summary>
    /// Group names not listed here get a white fill. A new brush is created on every call.
    /// </summary>
    static IBrush SheetGroupBrush(string group) => new SolidColorBrush(Color.Parse(group switch { "Masse sensori" or "Masse" => "#E5D5FB", "Masse potenza" => "#BEE9D1", "Riferimenti / alimentazioni" => "#FFE4A1", "Iniettori" => "#BCE8F8", "Reti dati" => "#DCE5FC", _ => "#FFFFFF" }));
    static TextBlock SheetText(string text, double size = 12, bool bold = false) => new() { Text = text, FontSize = size, Foreground = SheetInk, FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Cells draw only their right and bottom edges, so neighbouring cells never double a line. The
    /// table host's left border closes the outer edge.
    /// </summary>
    static Border SheetCell(Control child, IBrush? background, int column, int row) => new() { Child = child, Background = background, Padding = new(9, 8), BorderBrush = SheetLine, BorderThickness = new(0, 0, 1, 1), [Grid.ColumnProperty] = column, [Grid.RowProperty] = row };
    static StackPanel SheetField(string label, Control input) => new() { Spacing = 5, Margin = new(0, 0, 12, 8), Children = { new TextBlock { Text = label, FontSize = 12, Foreground = SheetMuted }, input } };
    static Button DocumentButton(string label, string name) => new() { Content = label, Name = name, Padding = new(12, 8), Foreground = SheetInk, Background = Brushes.White, BorderBrush = SheetLine, BorderThickness = new(1) };
    Control MakeWireList()
    {
        var page = new StackPanel { Margin = new(20), Spacing = 13, Name = "ConstructionSheets" };
        // The selector items are built from this list in the same order, so it maps SelectedIndex
        // back to a connector. Every handler below indexes it that way.
        var connectors = _project.Nodes.Where(n => n.Kind == NodeKind.Connector).OrderBy(SectionRank).ThenBy(n => n.Name).ToList();
        // With no connectors only a prompt is shown and no handlers are attached, since each of
        // them indexes the connector list.
        if (connectors.Count == 0)
        {
            page.Children.Add(SheetText("SCHEDE DI CABLAGGIO", 22, true));
            page.Children.Add(SheetText("Inserisci una spina nella pagina 01 o 02 e compila il suo pinout: qui apparirà la scheda di costruzione."));
            return StudioTheme.LightSurface(new ScrollViewer { Content = page });
        }
        // The selection is remembered by connector Id, compared ignoring case, because indices can
        // shift between rebuilds. An unknown or null Id falls back to the first connector.
        int selectedIndex = connectors.FindIndex(n => string.Equals(n.Id, _wiringSelectedConnectorId, StringComparison.OrdinalIgnoreCase));
        if (selectedIndex < 0) selectedIndex = 0;
        var selector = new ComboBox { Name = "SheetConnector", Width = 305, ItemsSource = connectors.Select(n => $"{n.Name} · {n.PinCount} vie").ToArray(), SelectedIndex = selectedIndex };
        // Item 0 is centimetres and item 1 is millimetres, and both this index and the handler
        // rely on that order. Millimetres start selected because the field defaults to false.
        var units = new ComboBox { Name = "SheetUnits", Width = 135, ItemsSource = new[] { "Centimetri", "Millimetri" }, SelectedIndex = _sheetCentimeters ? 0 : 1 };
        var used = new CheckBox { Name = "SheetOnlyUsed", Content = "Solo pin utilizzati", IsChecked = _wiringOnlyUsed, Margin = new(0, 16, 12, 8) };
        var editPinout = DocumentButton("Modifica pinout", "SheetEditPinout"); editPinout.Margin = new(0, 15, 8, 8);
        var allowance = DocumentButton("Scorte…", "SheetAllowance"); allowance.Margin = new(0, 15, 8, 8);
        var export = DocumentButton("Esporta scheda CSV", "SheetExport"); export.Margin = new(0, 15, 0, 8);
        var exportPdf = DocumentButton("Esporta PDF", "SheetExportPdf"); exportPdf.Margin = new(8, 15, 0, 8);
        var controls = new WrapPanel();
        controls.Children.Add(SheetField("Spina", selector)); controls.Children.Add(SheetField("Lunghezze", units)); controls.Children.Add(used); controls.Children.Add(editPinout); controls.Children.Add(allowance); controls.Children.Add(export); controls.Children.Add(exportPdf);
        page.Children.Add(StudioTheme.FoldToolbar(controls, "Opzioni scheda", "SheetConnector", "SheetEditPinout", "SheetExportPdf"));
        var sheet = new StackPanel();
        var titleBox = new Border { Padding = new(16), BorderBrush = SheetLine, BorderThickness = new(1), Background = Brushes.White };
        sheet.Children.Add(titleBox);
        var search = new TextBox { Name = "SheetSearch", Watermark = "Cerca funzione, nota, spina o ID filo…", Text = _sheetSearch };
        var count = new TextBlock { Name = "SheetCount", FontSize = 12, Foreground = SheetMuted, VerticalAlignment = VerticalAlignment.Center, Margin = new(12, 0, 0, 0), TextWrapping = TextWrapping.Wrap };
        var searchBar = new Grid { ColumnDefinitions = new("2*,1*"), Margin = new(12) };
        searchBar.Children.Add(search); Grid.SetColumn(count, 1); searchBar.Children.Add(count);
        sheet.Children.Add(new Border { Child = searchBar, Background = Brushes.White, BorderBrush = SheetLine, BorderThickness = new(1, 0, 1, 0) });
        var tableHost = new Border { BorderBrush = SheetLine, BorderThickness = new(1, 0, 0, 0) };
        sheet.Children.Add(tableHost);
        var legend = new WrapPanel { Margin = new(12, 9) };
        sheet.Children.Add(new Border { Child = legend, Background = Brushes.White, BorderBrush = SheetLine, BorderThickness = new(1, 0, 1, 1) });
        page.Children.Add(sheet);
        page.Children.Add(new TextBlock { Text = "Dati aggiornati dal pinout · tagli comprensivi della scorta, arrotondati ai 10 mm superiori · ≈ AWG stimato quando il pinout non lo specifica.", Foreground = SheetMuted, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        // Cut lengths are computed once per build of the tab, so a change to the wires shows only
        // after the tab is built again.
        var cuts = _project.Wires.ToDictionary(w => w, w => CableCalculator.Length(_project, w));
        var visible = new List<HarnessSheetRow>();
        // Each handler stores its choice in a window field before rendering, so the choice
        // survives when the tab content is replaced.
        selector.SelectionChanged += (_, _) => { _wiringSelectedConnectorId = connectors[selector.SelectedIndex].Id; Render(); };
        units.SelectionChanged += (_, _) => { _sheetCentimeters = units.SelectedIndex == 0; Render(); };
        used.IsCheckedChanged += (_, _) => { _wiringOnlyUsed = used.IsChecked == true; Render(); };
        search.TextChanged += (_, _) => { _sheetSearch = search.Text; Render(); };
        // Storing the Id first makes the sheet reopen on the same connector after the pinout has
        // been edited.
        editPinout.Click += (_, _) => { _wiringSelectedConnectorId = connectors[selector.SelectedIndex].Id; _tabs.SelectedIndex = 0; SelectOnly(connectors[selector.SelectedIndex]); FocusSelectedConnectorPinout(); };
        allowance.Click += (_, _) => SetCableAllowance();
        exportPdf.Click += async (_, _) => await ExportWiringPdfAsync();
        // The CSV is built from the visible list captured here, not from every wire in the
        // project. A cancelled picker returns null, and then nothing is written.
        export.Click += async (_, _) => { var file = await TopLevel.GetTopLevel(this)!.StorageProvider.SaveFilePickerAsync(new() { Title = "Esporta scheda di cablaggio", SuggestedFileName = "scheda-di-cablaggio-attuale.csv" }); if (file != null) { await using var writer = new StreamWriter(await file.OpenWriteAsync()); await writer.WriteAsync(HarnessDocuments.WireCsv(_project, connectors[selector.SelectedIndex].Id, visible)); } };
        Render();
        // Avalonia's ScrollViewer disables horizontal scrolling by default. Without Auto, a wide
        // table would be squeezed to the window width.
        return StudioTheme.LightSurface(new ScrollViewer { Content = page, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto });
    }
    Control MakeBom()
    {
        var page = new StackPanel { Name = "MaterialsPage", Margin = new(20), Spacing = 13 };
        page.Children.Add(SheetText("MATERIALI NECESSARI", 23, true));
        page.Children.Add(new TextBlock { Text = "Distinta raggruppata per articolo o specifica · quantità del progetto", Foreground = SheetMuted });
        var all = HarnessDocuments.Materials(_project);
        var search = new TextBox { Name = "MaterialSearch", Text = _materialSearch, Width = 370, Watermark = "Cerca codice, materiale o riferimento…" };
        // The catch-all entry stays at index 0, and the real categories follow in first-seen order
        // with duplicates removed.
        var categories = new[] { "Tutte le categorie" }.Concat(all.Select(m => m.Category).Distinct()).ToArray();
        // A stored category the project no longer has, or null on the first build, resets to the
        // catch-all, so the combo box never selects a value missing from its items.
        if (!categories.Contains(_materialCategory)) _materialCategory = categories[0];
        var category = new ComboBox { Name = "MaterialCategory", Width = 220, ItemsSource = categories, SelectedItem = _materialCategory };
        var missing = new CheckBox { Name = "MaterialOnlyMissing", Content = "Solo da completare", IsChecked = _materialOnlyMissing, Margin = new(0, 16, 12, 8) };
        var export = DocumentButton("Esporta distinta CSV", "MaterialExport"); export.Margin = new(0, 15, 0, 8);
        var exportPdf = DocumentButton("Esporta PDF", "MaterialExportPdf"); exportPdf.Margin = new(8, 15, 0, 8);
        ToolTip.SetTip(export, "Esporta le righe visibili con i filtri attuali, con codici, quantità e riferimenti.");
        var controls = new WrapPanel();
        controls.Children.Add(SheetField("Cerca", search)); controls.Children.Add(SheetField("Categoria", category)); controls.Children.Add(missing); controls.Children.Add(export); controls.Children.Add(exportPdf);
        page.Children.Add(StudioTheme.FoldToolbar(controls, "Opzioni distinta", "MaterialSearch", "MaterialExportPdf"));
        var count = new TextBlock { Name = "MaterialCount", FontSize = 13, Foreground = SheetMuted }; page.Children.Add(count);
        var body = new Border { BorderBrush = SheetLine, BorderThickness = new(1, 1, 0, 0) }; page.Children.Add(body);
        var details = new Border { Name = "MaterialDetail", IsVisible = false, Padding = new(15), Background = Brushes.White, BorderBrush = _fcOrange, BorderThickness = new(0, 2, 0, 0) };
        page.Children.Add(details);
        page.Children.Add(new TextBlock { Text = "Clicca un articolo per vedere dove viene usato. Le quantità mancanti restano DA DEFINIRE; i totali dei fili includono le scorte di taglio.", Foreground = SheetMuted, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        var visible = new List<HarnessMaterialRow>();
        search.TextChanged += (_, _) => { _materialSearch = search.Text; Render(); };
        // A cleared selection falls back to the catch-all instead of storing null.
        category.SelectionChanged += (_, _) => { _materialCategory = (string?)category.SelectedItem ?? categories[0]; Render(); };
        missing.IsCheckedChanged += (_, _) => { _materialOnlyMissing = missing.IsChecked == true; Render(); };
        exportPdf.Click += async (_, _) => await ExportMaterialsPdfAsync();
        // The export writes the captured visible list, not the full materials set, matching the
        // tooltip on the button.
        export.Click += async (_, _) => { var file = await TopLevel.GetTopLevel(this)!.StorageProvider.SaveFilePickerAsync(new() { Title = "Esporta materiali", SuggestedFileName = "distinta-dei-materiali-attuale.csv" }); if (file != null) { await using var writer = new StreamWriter(await file.OpenWriteAsync()); await writer.WriteAsync(HarnessDocuments.MaterialCsv(_project, visible)); } };
        Render();
        return StudioTheme.LightSurface(new ScrollViewer { Content = page, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto });
    }
}
