/*
 * Builds the property-panel controls for a harness segment's sleeve, sleeve print and surface
 * items, and implements snapshot undo/redo plus connector copy, paste, duplicate, context menu and
 * delete. Every mutating operation here calls BeforeEdit first, which pushes a JSON snapshot of
 * Document onto the undo stack and clears redo. Undo and Redo move snapshots between the two
 * stacks, and Restore reloads them with _restoring set so the reload itself records no history.
 * Copies are deep JSON round-trips with a fresh Id and cleared pin destinations, named with the
 * first free CONn.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Input;
using ValmeLix.Controls;
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ValmeLix.Models;

namespace ValmeLix;

public sealed partial class MainWindow : Window
{
    public string? StartupProjectPath { get; init; }

    /// <summary>
    /// Appends controls to _props in two blocks, sleeve options and labels/heat-shrink. Each block
    /// records the child index where it starts, so GroupStudioProperties can collect everything
    /// added after that index into one named group.
    /// </summary>
    private void AddMaterialProperties(HarnessSegment segment)
    {
        var checkWires = new Button
        {
            Name = "SegmentPhysicalWires",
            Content = $"Fili nel tratto: {SegmentWireCount(segment)} · controlla percorsi"
        };
        checkWires.Click += async (_, _) => await ShowPhysicalWires(segment);
        _props.Children.Add(checkWires);

        var sleeveStartIndex = _props.Children.Count;
        // Editing the sleeve text by hand clears the catalog key, manufacturer and display
        // diameter, so they stop describing whatever article was picked before.
        Field("Guaina / protezione", segment.Sleeve, v =>
        {
            segment.Sleeve = v;
            segment.SleeveCatalogKey = "";
            segment.SleeveManufacturer = "";
            segment.SleeveDisplayDiameterMm = 0;
        });

        // Print colour, spacing and diameter controls appear only when a sleeve is set.
        if (!string.IsNullOrWhiteSpace(segment.Sleeve))
        {
            _props.Children.Add(new TextBlock { Text = "Colore serigrafia sulla guaina" });
            // Any stored colour other than "Giallo", including empty, is shown as "Bianco".
            var printColor = new ComboBox
            {
                Name = "SleevePrintColor",
                ItemsSource = new[] { "Bianco", "Giallo" },
                SelectedItem = segment.SleevePrintColor == "Giallo" ? "Giallo" : "Bianco"
            };
            printColor.SelectionChanged += (_, _) =>
            {
                // Writes are skipped while _updatingProperties is set, or once the selection has
                // moved to another item, so a stale panel cannot change a segment that is no
                // longer selected.
                if (!_updatingProperties && _canvas.Selected == segment &&
                    printColor.SelectedItem is string color)
                    SetSleevePrintColor(segment, color);
            };
            _props.Children.Add(printColor);

            _props.Children.Add(new TextBlock { Text = "Ripeti serigrafia ogni [cm]" });
            // A non-finite stored spacing falls back to 20 cm, and the result is clamped into the
            // control's 1–1000 range: 0 shows as 1, 5000 shows as 1000.
            var repeat = new NumericUpDown
            {
                Name = "SleevePrintRepeatCm",
                Minimum = 1,
                Maximum = 1000,
                Increment = 1,
                Value = (decimal)Math.Clamp(
                    double.IsFinite(segment.SleevePrintRepeatCm)
                        ? segment.SleevePrintRepeatCm
                        : 20.0,
                    1.0,
                    1000.0)
            };
            // A typed value is committed when the field is left: a commit rebuilds the panel,
            // which would drop the rest of the typing. A spin commits once its step is applied.
            void CommitRepeat()
            {
                // Only the repeat value comes from this control; the stored multiplier is passed
                // through unchanged.
                if (!_updatingProperties && _canvas.Selected == segment &&
                    repeat.Value.HasValue)
                    SetSleevePrintSpacing(
                        segment,
                        (double)repeat.Value.Value,
                        segment.SleevePrintMultiplier);
            }
            repeat.LostFocus += (_, _) => CommitRepeat();
            repeat.Spinned += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(CommitRepeat);
            _props.Children.Add(repeat);

            _props.Children.Add(new TextBlock { Text = "Moltiplicatore ripetizioni" });
            var multiplier = new NumericUpDown
            {
                Name = "SleevePrintMultiplier",
                Minimum = 0.25m,
                Maximum = 10m,
                Increment = 0.25m,
                Value = (decimal)Math.Clamp(
                    double.IsFinite(segment.SleevePrintMultiplier)
                        ? segment.SleevePrintMultiplier
                        : 1.0,
                    0.25,
                    10.0)
            };
            // Mirrors CommitRepeat: keeps the stored repeat and takes the multiplier, which
            // defaults to 1.0 when not finite and is clamped to 0.25–10 in steps of 0.25.
            void CommitMultiplier()
            {
                if (!_updatingProperties && _canvas.Selected == segment &&
                    multiplier.Value.HasValue)
                    SetSleevePrintSpacing(
                        segment,
                        segment.SleevePrintRepeatCm,
                        (double)multiplier.Value.Value);
            }
            multiplier.LostFocus += (_, _) => CommitMultiplier();
            multiplier.Spinned += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(CommitMultiplier);
            _props.Children.Add(multiplier);
            // The pitch from SleevePrinting.PitchMm is in millimetres and is divided by 10 for
            // display: 200 mm shows as "20 cm", with at most two decimals.
            _props.Children.Add(new TextBlock
            {
                Text =
                    $"Passo effettivo: {SleevePrinting.PitchMm(segment) / 10d:0.##} cm. ×2 raddoppia le ripetizioni; ×0,5 le dimezza. Il passo usa la lunghezza reale assegnata.",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            });

            Field("Diametro grafico guaina [mm] (0 = automatico)",
                segment.SleeveDisplayDiameterMm.ToString("0.##"),
                v =>
                {
                    // Accepts numbers in the current culture's format from 0 to 100; unparsable or
                    // out-of-range input is ignored and the previous diameter stays.
                    if (double.TryParse(v, NumberStyles.Float,
                            CultureInfo.CurrentCulture, out var d) &&
                        d is >= 0 and <= 100)
                        segment.SleeveDisplayDiameterMm = d;
                });
            var nominal = CoveringDimensions.NominalDiameterMm(segment.Sleeve);
            // The hint is only added when a nominal diameter can be derived from the sleeve text.
            if (nominal.HasValue)
            {
                _props.Children.Add(new TextBlock
                {
                    Text =
                        $"Misura articolo: {nominal.Value:0.###} mm prima del restringimento. Usata come proporzione grafica; puoi regolare il diametro qui sopra.",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                });
            }
        }

        var chooseSleeve = new Button
        {
            Content = string.IsNullOrWhiteSpace(segment.Sleeve)
                ? "Seleziona copertura / guaina"
                : "Cambia copertura / guaina"
        };
        chooseSleeve.Click += async (_, _) => await ChooseCovering(segment);
        _props.Children.Add(chooseSleeve);
        GroupStudioProperties(
            sleeveStartIndex,
            "StudioSleeveOptions",
            "Guaina e serigrafia");

        // Start of the second group, measured after the sleeve group has been built.
        var bandStartIndex = _props.Children.Count;
        var addLabel = new Button { Content = "Aggiungi etichetta bianca / gialla" };
        // Passing null as the item makes EditSurfaceItem create a new label rather than edit an
        // existing one.
        addLabel.Click += async (_, _) => await EditSurfaceItem(segment, null);
        _props.Children.Add(addLabel);
        var addShrink = new Button { Content = "Applica spezzone termorestringente" };
        addShrink.Click += async (_, _) => await ChooseHeatShrink(segment);
        _props.Children.Add(addShrink);
        foreach (var item in segment.SurfaceItems)
        {
            // Items whose Kind is "Label" show colour and text; every other kind is listed as a
            // heat-shrink piece by its Part.
            var row = new Button
            {
                Content = item.Kind == "Label"
                    ? $"Etichetta {item.Color}: {item.Text}"
                    : $"Spezzone: {item.Part}",
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left
            };
            row.Click += async (_, _) => await EditSurfaceItem(segment, item);
            _props.Children.Add(row);
        }
        _props.Children.Add(new TextBlock
        {
            Text =
                "Tasto destro sul cavo: lunghezza, guaina, etichetta e diramazione. Le etichette si trascinano lungo la curva.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        GroupStudioProperties(
            bandStartIndex,
            "StudioLabelOptions",
            "Etichette e termorestringenti");
    }

    /// <summary>
    /// Each history entry is a full serialized copy of Document, not a diff.
    /// </summary>
    private string Snapshot() => JsonSerializer.Serialize(Document);

    /// <summary>
    /// Must be called before a change is applied so the pushed snapshot is the state to return to.
    /// When the stack exceeds HistoryLimit it is rebuilt: enumeration runs newest first, Take keeps
    /// the newest entries and Reverse lets pushing restore them with the newest on top. With a
    /// limit of 3 and stack D C B A (top first), D C B is kept and pushed back as B, C, D. Redo is
    /// cleared because a new edit starts a new branch.
    /// </summary>
    private void BeforeEdit()
    {
        if (_restoring) return;
        _undo.Push(Snapshot());
        if (_undo.Count > HistoryLimit)
        {
            var kept = _undo.Take(HistoryLimit).Reverse().ToArray();
            _undo.Clear();
            foreach (var state in kept) _undo.Push(state);
        }
        _redo.Clear();
    }

    private void ResetHistory()
    {
        _undo.Clear();
        _redo.Clear();
    }

    private void Restore(string state)
    {
        // A snapshot that deserializes to null is ignored and the current document stays.
        var loaded = JsonSerializer.Deserialize<HarnessProject>(state);
        if (loaded is null) return;
        _restoring = true;
        try
        {
            SetDocument(loaded);
            RefreshViews();
        }
        finally
        {
            _restoring = false;
        }
    }

    private void Undo()
    {
        if (_undo.Count == 0)
        {
            _status.Text = "Nessuna operazione da annullare.";
            return;
        }
        // The current state goes onto redo before the undo entry is applied, so Redo can return to
        // it.
        _redo.Push(Snapshot());
        Restore(_undo.Pop());
        _status.Text = "Operazione annullata · Ctrl+Y per ripristinare";
    }

    private void Redo()
    {
        if (_redo.Count == 0)
        {
            _status.Text = "Nessuna operazione da ripristinare.";
            return;
        }
        // Symmetric to Undo: the current state is saved onto undo before the redo entry replaces
        // it.
        _undo.Push(Snapshot());
        Restore(_redo.Pop());
        _status.Text = "Operazione ripristinata";
    }

    /// <summary>
    /// The JSON round-trip gives a deep copy that shares no objects with the original. The Name is
    /// kept, so callers assign a new one; the new Id is a 32-character hex GUID.
    /// </summary>
    private static HarnessNode CopyOf(HarnessNode original)
    {
        var json = JsonSerializer.Serialize(original);
        var copy = JsonSerializer.Deserialize<HarnessNode>(json)!;
        copy.Id = Guid.NewGuid().ToString("N");
        // Copies never carry pin-destination links.
        foreach (var pin in copy.Pins)
        {
            pin.Destination = "";
            pin.DestinationPin = 0;
        }
        return copy;
    }

    private string NextConnectorName()
    {
        // Comparison ignores case, so an existing "con2" also blocks CON2. With CON1 and CON3 in
        // use, the result is CON2. The loop ends because the set of used names is finite.
        var used = _project.Nodes.Select(n => n.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (var i = 1; ; i++)
        {
            var candidate = $"CON{i}";
            if (!used.Contains(candidate)) return candidate;
        }
    }

    private void CopyConnector()
    {
        if (_canvas.Selected is not HarnessNode node || node.Kind != NodeKind.Connector)
        {
            _status.Text = "Seleziona una spina da copiare.";
            return;
        }
        // Stores a copy rather than the node, so later edits to the original do not change what is
        // pasted, and resets the paste offset.
        _copiedConnector = CopyOf(node);
        _pasteCount = 0;
        _status.Text = $"Copiata {node.Name}: premi Ctrl+V per incollare.";
    }

    private void PasteConnector()
    {
        if (_copiedConnector is null)
        {
            _status.Text = "Copia prima una spina.";
            return;
        }
        BeforeEdit();
        // Copies the clipboard again so it can be pasted any number of times. Each paste moves 35
        // further from the copied position: +35, then +70.
        var copy = CopyOf(_copiedConnector);
        copy.Name = NextConnectorName();
        _pasteCount++;
        copy.X += 35 * _pasteCount;
        copy.Y += 35 * _pasteCount;
        _project.Nodes.Add(copy);
        _canvas.SelectConnector(copy);
        RefreshViews();
        _status.Text = $"Incollata {copy.Name}, senza fasci o destinazioni pin.";
    }

    private void DuplicateSelected(int count)
    {
        if (_canvas.Selected is not HarnessNode node || node.Kind != NodeKind.Connector)
        {
            _status.Text = "Seleziona prima una spina.";
            return;
        }
        // One snapshot for the whole batch, so a single undo removes all copies.
        BeforeEdit();
        HarnessNode? last = null;
        // The count is clamped to 1–100. Copies form rows of five: i = 0..4 get X offsets 45 to
        // 225 at Y +45, and i = 5 starts the next row at X +45, Y +90.
        for (var i = 0; i < Math.Clamp(count, 1, 100); i++)
        {
            var copy = CopyOf(node);
            // Each copy is added before the next name is chosen, so consecutive copies get
            // distinct names.
            copy.Name = NextConnectorName();
            copy.X += 45 * (1 + i % 5);
            copy.Y += 45 * (1 + i / 5);
            _project.Nodes.Add(copy);
            last = copy;
        }
        if (last is not null) _canvas.SelectConnector(last);
        RefreshViews();
        _status.Text = $"Duplicate {count} spine. Ctrl+Z annulla tutte le copie.";
    }

    private async Task DuplicateMany()
    {
        const int defaultCount = 3;
        if (_canvas.Selected is not HarnessNode node || node.Kind != NodeKind.Connector)
        {
            _status.Text = "Seleziona prima una spina.";
            return;
        }
        var dialog = new Window { Title = "Duplica spine", Width = 370, Height = 210,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false };
        var count = new NumericUpDown { Minimum = 1, Maximum = 100, Value = defaultCount,
            Width = 130, FormatString = "0", Increment = 1 };
        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = $"Quante COPIE di {node.Name}? (esclusa l'originale)" });
        panel.Children.Add(count);
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10 };
        var ok = new Button { Content = "Crea copie" };
        // An empty field is treated as one copy.
        ok.Click += (_, _) => dialog.Close((int)(count.Value ?? 1));
        var cancel = new Button { Content = "Annulla" };
        cancel.Click += (_, _) => dialog.Close(0);
        buttons.Children.Add(ok); buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        dialog.Content = panel;
        // Cancel returns 0, and closing the window without a result yields default(int), which is
        // also 0, so nothing is duplicated.
        var times = await dialog.ShowDialog<int>(this);
        if (times > 0) DuplicateSelected(times);
    }

    /// <summary>
    /// The menu depends on the node kind: junctions only offer an accessory, accessories only offer
    /// rotate, flip and delete, and every other node gets the full connector menu.
    /// </summary>
    private void ShowConnectorContext(HarnessNode node)
    {
        ContextMenu menu = new();
        MenuItem Item(string label, Action act)
        {
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => act();
            return item;
        }
        if (node.Kind == NodeKind.Junction)
        {
            menu.Items.Add(Item("Applica soffietto / giunto", async () =>
                await ChooseAccessory(node)));
            menu.Open(_canvas);
            return;
        }
        if (node.Kind == NodeKind.Accessory)
        {
            menu.Items.Add(Item("Ruota +45°", () => RotateSelected(45)));
            menu.Items.Add(Item("Ribalta orizzontale", () => FlipSelected(true)));
            menu.Items.Add(Item("Ribalta verticale", () => FlipSelected(false)));
            menu.Items.Add(Item("Elimina", DeleteSelected));
            menu.Open(_canvas);
            return;
        }
        menu.Items.Add(Item("Copia  Ctrl+C", CopyConnector));
        menu.Items.Add(Item("Incolla  Ctrl+V", PasteConnector));
        menu.Items.Add(Item("Duplica", () => DuplicateSelected(1)));
        menu.Items.Add(Item("Duplica più volte...", async () => await DuplicateMany()));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Modifica pinout", () => OpenPinout(node)));
        menu.Items.Add(Item("Applica soffietto / adattatore", async () =>
            await ChooseAccessory(node)));
        menu.Items.Add(Item("Ruota +45°", () => RotateSelected(45)));
        menu.Items.Add(Item("Ribalta orizzontale", () => FlipSelected(true)));
        menu.Items.Add(Item("Ribalta verticale", () => FlipSelected(false)));
        menu.Items.Add(Item("Elimina", DeleteSelected));
        menu.Open(_canvas);
    }

    private void DeleteSelected()
    {
        if (_canvas.Selected is HarnessSegment segment)
        {
            BeforeEdit();
            // Only the segment is removed; wires and connectors that used it are left as they are.
            _project.Segments.RemoveAll(s => s.Id == segment.Id);
            // Removing a segment creates a free endpoint.  Never leave that
            // free extremity behind; its accessories are detached where they are drawn.
            foreach (var free in _project.Nodes.Where(n => n.Kind == NodeKind.Junction &&
                !_project.Segments.Any(s => s.FromId == n.Id || s.ToId == n.Id)).ToList())
            {
                _project.Nodes.Remove(free);
                foreach (var accessory in _project.Nodes.Where(n => n.Kind == NodeKind.Accessory && n.AttachedNodeId == free.Id))
                {
                    accessory.X = free.X + accessory.AccessoryOffsetX;
                    accessory.Y = free.Y + accessory.AccessoryOffsetY;
                    accessory.AttachedNodeId = "";
                }
            }
            _canvas.ClearSelection();
            RefreshViews();
            _status.Text =
                "Tratto eliminato · Ctrl+Z per annullare. Controlla eventuali rami rimasti separati.";
            return;
        }
        if (_canvas.Selected is HarnessNode node)
        {
            // Segments refer to nodes by Id, but wires refer to connectors by Name, compared
            // case-insensitively. A node referenced by either is not deleted.
            if (_project.Segments.Any(s => s.FromId == node.Id || s.ToId == node.Id) ||
                _project.Wires.Any(w =>
                    string.Equals(w.FromConnector, node.Name,
                        StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(w.ToConnector, node.Name,
                        StringComparison.OrdinalIgnoreCase)))
            {
                _status.Text =
                    "Punto collegato: elimina prima tratti e fili che lo utilizzano (oppure usa Annulla).";
                return;
            }
            // History is recorded only after the reference check, so a refused delete adds no undo
            // entry.
            BeforeEdit();
            _project.Nodes.RemoveAll(n => n.Id == node.Id);
            // The removed node object still holds its position, so detached accessories are placed
            // at that point plus their stored offset.
            foreach (var accessory in _project.Nodes.Where(n =>
                         n.Kind == NodeKind.Accessory && n.AttachedNodeId == node.Id))
            {
                accessory.X = node.X + accessory.AccessoryOffsetX;
                accessory.Y = node.Y + accessory.AccessoryOffsetY;
                accessory.AttachedNodeId = "";
            }
            _canvas.ClearSelection();
            RefreshViews();
            _status.Text = "Elemento eliminato · Ctrl+Z per annullare";
        }
        else
        {
            _status.Text =
                "Seleziona prima un tratto o un connettore con lo strumento Seleziona.";
        }
    }
}
