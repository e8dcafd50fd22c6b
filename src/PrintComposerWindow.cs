/*
 * Shows a dialog where the user composes the print pages of a harness project, edits them on
 * private deep copies, and closes with a copy of the page list on confirm or null on cancel. Edits
 * to a page follow one path: RefreshList rebuilds the page list and calls LoadSelected, which
 * copies the selected page into the controls. Control events then write back through Edit or the
 * connector checkboxes, and both call SchedulePreview. SchedulePreview restarts a debounce timer
 * whose tick runs GeneratePreview, which renders one sheet in the background. The loading flag
 * keeps code-driven control changes from feeding back into the pages, and the generation counter
 * lets stale previews be dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ValmeLix.Controls;
using ValmeLix.Models;

namespace ValmeLix;

public sealed class PrintComposerWindow : Window
{
    /// <summary>
    /// A JSON copy of the source, so capturing the drawing and rendering previews never touch the
    /// caller's project.
    /// </summary>
    private readonly HarnessProject project;
    /// <summary>
    /// Working list, edited in place; its order matches the ListBox items, which is what Selected
    /// relies on.
    /// </summary>
    private readonly List<HarnessPrintPage> pages;
    private readonly ListBox list = new() { Name = "PrintPages" };
    private readonly TextBox title = new() { Name = "PrintPageTitle", MaxLength = 60 };
    private readonly CheckBox enabled = new() { Name = "PrintPageEnabled", Content = "Includi questa pagina", IsChecked = true };
    private readonly ComboBox kind = new() { Name = "PrintPageKind", ItemsSource = new[] { "Disegno del cablaggio", "Pinout delle spine", "Distinta materiali", "Schema elettrico (02)" }, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
    private readonly ComboBox paper = new() { Name = "PrintPaper", ItemsSource = new[] { "A4", "A3" }, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
    private readonly ComboBox orientation = new() { Name = "PrintOrientation", ItemsSource = new[] { "Verticale", "Orizzontale" }, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
    private readonly ComboBox font = new() { Name = "PrintFont", ItemsSource = new[] { "Compatto - 8 pt", "Normale - 9 pt", "Grande - 10 pt" }, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
    private readonly ComboBox units = new() { Name = "PrintUnits", ItemsSource = new[] { "Centimetri", "Millimetri" }, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
    private readonly CheckBox used = new() { Name = "PrintOnlyUsed", Content = "Solo pin utilizzati" };
    private readonly CheckBox connectorImage = new() { Name = "PrintConnectorImage", Content = "Mostra immagine della spina" };
    private readonly StackPanel connectors = new() { Spacing = 3 };
    private readonly StackPanel pinoutOptions = new() { Spacing = 8 };
    private readonly Image preview = new() { Name = "PrintPreview", Stretch = Avalonia.Media.Stretch.Uniform };
    private readonly TextBlock previewStatus = new() { Name = "PrintPreviewStatus", TextWrapping = TextWrapping.Wrap, FontSize = 12 };
    private readonly TextBlock pageNumber = new() { Name = "PrintPreviewPage", VerticalAlignment = VerticalAlignment.Center };
    private readonly Button previous = new() { Content = "‹", Padding = new(12, 4) };
    private readonly Button next = new() { Content = "›", Padding = new(12, 4) };
    private readonly Button confirm = new() { Name = "PrintConfirm", Content = "Salva PDF…", Padding = new(20, 10), Background = new SolidColorBrush(Color.Parse("#FF7900")), Foreground = Brushes.White };
    /// <summary>
    /// Debounce: every SchedulePreview stops and restarts it, so a render starts only once 220 ms
    /// pass with no further change.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(220) };
    /// <summary>
    /// The bitmap on screen; it is disposed when replaced or when the window closes.
    /// </summary>
    private Bitmap? bitmap;
    /// <summary>
    /// Captured on the first Drawing preview and reused afterwards, since the project copy is not
    /// changed here.
    /// </summary>
    private HarnessLayoutSnapshot? drawing;
    /// <summary>
    /// True while controls are set from code, so their change events neither write into pages nor
    /// reload the selection.
    /// </summary>
    private bool loading;
    private bool closed;
    /// <summary>
    /// Raised on each schedule and on close; a preview whose captured value no longer matches is
    /// thrown away.
    /// </summary>
    private int generation;
    /// <summary>
    /// Sheet shown within the selected page; previewPages is the sheet count from the last
    /// successful render and bounds the next button.
    /// </summary>
    private int previewIndex;
    private int previewPages;

    /// <summary>
    /// Null when nothing is selected (index -1) or the index is out of range after pages shrank.
    /// </summary>
    private HarnessPrintPage? Selected => list.SelectedIndex < 0 || list.SelectedIndex >= pages.Count ? null : pages[list.SelectedIndex];

    /// <summary>
    /// Deep copy by serialize and deserialize round trip; members the serializer does not write are
    /// not carried over.
    /// </summary>
    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;

    public PrintComposerWindow(HarnessProject source, string? connectorId = null, bool materialsOnly = false, bool centimeters = true, bool wiringOnly = false)
    {
        project = Copy(source);
        // Pages come from one of three sources. A wiring-only request gives one landscape Wiring
        // page. A connector, a materials-only request or an empty saved list gets default pages.
        // Otherwise the saved pages are copied.
        pages = wiringOnly
            ? [new() { Title = "Schema elettrico", Kind = "Wiring", Portrait = false }]
            : connectorId != null || materialsOnly || source.PrintPages.Count == 0
                ? HarnessWorkbook.DefaultPrintPages(project, connectorId, materialsOnly)
                : Copy(source.PrintPages);
        // The unit choice applies to freshly generated pages; saved pages keep their own unit.
        if (wiringOnly || connectorId != null || materialsOnly || source.PrintPages.Count == 0)
            foreach (var page in pages)
                page.Centimeters = centimeters;
        Title = "FC QUAMERIA | Componi stampe - " + source.HarnessName;
        Width = 1160;
        Height = 720;
        MinWidth = 980;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var options = new StackPanel { Spacing = 8 };
        // Each call appends a caption and its control, so call order is the on-screen order.
        void Label(string label, Control control)
        {
            options.Children.Add(new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeight.SemiBold });
            options.Children.Add(control);
        }
        options.Children.Add(enabled);
        Label("Titolo della pagina", title);
        Label("Contenuto", kind);
        options.Children.Add(Pair("Formato carta", paper, "Orientamento", orientation));
        pinoutOptions.Children.Add(new TextBlock { Text = "Spine su questa pagina", FontWeight = FontWeight.Bold, FontSize = 12 });
        // "Tutte" fills the page with every connector in OrderedConnectors order, main connector
        // first, and "Nessuna" empties it. Both reload so the checkboxes and preview follow.
        pinoutOptions.Children.Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, Children = { new Button { Content = "Tutte", Padding = new(9, 3) }.With(b => b.Click += (_, _) => { var p = Selected; if (p == null) return; p.ConnectorIds = OrderedConnectors().Select(n => n.Id).ToList(); LoadSelected(); }), new Button { Content = "Nessuna", Padding = new(9, 3) }.With(b => b.Click += (_, _) => { var p = Selected; if (p == null) return; p.ConnectorIds.Clear(); LoadSelected(); }) } });
        pinoutOptions.Children.Add(new ScrollViewer { Content = connectors, MaxHeight = 165, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        pinoutOptions.Children.Add(used);
        pinoutOptions.Children.Add(connectorImage);
        pinoutOptions.Children.Add(Pair("Caratteri", font, "Tagli", units));
        options.Children.Add(pinoutOptions);

        Content = new DockPanel
        {
            Background = new SolidColorBrush(Color.Parse("#F2F5F8")),
            Children =
            {
                new StackPanel
                {
                    Spacing = 4, Margin = new(18, 14, 18, 10),
                    Children =
                    {
                        new TextBlock { Text = "COMPONI LE STAMPE", FontSize = 22, FontWeight = FontWeight.Bold },
                        new TextBlock { Text = source.Name + "  /  Impianto: " + source.HarnessName, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap },
                        new TextBlock { Text = "Scegli cosa mettere in ogni pagina. L'anteprima mostra quanti fogli servono davvero.", FontSize = 12 }
                    }
                }.Also(p => DockPanel.SetDock(p, Dock.Top)),
                new DockPanel
                {
                    Margin = new(18, 10),
                    Children =
                    {
                        new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10, Children = { confirm.With(b => b.Click += (_, _) => { if (Validate() == null) Close(Copy(pages)); }), new Button { Content = "Annulla", Padding = new(15, 10) }.With(b => b.Click += (_, _) => Close(null)) } }.Also(p => DockPanel.SetDock(p, Dock.Right)),
                        new Button { Name = "PrintMainOnly", Content = "Solo pinout della spina principale", VerticalAlignment = VerticalAlignment.Center, IsEnabled = HarnessWorkbook.MainConnector(project) != null }.With(b => b.Click += (_, _) => {
                            // Replaces every page with the defaults for the main connector; the
                            // button's enabled state is fixed when the window is built.
                            var main = HarnessWorkbook.MainConnector(project); if (main == null) return;
                            // Selects the first of the new pages, which also loads it and
                            // schedules a preview.
                            pages.Clear(); pages.AddRange(HarnessWorkbook.DefaultPrintPages(project, main.Id, false)); RefreshList(0);
                        })
                    }
                }.Also(p => DockPanel.SetDock(p, Dock.Bottom)),
                new Grid
                {
                    ColumnDefinitions = new("215,310,*"), Margin = new(18, 0, 18, 0),
                    Children =
                    {
                        new DockPanel
                        {
                            Margin = new(0, 0, 12, 0),
                            Children =
                            {
                                new StackPanel
                                {
                                    Spacing = 6, Margin = new(0, 7, 0, 0),
                                    Children =
                                    {
                                        new Button { Name = "AddPrintPage", Content = "+ Pagina", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch }.With(b => b.Click += (_, _) => {
                                            // This local shadows the checkbox field: it holds the
                                            // ids of connectors already placed on Pinout pages.
                                            var used = pages.Where(p => p.Kind == "Pinout").SelectMany(p => p.ConnectorIds).ToHashSet();
                                            // Picks the first unused connector by name. When all
                                            // are used, the new page starts with no connectors.
                                            var next = project.Nodes.Where(n => n.Kind == NodeKind.Connector && !used.Contains(n.Id)).OrderBy(n => n.Name).FirstOrDefault();
                                            // Numbered from the current count, so with 3 pages the
                                            // new title is "Pagina 4"; units follow the
                                            // constructor argument.
                                            pages.Add(new() { Title = "Pagina " + (pages.Count + 1), ConnectorIds = next == null ? [] : [next.Id], Centimeters = centimeters });
                                            RefreshList(pages.Count - 1);
                                        }),
                                        new StackPanel
                                        {
                                            Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6,
                                            Children =
                                            {
                                                PageButton("↑", -1),
                                                PageButton("↓", 1),
                                                new Button { Name = "RemovePrintPage", Content = "Rimuovi" }.With(b => b.Click += (_, _) => {
                                                    // After removal the same index stays selected, or
                                                    // the last one. Removing the only page gives
                                                    // Math.Min(0, -1) = -1, so nothing is selected.
                                                    var index = list.SelectedIndex; if (index < 0) return;
                                                    pages.RemoveAt(index); RefreshList(Math.Min(index, pages.Count - 1));
                                                })
                                            }
                                        }
                                    }
                                }.Also(p => DockPanel.SetDock(p, Dock.Bottom)),
                                list
                            }
                        },
                        new ScrollViewer
                        {
                            Content = options,
                            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                            Margin = new(0, 0, 12, 0)
                        }.With(p => Grid.SetColumn(p, 1)),
                        new DockPanel
                        {
                            Children =
                            {
                                new StackPanel { Spacing = 6, Margin = new(0, 7, 0, 0), Children = { previewStatus, new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, Children = { previous, pageNumber, next } }.With(p => { previous.Click += (_, _) => { if (previewIndex > 0) { previewIndex--; SchedulePreview(false); } }; next.Click += (_, _) => { if (previewIndex + 1 < previewPages) { previewIndex++; SchedulePreview(false); } }; }) } }.Also(p => DockPanel.SetDock(p, Dock.Bottom)),
                                new Border { Background = new SolidColorBrush(Color.Parse("#DCE3EA")), Padding = new(10), Child = preview }
                            }
                        }.With(p => Grid.SetColumn(p, 2))
                    }
                }
            }
        };
        // Ignores selection changes made from code; RefreshList calls LoadSelected itself.
        list.SelectionChanged += (_, _) => { if (!loading) LoadSelected(); };
        title.TextChanged += (_, _) => Edit();
        enabled.IsCheckedChanged += (_, _) => Edit();
        // The five combo boxes share one handler because Edit rereads every control anyway.
        foreach (var combo in new[] { kind, paper, orientation, font, units }) combo.SelectionChanged += (_, _) => Edit();
        used.IsCheckedChanged += (_, _) => Edit();
        connectorImage.IsCheckedChanged += (_, _) => Edit();
        // Stopping first makes the tick one-shot; the next render waits for another
        // SchedulePreview.
        timer.Tick += async (_, _) => { timer.Stop(); await GeneratePreview(); };
        // Raising generation makes an in-flight render discard its result. The Image is detached
        // before the bitmap is disposed.
        Closed += (_, _) => { closed = true; generation++; timer.Stop(); preview.Source = null; bitmap?.Dispose(); bitmap = null; };
        // Schedules a render at the first sheet once the window is shown.
        Opened += (_, _) => SchedulePreview(true);
        RefreshList(0);
    }

    /// <summary>
    /// Swaps the selected page with its neighbour: delta -1 moves up, +1 moves down. Index 0 with ↑
    /// gives target -1, so nothing happens.
    /// </summary>
    private Button PageButton(string label, int delta)
    {
        var button = new Button { Content = label };
        button.Click += (_, _) => {
            var index = list.SelectedIndex; var target = index + delta; if (index < 0 || target < 0 || target >= pages.Count) return;
            (pages[index], pages[target]) = (pages[target], pages[index]); RefreshList(target);
        };
        return button;
    }

    /// <summary>
    /// Sort key 0 puts the main connector first, and all others follow by name. MainConnector is
    /// evaluated once per node.
    /// </summary>
    private IEnumerable<HarnessNode> OrderedConnectors()
        => project.Nodes.Where(n => n.Kind == NodeKind.Connector).OrderBy(n => n.Id == HarnessWorkbook.MainConnector(project)?.Id ? 0 : 1).ThenBy(n => n.Name);

    /// <summary>
    /// Rebuilds the labels, for example "2. [esclusa] Pinout\nA4 verticale". The selection is set
    /// under loading, so LoadSelected runs exactly once, explicitly.
    /// </summary>
    private void RefreshList(int index)
    {
        loading = true;
        list.ItemsSource = pages.Select((p, i) => $"{i + 1}. {(p.Enabled ? "" : "[esclusa] ")}{p.Title}\n{p.PaperFormat} {(p.Portrait ? "verticale" : "orizzontale")}").ToArray();
        list.SelectedIndex = index;
        loading = false;
        LoadSelected();
    }

    /// <summary>
    /// Copies the selected page into the controls under loading and rebuilds one connector checkbox
    /// per connector on every call.
    /// </summary>
    private void LoadSelected()
    {
        loading = true;
        var page = Selected;
        connectors.Children.Clear();
        // Only these controls are disabled with no page; the pinout options are hidden instead,
        // below.
        title.IsEnabled = kind.IsEnabled = paper.IsEnabled = orientation.IsEnabled = enabled.IsEnabled = page != null;
        if (page != null)
        {
            enabled.IsChecked = page.Enabled;
            title.Text = page.Title;
            // Any kind other than the three named ones shows as Pinout, and Edit maps index 1 back
            // to "Pinout". The next edit therefore stores "Pinout" for such a page.
            kind.SelectedIndex = page.Kind switch { "Drawing" => 0, "Materials" => 2, "Wiring" => 3, _ => 1 };
            paper.SelectedIndex = page.PaperFormat == "A3" ? 1 : 0;
            orientation.SelectedIndex = page.Portrait ? 0 : 1;
            // Sizes 8–10 map to indexes 0–2; 12 shows as index 2, and Edit writes back index + 8,
            // so any edit stores the clamped size.
            font.SelectedIndex = Math.Clamp(page.FontSize - 8, 0, 2);
            used.IsChecked = page.OnlyUsedPins;
            connectorImage.IsChecked = page.ShowConnectorImage;
            units.SelectedIndex = page.Centimeters ? 0 : 1;
            foreach (var node in OrderedConnectors())
            {
                // The name goes in a TextBlock so an underscore is not taken as an access key.
                var check = new CheckBox { Name = "PrintConnector_" + node.Id, Content = new TextBlock { Text = $"{node.Name} · {node.PinCount} vie" }, IsChecked = page.ConnectorIds.Contains(node.Id) };
                // Each handler captures its page and node. Adding checks for the id first so no
                // duplicate is stored. It schedules a preview without calling Edit, since the list
                // labels do not show connectors.
                check.IsCheckedChanged += (_, _) => { if (loading) return; if (check.IsChecked == true) { if (!page.ConnectorIds.Contains(node.Id)) page.ConnectorIds.Add(node.Id); } else page.ConnectorIds.Remove(node.Id); SchedulePreview(); };
                connectors.Children.Add(check);
            }
        }
        // Pinout options are shown only for Pinout pages, and hidden when nothing is selected.
        pinoutOptions.IsVisible = page?.Kind == "Pinout";
        loading = false;
        SchedulePreview();
    }

    /// <summary>
    /// Puts two captioned controls side by side in equal columns, with a 7-pixel gap after the left
    /// one.
    /// </summary>
    internal static Grid Pair(string leftLabel, Control leftControl, string rightLabel, Control rightControl)
    {
        var grid = new Grid { ColumnDefinitions = new("*,*") };
        var left = new StackPanel { Spacing = 4, Margin = new(0, 0, 7, 0), Children = { new TextBlock { Text = leftLabel, FontSize = 12 }, leftControl } };
        var right = new StackPanel { Spacing = 4, Children = { new TextBlock { Text = rightLabel, FontSize = 12 }, rightControl } };
        Grid.SetColumn(right, 1);
        grid.Children.Add(left); grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// Writes every control back into the selected page, then refreshes the labels while keeping
    /// the selection.
    /// </summary>
    private void Edit()
    {
        if (loading || Selected is not { } page) return;
        page.Enabled = enabled.IsChecked == true; page.Title = title.Text ?? "";
        var kindName = kind.SelectedIndex switch { 0 => "Drawing", 2 => "Materials", 3 => "Wiring", _ => "Pinout" };
        // Switching to Wiring forces landscape. That change runs under loading so it does not
        // re-enter Edit, and the orientation read below then stores Portrait = false.
        if (kindName == "Wiring" && page.Kind != "Wiring")
        {
            loading = true;
            orientation.SelectedIndex = 1;
            // Only placeholder titles ("Pinout" or "Pagina …") are renamed; a title the user typed
            // is kept.
            if (page.Title == "Pinout" || page.Title.StartsWith("Pagina "))
            {
                page.Title = "Schema elettrico";
                title.Text = page.Title;
            }
            loading = false;
        }
        page.Kind = kindName;
        page.PaperFormat = paper.SelectedIndex == 1 ? "A3" : "A4";
        page.Portrait = orientation.SelectedIndex == 0;
        page.FontSize = font.SelectedIndex + 8; page.OnlyUsedPins = used.IsChecked == true; page.ShowConnectorImage = connectorImage.IsChecked == true; page.Centimeters = units.SelectedIndex == 0;
        // Same label rebuild as RefreshList, but without LoadSelected, so the title box being
        // typed in is not reset.
        var index = list.SelectedIndex;
        loading = true;
        list.ItemsSource = pages.Select((p, i) => $"{i + 1}. {(p.Enabled ? "" : "[esclusa] ")}{p.Title}\n{p.PaperFormat} {(p.Portrait ? "verticale" : "orizzontale")}").ToArray();
        list.SelectedIndex = index;
        loading = false;
        pinoutOptions.IsVisible = page.Kind == "Pinout";
        SchedulePreview();
    }

    /// <summary>
    /// Returns the first problem or null. At least one page must be enabled, and every enabled
    /// Pinout page needs one or more connectors, each an existing connector node.
    /// </summary>
    private string? Validate()
    {
        if (!pages.Any(p => p.Enabled)) return "Attiva almeno una pagina.";
        // An id whose node was deleted or is no longer a connector fails the check just like an
        // empty list.
        var page = pages.FirstOrDefault(p => p.Enabled && p.Kind == "Pinout" && (p.ConnectorIds.Count == 0 || p.ConnectorIds.Any(id => !project.Nodes.Any(n => n.Id == id && n.Kind == NodeKind.Connector))));
        return page == null ? null : "Seleziona le spine per la pagina «" + page.Title + "».";
    }

    /// <summary>
    /// A reset returns to the first sheet; the sheet arrows pass false so the chosen sheet is kept.
    /// </summary>
    private void SchedulePreview(bool reset = true)
    {
        generation++;
        if (reset) previewIndex = 0;
        // Recomputed on every change, so the save button tracks every page, not only the selected
        // one.
        confirm.IsEnabled = Validate() == null;
        timer.Stop();
        // With no page there is nothing to render, so the preview clears at once without starting
        // the timer.
        if (Selected == null) { preview.Source = null; previewStatus.Text = "Aggiungi una pagina per iniziare."; pageNumber.Text = ""; return; }
        previewStatus.Text = "Aggiornamento anteprima…";
        timer.Start();
    }

    private async Task GeneratePreview()
    {
        if (Selected is not { } selectedPage || closed) return;
        // Captured before any await, so later edits or closing can be detected after the render
        // returns.
        var current = generation;
        // The render works on a copy, so edits made meanwhile cannot change the page under it.
        var page = Copy(selectedPage);
        var index = previewIndex;
        try
        {
            if (page.Kind == "Drawing" && drawing == null)
            {
                // Captured here before Task.Run, on the calling thread, and then cached in
                // drawing.
                drawing = HarnessCanvas.CaptureForPdf(project);
            }
            // Renders one sheet off the UI thread; the result carries PNG bytes and the page's
            // sheet count.
            var result = await Task.Run(() => HarnessPrintComposer.Preview(project, page, index, drawing));
            if (closed || current != generation) return;
            var next = new Bitmap(new MemoryStream(result.Png));
            // The new bitmap is shown before the old one is disposed. The index is clamped to the
            // new sheet count: showing sheet 4 when the page now has 2 sheets moves to sheet 2.
            preview.Source = next; bitmap?.Dispose(); bitmap = next; previewPages = result.Pages; previewIndex = Math.Clamp(index, 0, result.Pages - 1);
            previewStatus.Text = result.Pages == 1 ? "Questa pagina entra in 1 foglio." : $"Questa pagina genera {result.Pages} fogli. Puoi suddividere le spine con + Pagina.";
            if (!page.Enabled) previewStatus.Text += " Esclusa dal PDF.";
            if (page.Kind == "Wiring") previewStatus.Text += " Schema completo adattato al foglio. Per impianti molto fitti puoi scegliere A3.";
            pageNumber.Text = $"Foglio {previewIndex + 1} / {result.Pages}";
            // this.next is needed because the local bitmap named next hides the button field here.
            previous.IsEnabled = previewIndex > 0; this.next.IsEnabled = previewIndex + 1 < result.Pages;
            // "Salva PDF…" stays disabled while a check fails, possibly on another page: say why.
            if (Validate() is { } problem) previewStatus.Text += " " + problem;
        }
        catch (Exception ex)
        {
            // Errors from stale renders are dropped as well, so they cannot overwrite a newer
            // preview.
            if (closed || current != generation) return;
            // Here next is the button field, since the local bitmap exists only inside the try
            // block.
            preview.Source = null; previewStatus.Text = ex.Message; pageNumber.Text = ""; previous.IsEnabled = next.IsEnabled = false;
        }
    }
}

internal static class PrintComposerExtensions
{
    /// <summary>
    /// Runs the action on the value and returns the value, so controls can be configured inline
    /// inside object and collection initializers.
    /// </summary>
    public static T Also<T>(this T value, Action<T> action) { action(value); return value; }
    /// <summary>
    /// Same behaviour as Also; the two names are interchangeable.
    /// </summary>
    public static T With<T>(this T value, Action<T> action) { action(value); return value; }
}
