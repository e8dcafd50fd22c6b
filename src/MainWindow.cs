/*
 * Builds two document pages from the harness project: a construction sheet for one connector at a
 * time and a bill of materials. Each builder creates its fixed controls once and then defines a
 * local Render closure that rebuilds the table from the current filters. Control handlers write
 * the filter into window fields before calling Render, so a rebuilt page starts from the same
 * selection, units, search and checkboxes. Export handlers read the `visible` list that Render
 * last assigned, so they export exactly the rows on screen. RefreshDocumentTab rebuilds whichever
 * of the two pages is currently selected.
 */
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
    /// False means the sheet shows cut lengths in millimetres; the units combo maps index 0 to
    /// centimetres and index 1 to millimetres.
    /// </summary>
    bool _sheetCentimeters = false;
    /// <summary>
    /// Search text and chosen category are kept here rather than in the controls, so they survive
    /// each rebuild of the page.
    /// </summary>
    string? _sheetSearch, _materialSearch, _materialCategory;
    bool _materialOnlyMissing;
    readonly TextBlock _status = new();
    readonly Grid _workspace = new();
    Border? _startupPanel;
    string? _filePath;
    bool _savingProject;
    bool _diagramDialogOpening;
    readonly Stack<string> _undo = new();
    readonly Stack<string> _redo = new();
    const int HistoryLimit = 60;
    bool _restoring;
    bool _pinoutOpening;
    bool _updatingProperties;
    object? _propertiesSelection;
    int _propertyGeneration;
    HarnessNode? _copiedConnector;
    int _pasteCount;
    /// <summary>
    /// Connector shown on the wiring sheet, matched case-insensitively; when it matches no
    /// connector the sheet falls back to the first one.
    /// </summary>
    string? _wiringSelectedConnectorId;
    bool _wiringOnlyUsed;
    TextBlock? _footerVersion;
    readonly SolidColorBrush _fcOrange = new(Color.Parse("#FF7900"));
    readonly SolidColorBrush _fcNavy = new(Color.Parse("#1B222C"));
    readonly SolidColorBrush _fcMuted = new(Color.Parse("#6B7785"));
    HarnessProject? _document;
    readonly StackPanel _harnessTabs = new() { Orientation = Orientation.Horizontal };
    string? _harnessTabsSignature;
    bool _exportingPdf;
    readonly Border _updateBanner = new() { IsVisible = false };
    DownloadedUpdate? _readyUpdate;
    bool _checkingUpdate;
    bool _installingUpdate;
    readonly CancellationTokenSource _updateCancellation = new();

    /// <summary>
    /// Replaces the content of the selected document tab so it reflects the current project; stored
    /// filter fields carry the user's choices into the new page.
    /// </summary>
    void RefreshDocumentTab()
    {
        // Only the four-tab layout is handled: index 2 holds the wiring sheet and index 3 the
        // materials; any other selection leaves every tab unchanged.
        if (_tabs.Items.Count != 4) return;
        if (_tabs.SelectedIndex == 2) ((TabItem)_tabs.Items[2]!).Content = MakeWireList();
        if (_tabs.SelectedIndex == 3) ((TabItem)_tabs.Items[3]!).Content = MakeBom();
    }
    /// <summary>
    /// Known function groups map to fixed pastel row colours, with "Masse sensori" and "Masse"
    /// sharing one; any other group name, including an empty one, gets white.
    /// </summary>
    static IBrush SheetGroupBrush(string group) => new SolidColorBrush(Color.Parse(group switch { "Masse sensori" or "Masse" => "#E5D5FB", "Masse potenza" => "#BEE9D1", "Riferimenti / alimentazioni" => "#FFE4A1", "Iniettori" => "#BCE8F8", "Reti dati" => "#DCE5FC", _ => "#FFFFFF" }));
    static TextBlock SheetText(string text, double size = 12, bool bold = false) => new() { Text = text, FontSize = size, Foreground = SheetInk, FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Only right and bottom lines are drawn, so neighbouring cells share a single rule; the
    /// table's left edge comes from the host border around it.
    /// </summary>
    static Border SheetCell(Control child, IBrush? background, int column, int row) => new() { Child = child, Background = background, Padding = new(9, 8), BorderBrush = SheetLine, BorderThickness = new(0, 0, 1, 1), [Grid.ColumnProperty] = column, [Grid.RowProperty] = row };
    static StackPanel SheetField(string label, Control input) => new() { Spacing = 5, Margin = new(0, 0, 12, 8), Children = { new TextBlock { Text = label, FontSize = 12, Foreground = SheetMuted }, input } };
    static Button DocumentButton(string label, string name) => new() { Content = label, Name = name, Padding = new(12, 8), Foreground = SheetInk, Background = Brushes.White, BorderBrush = SheetLine, BorderThickness = new(1) };
    /// <summary>The master connector sorts first.</summary>
    int SectionRank(HarnessNode node) => node.Id == _project.MasterConnectorId ? 0 : 1;
    /// <summary>
    /// Returns the wiring sheet page: a connector picker and options toolbar, a title block, a
    /// searchable pin table and a colour legend.
    /// </summary>
    Control MakeWireList()
    {
        var page = new StackPanel { Margin = new(20), Spacing = 13, Name = "ConstructionSheets" };
        // Ordering by SectionRank and then by name puts the master connector at the top of the
        // picker and lists the rest alphabetically.
        var connectors = _project.Nodes.Where(n => n.Kind == NodeKind.Connector).OrderBy(SectionRank).ThenBy(n => n.Name).ToList();
        // With no connectors the page shows only a heading and a hint, and none of the selector or
        // table controls are created.
        if (connectors.Count == 0)
        {
            page.Children.Add(SheetText("SCHEDE DI CABLAGGIO", 22, true));
            page.Children.Add(SheetText("Inserisci una spina nella pagina 01 o 02 e compila il suo pinout: qui apparirà la scheda di costruzione."));
            return StudioTheme.LightSurface(new ScrollViewer { Content = page });
        }
        // Restores the last chosen connector; a null or unknown id gives -1 from FindIndex, which
        // falls back to the first entry.
        int selectedIndex = connectors.FindIndex(n => string.Equals(n.Id, _wiringSelectedConnectorId, StringComparison.OrdinalIgnoreCase));
        if (selectedIndex < 0) selectedIndex = 0;
        var selector = new ComboBox { Name = "SheetConnector", Width = 305, ItemsSource = connectors.Select(n => $"{n.Name} · {n.PinCount} vie").ToArray(), SelectedIndex = selectedIndex };
        // The index is derived from the stored flag, so true selects "Centimetri" (0) and false
        // selects "Millimetri" (1).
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
        // Cut lengths are computed once per page build and keyed by wire object; filter and unit
        // changes reuse them, so only a rebuild picks up new lengths. A null value means the
        // length could not be determined.
        var cuts = _project.Wires.ToDictionary(w => w, w => HarnessDocuments.CutLength(_project, w));
        // Render replaces this list on every pass; the CSV export lambda captures the variable
        // itself, so it always sees the latest filtered rows.
        var visible = new List<HarnessSheetRow>();
        selector.SelectionChanged += (_, _) => { _wiringSelectedConnectorId = connectors[selector.SelectedIndex].Id; Render(); };
        units.SelectionChanged += (_, _) => { _sheetCentimeters = units.SelectedIndex == 0; Render(); };
        // Comparing with true treats an indeterminate (null) checkbox state as unchecked.
        used.IsCheckedChanged += (_, _) => { _wiringOnlyUsed = used.IsChecked == true; Render(); };
        search.TextChanged += (_, _) => { _sheetSearch = search.Text; Render(); };
        // Records the connector, switches to the first tab, selects the connector on the canvas
        // and then opens its pinout editor.
        editPinout.Click += (_, _) => { _wiringSelectedConnectorId = connectors[selector.SelectedIndex].Id; _tabs.SelectedIndex = 0; _canvas.SelectConnector(connectors[selector.SelectedIndex]); OpenPinout(connectors[selector.SelectedIndex]); };
        allowance.Click += async (_, _) => await ShowDocumentAllowance();
        exportPdf.Click += async (_, _) => await ExportHarnessPdf(connectors[selector.SelectedIndex].Id, false, false);
        // The CSV receives the currently visible rows and the current unit choice, matching the
        // table on screen.
        export.Click += async (_, _) => await ExportDocumentCsv("scheda-di-cablaggio-attuale.csv", HarnessDocuments.WireRows(_project, connectors[selector.SelectedIndex].Id, visible, _sheetCentimeters));
        // Clamping covers a SelectedIndex of -1 (no selection): Math.Clamp(-1, 0, n-1) yields 0,
        // so the first connector is used.
        HarnessNode SelectedWiringNode()=>connectors[Math.Clamp(selector.SelectedIndex,0,connectors.Count-1)];
        // Rebuilds the title block, table and legend for the selected connector; it is called once
        // at build time and again after every control change.
        void Render()
        {
            var node=SelectedWiringNode();
            _wiringSelectedConnectorId=node.Id;
            // Mantiene l'intestazione coerente con il connettore scelto.
            var titleGrid=new Grid(){ColumnDefinitions=new ColumnDefinitions("2*,1*")};
            var main=new StackPanel(){Spacing=4};main.Children.Add(new TextBlock{Text="SCHEDA DI CABLAGGIO · CONNETTORE",FontSize=11,Foreground=SheetMuted});
            main.Children.Add(SheetText(node.Name,23,true));main.Children.Add(SheetText($"Codice: {(string.IsNullOrWhiteSpace(node.ConnectorPart)?"DA COMPILARE":node.ConnectorPart)} · {node.PinCount} vie",13));
            titleGrid.Children.Add(main);
            var project=new StackPanel(){Spacing=3,Margin=new(14,0,0,0)};
            project.Children.Add(SheetText("FC QUAMERIA",13,true));project.Children.Add(SheetText(_project.Name,12));
            // Trimming spaces and middle dots drops a dangling separator: code "" with revision
            // "B" gives " · B", which becomes "B"; both empty give "".
            project.Children.Add(SheetText((_project.ProjectCode+" · "+_project.Revision).Trim(' ','·'),12));
            Grid.SetColumn(project,1);titleGrid.Children.Add(project);titleBox.Child=titleGrid;
            var rows=HarnessDocuments.Sheet(_project,node,_wiringOnlyUsed);
            // An empty or whitespace search keeps every row; otherwise a row stays when its
            // SearchText contains the query, ignoring case.
            visible=rows.Where(r=>string.IsNullOrWhiteSpace(_sheetSearch)||r.SearchText.Contains(_sheetSearch,StringComparison.OrdinalIgnoreCase)).ToList();
            // Rows without a wire are not counted as connections, and rows with Depth above zero
            // are counted as branches leaving a splice.
            count.Text=visible.Count(r=>r.Wire!=null)+" collegamenti · "+visible.Count(r=>r.Depth>0)+" rami da giunzioni";
            // Eight columns with only NOTE flexible; MinWidth 1090 forces horizontal scrolling
            // instead of squeezing the fixed columns.
            var grid=new Grid(){Name="SheetTable",ColumnDefinitions=new("52,125,2*,105,155,110,135,135"),MinWidth=1090};grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // The length header follows the units choice so it agrees with the numbers divided in
            // each row below.
            var names=new[]{"PIN","FUNZIONE","NOTE","PIN DEST.","SPINA / GIUNZIONE",_sheetCentimeters?"Taglio cm":"Taglio mm","AWG / mm²","COLORE FILO"};
            for(var i=0;i<names.Length;i++)grid.Children.Add(SheetCell(SheetText(names[i],11,true),SheetYellow,i,0));
            void Route(HarnessWire w)
            {
                EditRoute(w);
            }
            // Row 0 holds the header, so data rows start at index 1 and each adds its own
            // auto-height row definition.
            var rowIndex=1;foreach(var row in visible)
            {
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var bg=SheetGroupBrush(row.Group);
                // Apre il connettore della riga o del suo ramo.
                var functionStack=new StackPanel{Spacing=2};
                if(row.Wire!=null)
                {
                    // A TextBlock keeps an underscore (CAN_H): string content reads it as an access key.
                    var functionButton=new Button{Name="SheetFunction",DataContext=row,Content=new TextBlock{Text=row.Function},FontSize=12,FontWeight=FontWeight.SemiBold,Foreground=SheetInk,
                        Background=Brushes.Transparent,BorderThickness=new(0),Padding=new(0),HorizontalAlignment=HorizontalAlignment.Left};
                    // A row whose metadata comes from another connector opens that connector's
                    // pinout; otherwise the sheet's own connector is opened.
                    var source=row.MetadataNode?.Kind==NodeKind.Connector?row.MetadataNode:node;
                    ToolTip.SetTip(functionButton,$"{row.Wire.Id} · {row.Group} · Apri il pinout di {source.Name}");
                    functionButton.Click+=(_,_)=>OpenPinout(source);
                    functionStack.Children.Add(functionButton);
                    // Branch rows show the splice they come through before the wire id; direct
                    // rows show the wire id alone.
                    functionStack.Children.Add(new TextBlock{Text=row.Depth>0?"↳ "+row.Via+" · "+row.Wire.Id:row.Wire.Id,FontSize=11,Foreground=SheetMuted,TextWrapping=TextWrapping.Wrap});
                }
                else functionStack.Children.Add(SheetText(row.Function,12));
                Control cutControl=SheetText("—",12);
                var w=row.Wire;if(w!=null)
                {
                    // The lookup uses the dictionary built for this page, so the value stays fixed
                    // across filter changes.
                    var cut=cuts[w];
                    var cutButton=new Button{Name="SheetWireLength",DataContext=row,
                        Content=cut is double mm?HarnessDocuments.Number(mm/(_sheetCentimeters?10:1)):"DA DEFINIRE",
                        Background=Brushes.Transparent,BorderThickness=new(0),Padding=new(0),FontSize=12,FontWeight=FontWeight.SemiBold,
                        Foreground=cut is null?Brushes.DarkOrange:SheetInk,HorizontalAlignment=HorizontalAlignment.Right};
                    ToolTip.SetTip(cutButton,w.Id+" · Scorta "+HarnessDocuments.Number(w.ExtraLengthMm)+" mm. Clicca per controllare il percorso fisico.");
                    // Clicking the length opens the route editor for that wire so its physical
                    // path can be checked.
                    cutButton.Click+=(_,_)=>Route(w);cutControl=cutButton;
                }
                // Rows without a wire show a dash; otherwise the estimated or given AWG is paired
                // with the wire's cross-section in mm².
                var gaugeText=row.Wire==null?"—":HarnessDocuments.Awg(_project,row.Wire,row.MetadataPin)+" / "+HarnessDocuments.Number(row.Wire.SectionMm2);
                // The destination column shows a pin number when there is one, GIUNZIONE when
                // the destination is a splice, and otherwise MASSA / TERM.
                Control[] cells={SheetText(row.Depth>0?"↳":row.Pin.ToString(),12,true),functionStack,
                    SheetText(row.Notes,12),SheetText(row.Wire==null?"—":row.DestinationPin>0?$"PIN {row.DestinationPin}":_project.Nodes.Any(n=>IsDestinationSplice(row,n))?"GIUNZIONE":"MASSA / TERM.",12),
                    SheetText(row.Destination,12),cutControl,SheetText(gaugeText,12),row.Wire==null?SheetText("—",12):ColorCell(row.Wire.Color)};
                // Every cell carries the row as DataContext, so each cell of a line refers back to
                // the same sheet row.
                for(var c=0;c<cells.Length;c++){var cell=SheetCell(cells[c],bg,c,rowIndex);cell.DataContext=row;grid.Children.Add(cell);}
                rowIndex++;
            }
            // An empty filtered result replaces the table with a hint naming both filters that can
            // hide rows.
            if(visible.Count==0)tableHost.Child=new Border{Padding=new(22),Background=Brushes.White,Child=SheetText("Nessun pin corrispondente. Cambia ricerca o disattiva Solo pin utilizzati.",12)};
            else tableHost.Child=grid;
            // Legend groups come from all rows with a wire, not only visible ones, listed once
            // each in first-appearance order.
            legend.Children.Clear();
            foreach(var group in rows.Where(r=>r.Wire!=null).Select(r=>r.Group).Distinct())
                legend.Children.Add(new Border{Background=SheetGroupBrush(group),BorderBrush=SheetLine,BorderThickness=new(1),Padding=new(7,3),Margin=new(0,0,9,5),
                    Child=SheetText(group,11)});
            legend.Children.Add(new TextBlock{Text="↳ Ramo dalla giunzione indicata · colori delle righe per funzione",FontSize=11,Foreground=SheetMuted,Margin=new(0,3,0,0)});
        }
        Render();
        return StudioTheme.LightSurface(new ScrollViewer { Content = page, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto });
    }
    /// <summary>
    /// Returns the materials page: category, search and missing-only filters above a four-column
    /// table, with a detail panel opened by clicking an article.
    /// </summary>
    Control MakeBom()
    {
        var page = new StackPanel { Name = "MaterialsPage", Margin = new(20), Spacing = 13 };
        page.Children.Add(SheetText("MATERIALI NECESSARI", 23, true));
        page.Children.Add(new TextBlock { Text = "Distinta raggruppata per articolo o specifica · quantità del progetto", Foreground = SheetMuted });
        // The full material list is computed once per build; Render only filters it, so project
        // changes appear after a rebuild.
        var all = HarnessDocuments.Materials(_project);
        var search = new TextBox { Name = "MaterialSearch", Text = _materialSearch, Width = 370, Watermark = "Cerca codice, materiale o riferimento…" };
        // The "all categories" entry is always first, followed by each distinct category in the
        // order it first appears.
        var categories = new[] { "Tutte le categorie" }.Concat(all.Select(m => m.Category).Distinct()).ToArray();
        // A stored category that no longer exists, or a null one on first build, resets to "all
        // categories" so the combo never selects a missing item.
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
        // A null selection falls back to the first entry, which means no category filter.
        category.SelectionChanged += (_, _) => { _materialCategory = (string?)category.SelectedItem ?? categories[0]; Render(); };
        missing.IsCheckedChanged += (_, _) => { _materialOnlyMissing = missing.IsChecked == true; Render(); };
        exportPdf.Click += async (_, _) => await ExportHarnessPdf(null, true, false);
        export.Click += async (_, _) => await ExportDocumentCsv("distinta-dei-materiali-attuale.csv", HarnessDocuments.MaterialRows(_project, visible));
        // Fills and shows the detail panel for one article, titled by code or, when the code is
        // blank, by description.
        void show(HarnessMaterialRow item)
        {
            var p = new StackPanel { Spacing=8 };
            p.Children.Add(SheetText(string.IsNullOrWhiteSpace(item.Code)?item.Description:item.Code,16,true));
            p.Children.Add(SheetText(item.Description,12)); p.Children.Add(SheetText("Usato in: "+item.References,12));
            if(!string.IsNullOrWhiteSpace(item.Detail)) p.Children.Add(SheetText(item.Detail,12));
            if(item.Missing) p.Children.Add(new TextBlock{Text="DA COMPLETARE prima dell'ordine",Foreground=Brushes.DarkOrange,FontWeight=FontWeight.SemiBold});
            // The close button only hides the panel; its content stays until the next article is
            // shown.
            var close = DocumentButton("Chiudi dettaglio","CloseMaterialDetail"); close.HorizontalAlignment=HorizontalAlignment.Right; close.Click += (_,_) => details.IsVisible=false; p.Children.Add(close);
            details.Child=p; details.IsVisible=true;
        }
        // Applies the three filters together (category, missing-only, case-insensitive search on
        // SearchText) and rebuilds the table and count.
        void Render()
        {
            visible = all.Where(m => (_materialCategory=="Tutte le categorie"||m.Category==_materialCategory) && (!_materialOnlyMissing||m.Missing) && (string.IsNullOrWhiteSpace(_materialSearch)||m.SearchText.Contains(_materialSearch, StringComparison.OrdinalIgnoreCase))).ToList();
            count.Text = $"{visible.Count} voci · {visible.Count(m=>m.Missing)} da completare";
            // The detail panel is hidden on every pass because the shown article may no longer be
            // among the filtered rows.
            details.IsVisible=false;
            var grid = new Grid { Name="MaterialTable", ColumnDefinitions=new("2*,185,2*,130"), MinWidth=950 };
            grid.RowDefinitions.Add(new(GridLength.Auto));
            string[] heads = { "ARTICOLO / SPECIFICA", "CATEGORIA", "DESCRIZIONE", "QUANTITÀ" };
            for (int i=0;i<heads.Length;i++) grid.Children.Add(SheetCell(SheetText(heads[i],11,true),SheetPale,i,0));
            for (int r=0;r<visible.Count;r++)
            {
                var item=visible[r]; grid.RowDefinitions.Add(new(GridLength.Auto));
                var articlePanel=new StackPanel{Spacing=3};
                var articleButton=new Button{Name="MaterialArticle",DataContext=item,Content=new TextBlock{Text=string.IsNullOrWhiteSpace(item.Code)?item.Description:item.Code,TextWrapping=TextWrapping.Wrap,FontWeight=FontWeight.SemiBold,FontSize=12},HorizontalAlignment=HorizontalAlignment.Left,Background=Brushes.Transparent,Foreground=SheetInk,BorderThickness=new(0),Padding=new(0)};
                articleButton.Click += (_,_)=>show(item); articlePanel.Children.Add(articleButton);
                if(item.Missing) articlePanel.Children.Add(new TextBlock{Text="Da completare",Foreground=Brushes.DarkOrange,FontSize=11});
                // A known quantity shows with its unit, e.g. 3.5 with "m" gives "3.5 m" if Number
                // formats it so; a null quantity shows "DA DEFINIRE" in orange.
                var qty=SheetText(item.Quantity is { } qx ? HarnessDocuments.Number(qx) + " " + item.Unit : "DA DEFINIRE",12,true); qty.HorizontalAlignment=HorizontalAlignment.Right; if(item.Quantity==null)qty.Foreground=Brushes.DarkOrange;
                // When the code is blank the description is already the article title, so the
                // description column shows the detail instead.
                var values=new Control[]{articlePanel,SheetText(item.Category),SheetText(string.IsNullOrWhiteSpace(item.Code)?item.Detail:item.Description),qty};
                // Data row r goes in grid row r+1 below the header, alternating white and pale
                // backgrounds by even and odd r.
                for(int c=0;c<values.Length;c++){var cell=SheetCell(values[c],r%2==0?Brushes.White:SheetPale,c,r+1);cell.DataContext=item;grid.Children.Add(cell);}
            }
            // The empty message tells apart a project with no materials at all from filters that
            // hide every row.
            body.Child=visible.Count==0?new Border{Padding=new(24),Background=Brushes.White,Child=SheetText(all.Count==0?"Nessun materiale: inserisci i componenti e i fili del progetto.":"Nessun materiale corrispondente ai filtri.",12)}:grid;
        }
        Render();
        return StudioTheme.LightSurface(new ScrollViewer { Content = page, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto });
    }
}
