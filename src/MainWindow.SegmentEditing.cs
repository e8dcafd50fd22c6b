/*
 * Segment editing for the harness window, plus CSV export and the default working-allowance
 * dialog. Right-click menus on a segment or on a surface item lead either to modal dialogs
 * (length, covering, heat shrink, label, print colour) or straight to canvas operations. Every
 * edit follows the same order: compare with the current value and return if nothing would change,
 * call BeforeEdit, change the model, call RefreshViews, and usually ShowProperties and a status
 * message. Because of the early returns, BeforeEdit runs only when a real change follows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System.Text;
using ValmeLix.Controls;
using ValmeLix.Models;

namespace ValmeLix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The CSV text is built before the picker opens, so a formatting failure is reported in the
    /// status bar and no dialog appears. A null path means the picker was cancelled or the chosen
    /// item has no local file path.
    /// </summary>
    private async Task ExportDocumentCsv(string suggestedName, IEnumerable<IEnumerable<string>> rows)
    {
        try
        {
            var content = HarnessDocuments.Csv(rows);
            var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                Title = "Esporta tabella per Excel",
                SuggestedFileName = suggestedName,
                DefaultExtension = "csv",
                FileTypeChoices = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("Tabella CSV (*.csv)") { Patterns = new[] { "*.csv" } }
                },
                ShowOverwritePrompt = true
            });
            var path = file?.TryGetLocalPath();
            if (path == null)
                return;
            // UTF8Encoding(true) writes a byte-order mark, so spreadsheet programs that look for
            // one read accented text as UTF-8.
            await File.WriteAllTextAsync(path, content, new UTF8Encoding(true));
            _status.Text = "Esportato: " + path;
        }
        catch (Exception ex)
        {
            // Any exception from building, picking or writing ends up here and is shown in the
            // status bar instead of leaving the async Task.
            _status.Text = "Errore esportazione: " + ex.Message;
        }
    }

    private async Task ShowDocumentAllowance()
    {
        var dialog = new Window
        {
            Title = "FC QUAMERIA | Scorta dei fili",
            Width = 490,
            Height = 300,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Casting NaN or Infinity to decimal would throw, so a non-finite allowance falls back to
        // 100. Finite values are clamped to the spinner's range, so 250000 shows as 100000.
        var current = double.IsFinite(_project.WorkingAllowanceMm) ? Math.Clamp(_project.WorkingAllowanceMm, 0, 100000) : 100;
        var value = new NumericUpDown
        {
            Name = "WorkingAllowance",
            Minimum = 0,
            Maximum = 100000,
            Increment = 10,
            Value = (decimal)current,
            Width = 150,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
        };
        var apply = new CheckBox { Content = "Applica anche a tutti i fili esistenti", IsChecked = false };
        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 12 };
        panel.Children.Add(SheetText("SCORTA DI TAGLIO", 19, true));
        panel.Children.Add(SheetText("Scorta predefinita per i nuovi fili, in millimetri.", 12));
        panel.Children.Add(value);
        panel.Children.Add(apply);
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10 };
        var save = DocumentButton("Salva", "SaveWorkingAllowance");
        var cancel = DocumentButton("Annulla", "CancelWorkingAllowance");
        save.Click += (_, _) => dialog.Close(true);
        cancel.Click += (_, _) => dialog.Close(false);
        buttons.Children.Add(save);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        dialog.Content = panel;
        // Closing the window without a button returns default(bool), which is false, and counts as
        // cancel. Value is null when the field was emptied.
        if (!(await dialog.ShowDialog<bool>(this)) || value.Value is not decimal selected)
            return;
        var mm = (double)selected;
        // This skips the edit only when the allowance is unchanged and either the checkbox is off
        // or every wire already has that value. All is true for an empty wire list. Example:
        // allowance 100, checkbox on, one wire at 80, so the edit goes ahead and that wire becomes
        // 100.
        if (_project.WorkingAllowanceMm == mm && (!(apply.IsChecked ?? false) || _project.Wires.All(w => w.ExtraLengthMm == mm)))
            return;
        BeforeEdit();
        _project.WorkingAllowanceMm = mm;
        // With the checkbox off, only the default for new wires changes, and existing wires keep
        // their ExtraLengthMm.
        if (apply.IsChecked ?? false)
        {
            foreach (var wire in _project.Wires)
                wire.ExtraLengthMm = mm;
        }
        RefreshViews();
    }

    /// <summary>
    /// Menu entries use white text and run the given action on click, ignoring the sender and the
    /// event arguments.
    /// </summary>
    private MenuItem CableMenuItem(string label, Action action)
    {
        var item = new MenuItem { Header = label, Foreground = Brushes.White };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// The click position goes to label and heat-shrink placement and to AddBranchPoint, so each
    /// starts where the user right-clicked.
    /// </summary>
    private void ShowSegmentContext(HarnessSegment segment, Point position)
    {
        var menu = new ContextMenu { Background = new SolidColorBrush(Color.Parse("#242424")), Foreground = Brushes.White };
        menu.Items.Add(CableMenuItem("Imposta lunghezza", async () => await EditSegmentLength(segment)));
        menu.Items.Add(CableMenuItem("Fili che attraversano il tratto", async () => await ShowPhysicalWires(segment)));
        menu.Items.Add(CableMenuItem("Seleziona copertura / guaina", async () => await ChooseCovering(segment)));
        // The print-colour submenu and Remove covering appear only when the segment has a sleeve
        // part set.
        if (!string.IsNullOrWhiteSpace(segment.Sleeve))
            menu.Items.Add(SleevePrintMenu(segment));
        menu.Items.Add(CableMenuItem("Aggiungi etichetta", async () => await EditSurfaceItem(segment, null, null, position)));
        menu.Items.Add(CableMenuItem("Applica spezzone termorestringente", async () => await ChooseHeatShrink(segment, position)));
        menu.Items.Add(CableMenuItem("Aggiungi punto di diramazione", () => _canvas.AddBranchPoint(segment, position)));
        menu.Items.Add(new Separator());
        // ResetSelectedCurve and DeleteSelected act on the canvas's current selection, not on the
        // segment argument.
        menu.Items.Add(CableMenuItem("Ripristina curva", () => _canvas.ResetSelectedCurve()));
        if (!string.IsNullOrWhiteSpace(segment.Sleeve))
            menu.Items.Add(CableMenuItem("Rimuovi copertura", () => RemoveCovering(segment)));
        menu.Items.Add(CableMenuItem("Elimina tratto", DeleteSelected));
        // Each right-click builds and opens a new menu, so the sleeve-dependent entries follow the
        // segment's current state; it is not left on the canvas for later right-clicks.
        menu.Open(_canvas);
    }

    /// <summary>
    /// The wording is for a label only when Kind is exactly "Label"; any other kind gets
    /// heat-shrink-piece wording. No position is passed, so editing keeps the item's stored
    /// position.
    /// </summary>
    private void ShowSurfaceContext(HarnessSegment segment, HarnessSurfaceItem item, Point position)
    {
        var menu = new ContextMenu { Background = new SolidColorBrush(Color.Parse("#242424")), Foreground = Brushes.White };
        menu.Items.Add(CableMenuItem(item.Kind == "Label" ? "Modifica etichetta" : "Modifica spezzone", async () => await EditSurfaceItem(segment, item)));
        menu.Items.Add(CableMenuItem(item.Kind == "Label" ? "Rimuovi etichetta" : "Rimuovi spezzone", () => RemoveSurfaceItem(segment, item)));
        menu.Items.Add(new Separator());
        menu.Items.Add(CableMenuItem("Imposta lunghezza tratto", async () => await EditSegmentLength(segment)));
        menu.Items.Add(CableMenuItem("Seleziona copertura / guaina", async () => await ChooseCovering(segment)));
        if (!string.IsNullOrWhiteSpace(segment.Sleeve))
            menu.Items.Add(SleevePrintMenu(segment));
        menu.Open(_canvas);
    }

    private void ApplyCovering(HarnessSegment segment, ComponentCatalogItem item)
    {
        // The manufacturer is not compared: the same part and catalog key count as already
        // applied.
        if (segment.Sleeve == item.Part && segment.SleeveCatalogKey == item.Key)
            return;

        BeforeEdit();
        segment.Sleeve = item.Part;
        segment.SleeveCatalogKey = item.Key;
        segment.SleeveManufacturer = item.Manufacturer;
        // The display diameter is reset to 0 whenever a different covering is applied, just as
        // RemoveCovering does.
        segment.SleeveDisplayDiameterMm = 0;
        RefreshViews();
        ShowProperties(segment);
        _status.Text = "Copertura " + item.Part + " applicata. Marcatura sulla guaina, lunghezza all'esterno.";
    }

    private MenuItem SleevePrintMenu(HarnessSegment segment)
    {
        var menu = new MenuItem { Header = "Colore serigrafia", Foreground = Brushes.White };
        // Each iteration captures its own color, and the radio group marks the segment's current
        // print colour as checked.
        foreach (var color in new[] { "Bianco", "Giallo" })
        {
            var item = CableMenuItem(color, () => SetSleevePrintColor(segment, color));
            item.ToggleType = MenuItemToggleType.Radio;
            item.GroupName = "SleevePrinting";
            item.IsChecked = segment.SleevePrintColor == color;
            menu.Items.Add(item);
        }
        return menu;
    }

    private void SetSleevePrintColor(HarnessSegment segment, string color)
    {
        // Only the two colours offered in the submenu are accepted.
        if (color is not ("Bianco" or "Giallo") || segment.SleevePrintColor == color)
            return;
        BeforeEdit();
        segment.SleevePrintColor = color;
        RefreshViews();
        ShowProperties(segment);
        _status.Text = "Serigrafia guaina: " + color.ToLowerInvariant() + ".";
    }

    private void SetSleevePrintSpacing(HarnessSegment segment, double cm, double multiplier)
    {
        // Comparisons with NaN are always false, so the IsFinite checks are what reject NaN.
        // Accepted ranges are a repeat of 1 to 1000 cm and a multiplier of 0.25 to 10.
        if (!double.IsFinite(cm) || !double.IsFinite(multiplier) || cm < 1 || cm > 1000 || multiplier < .25 || multiplier > 10)
            return;
        if (segment.SleevePrintRepeatCm == cm && segment.SleevePrintMultiplier == multiplier)
            return;
        BeforeEdit();
        segment.SleevePrintRepeatCm = cm;
        segment.SleevePrintMultiplier = multiplier;
        RefreshViews();
        ShowProperties(segment);
        // PitchMm is divided by 10 to show the pitch in centimetres.
        _status.Text = $"Serigrafia: passo {SleevePrinting.PitchMm(segment) / 10:0.##} cm, moltiplicatore ×{multiplier:0.##}.";
    }

    /// <summary>
    /// There is no unchanged check here; the print colour and spacing fields are left as they are.
    /// </summary>
    private void RemoveCovering(HarnessSegment segment)
    {
        BeforeEdit();
        segment.Sleeve = "";
        segment.SleeveCatalogKey = "";
        segment.SleeveManufacturer = "";
        segment.SleeveDisplayDiameterMm = 0;
        RefreshViews();
        ShowProperties(segment);
        _status.Text = "Copertura rimossa: il tratto resta collegato e tratteggiato.";
    }

    private async Task ChooseCovering(HarnessSegment segment)
    {
        // The catalog is opened filtered by category, and the result is null when the dialog is
        // dismissed.
        var item = await new ComponentCatalogWindow("Covering").ShowDialog<ComponentCatalogItem?>(this);
        if (item != null)
            ApplyCovering(segment, item);
    }

    private async Task ChooseHeatShrink(HarnessSegment segment, Point? position = null)
    {
        // A heat-shrink pick is not applied directly: it prefills a new surface item that the user
        // still confirms in EditSurfaceItem.
        var item = await new ComponentCatalogWindow("Heat Shrink").ShowDialog<ComponentCatalogItem?>(this);
        if (item != null)
            await EditSurfaceItem(segment, null, item, position);
    }

    private async Task ChooseAccessory(HarnessNode node)
    {
        var item = await new ComponentCatalogWindow("Boot", "Backshell").ShowDialog<ComponentCatalogItem?>(this);
        if (item == null)
            return;
        // AddCatalogAccessory takes no node argument, so the node is selected first.
        _canvas.SelectConnector(node);
        _canvas.AddCatalogAccessory(item.Key, item.Part, item.Category);
        _status.Text = item.Part + " associato a " + node.Name + ". Segue il punto quando lo sposti; puoi regolarlo e ruotarlo.";
    }

    private async Task EditSegmentLength(HarnessSegment segment)
    {
        // The spinner's minimum is 1, so a stored length of 0 displays as 1. Pressing Apply then
        // stores 1, because 1 differs from 0.
        var value = new NumericUpDown
        {
            Name = "CableLength",
            Minimum = 1,
            Maximum = 1_000_000,
            Value = (decimal)Math.Clamp(segment.LengthMm, 1, 1_000_000),
            Increment = 10
        };
        var dialog = new Window
        {
            Title = "Lunghezza del tratto",
            Width = 440,
            Height = 255,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false
        };
        var panel = new StackPanel { Margin = new Thickness(22), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = "Lunghezza reale [mm]", FontWeight = Avalonia.Media.FontWeight.SemiBold });
        panel.Children.Add(value);
        panel.Children.Add(new TextBlock { Text = "La lunghezza è indipendente dalla forma disegnata.", TextWrapping = TextWrapping.Wrap });
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10 };
        var apply = new Button { Content = "Applica", IsDefault = true };
        var cancel = new Button { Content = "Annulla", IsCancel = true };
        // IsDefault and IsCancel map Enter and Escape to these buttons. An emptied field closes
        // with null, which counts as cancel.
        apply.Click += (_, _) => dialog.Close(value.Value);
        cancel.Click += (_, _) => dialog.Close(null);
        buttons.Children.Add(apply);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        dialog.Content = panel;
        var result = await dialog.ShowDialog<decimal?>(this);
        // The comparison is made in double, the model's type, so re-applying the same length
        // records no edit.
        if (result is not decimal length || (double)length == segment.LengthMm)
            return;
        BeforeEdit();
        segment.LengthMm = (double)length;
        RefreshViews();
        ShowProperties(segment);
        _status.Text = $"Lunghezza tratto: {length:0.##} mm.";
    }

    private async Task EditSurfaceItem(HarnessSegment segment, HarnessSurfaceItem? existing, ComponentCatalogItem? catalogItem = null, Point? position = null)
    {
        // The dialog edits a copy, so cancelling leaves the existing item untouched; a new item is
        // made when there is none.
        var item = existing?.Copy() ?? new HarnessSurfaceItem();
        // The click point becomes a fraction of the path. The nearest point's parameter becomes a
        // distance along the arc, which is divided by the arc length. Example: 30 mm along a 120
        // mm path gives 0.25. Math.Max prevents division by zero on a zero-length path.
        if (position is Point p)
        {
            var path = _canvas.SurfacePath(segment);
            var arc = new HarnessArc(path);
            item.Position = arc.DistanceAtFraction(path.Nearest(p).Item2) / Math.Max(1e-9, arc.Length);
        }
        // Catalog data fills the item before the dialog opens, so the user sees and can change it.
        if (catalogItem != null)
            SurfaceItemWindow.ApplyCatalog(item, catalogItem);
        var result = await new SurfaceItemWindow(item).ShowDialog<HarnessSurfaceItem?>(this);
        if (result == null)
            return;
        BeforeEdit();
        // An existing item is matched by Id. If it is no longer in the list, the result is
        // appended instead of replacing anything.
        var index = existing == null ? -1 : segment.SurfaceItems.FindIndex(i => i.Id == existing.Id);
        if (index < 0)
            segment.SurfaceItems.Add(result);
        else
            segment.SurfaceItems[index] = result;
        RefreshViews();
        ShowProperties(segment);
        _status.Text = result.Kind == "Label"
            ? "Etichetta applicata. Trascinala lungo il cavo; tasto destro per modificarla."
            : "Spezzone termorestringente applicato. Trascinalo lungo il cavo.";
    }

    private void RemoveSurfaceItem(HarnessSegment segment, HarnessSurfaceItem item)
    {
        // Nothing is recorded when no item has this Id. RemoveAll drops every entry that shares
        // the Id.
        if (!segment.SurfaceItems.Any(i => i.Id == item.Id))
            return;
        BeforeEdit();
        segment.SurfaceItems.RemoveAll(i => i.Id == item.Id);
        RefreshViews();
        ShowProperties(segment);
    }
}
