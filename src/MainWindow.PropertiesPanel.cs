/*
 * Builds the main window's startup form and its properties side panel. The new-project form sits
 * in a startup panel laid over the workspace. The properties panel is rebuilt from scratch each
 * time ShowProperties runs for the current selection. Its text fields commit only when they lose
 * focus, and only if the panel has not been rebuilt and the selection is unchanged. A commit
 * records an undo step through BeforeEdit, applies the update and refreshes the views. The file
 * also connects the wiring diagram to window actions and keeps the connector catalog dialog from
 * opening twice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ValmeLix.Controls;
using ValmeLix.Models;

namespace ValmeLix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Lays out the new-project form in a centred column and hands all validation and button
    /// behaviour to BindNewProjectForm, which gets the five boxes, the warning label and both
    /// buttons.
    /// </summary>
    private void ShowProjectForm(HarnessBuildMode mode)
    {
        var body = new StackPanel { Spacing = 9, Margin = new Thickness(22), MaxWidth = 600, HorizontalAlignment = HorizontalAlignment.Center };
        body.Children.Add(new TextBlock { Text = "DATI PROGETTO — " + (mode == HarnessBuildMode.Classic ? "CLASSIC" : "MOTORSPORT"), FontSize = 22, FontWeight = FontWeight.Bold });
        // The local Field appends its label and box to the column when called, so the order of
        // these calls is the on-screen order; revision and allowance start with prefilled
        // defaults, the rest empty.
        var name = Field("Nome progetto *", ""); var code = Field("Codice progetto", ""); var rev = Field("Revisione", "REV.00"); var allowance = Field("Riserva lavorazione (mm)", "100"); var notes = Field("Note", "");
        // The warning label is added after the fields, so messages appear just above the buttons.
        var warn = new TextBlock { Foreground = Brushes.DarkRed }; body.Children.Add(warn);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        var ok = new Button { Content = "CREA PROGETTO", Padding = new Thickness(20, 11), Background = StudioTheme.Accent }; row.Children.Add(ok);
        var back = new Button { Content = "Indietro", Padding = new Thickness(18, 11) }; row.Children.Add(back);
        BindNewProjectForm(mode, name, code, rev, allowance, notes, warn, ok, back);
        body.Children.Add(row);
        // Shown through SetStartupPanel, so any earlier startup page is replaced instead of
        // stacked.
        SetStartupPanel(body);

        // Local helper writing into this form's column; unlike the instance Field below, it adds
        // no focus-loss commit logic.
        TextBox Field(string label, string value)
        {
            body.Children.Add(new TextBlock { Text = label, FontWeight = FontWeight.SemiBold });
            var box = new TextBox { Text = value };
            body.Children.Add(box);
            return box;
        }
    }

    /// <summary>A number typed with a comma or a dot; unparsable text gives the fallback.</summary>
    private static double Num(string text, double fallback)
        => double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) ? value : fallback;

    /// <summary>An angle in degrees wrapped into 0–360; unparsable text gives 0.</summary>
    private static double Norm(string text) => (Num(text, 0) % 360 + 360) % 360;

    /// <summary>
    /// Switches the canvas into cable-exit picking for this connector; the click itself is handled
    /// by the canvas, and only the status hint is set here.
    /// </summary>
    private void StartConnectorExitEdit(HarnessNode node)
    {
        _canvas.BeginCableExitSelection(node);
        _status.Text = "USCITA CAVI: clicca sul bordo della spina " + node.Name + ". Esc annulla.";
    }

    private void SaveConnectorExitToCatalog(HarnessNode node)
    {
        // Stores the node's current CableExitX/CableExitY as library defaults under its
        // ConnectorVisualKey, so the saved point is whatever the canvas last set.
        ConnectorLibraryWindow.SaveAnchorDefaults(node.ConnectorVisualKey, node.CableExitX, node.CableExitY);
        _status.Text = "Uscita cavi salvata nella libreria per " + node.ConnectorVisualKey + ".";
    }

    private void SetStartupPanel(Avalonia.Controls.Control content)
    {
        // The old panel is removed first so the workspace holds at most one startup panel; the new
        // one wraps the content in an auto-scrolling viewer on an opaque background that covers
        // the workspace beneath.
        if (_startupPanel != null) _workspace.Children.Remove(_startupPanel);
        _startupPanel = new Border { Background = new SolidColorBrush(Color.Parse("#F4F6F9"), 1), Child = StudioTheme.LightSurface(new ScrollViewer { Content = content, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto }) };
        _workspace.Children.Add(_startupPanel);
    }

    /// <summary>
    /// Safe to call when no startup page is shown; the field is cleared so a later SetStartupPanel
    /// has nothing to remove.
    /// </summary>
    private void HideStartupPage() { if (_startupPanel != null) _workspace.Children.Remove(_startupPanel); _startupPanel = null; }
    /// <summary>
    /// Changes the canvas tool, syncs the studio toolbar and writes a matching hint; every tool not
    /// named in the switch, selection included, falls to the discard arm's selection hint.
    /// </summary>
    private void SetTool(EditorTool tool) { _canvas.SetTool(tool); UpdateStudioTools(tool); _status.Text = tool switch { EditorTool.Harness => "DISEGNA FASCIO: passa sul bordo della spina, clicca il cerchio blu e clicca la destinazione. Puoi anche trascinare. Esc annulla.", EditorTool.Branch => "DIRAMAZIONE: clicca su un fascio, trascina e rilascia. Il nodo viene creato automaticamente.", EditorTool.Connector => "CONNETTORE: clicca su una estremità libera per applicarlo, oppure su un punto vuoto per inserirlo.", _ => "SELEZIONA: trascina gli elementi; clicca un fascio per modificarne le proprietà." }; }

    private Avalonia.Controls.Control MakeDesigner() => MakeStudioDesigner();

    /// <summary>
    /// Adds a labelled box to the properties panel that commits through update when it loses focus,
    /// not on each keystroke.
    /// </summary>
    private Avalonia.Controls.TextBox Field(string label, string value, Action<string> update)
    {
        _props.Children.Add(new TextBlock { Text = label, FontWeight = FontWeight.SemiBold });
        var box = new TextBox { Text = value };
        // The generation is captured now because clearing the panel can make a focused box lose
        // focus after a rebuild; without this check its stale text would be written into the newly
        // shown object.
        int generation = _propertyGeneration;
        box.LostFocus += (_, _) =>
        {
            // Three guards: the panel is being rebuilt, the box belongs to an older build, or the
            // canvas selection has moved away from the object this panel was built for.
            if (_updatingProperties || generation != _propertyGeneration || _canvas.Selected != _propertiesSelection)
                return;
            // Compared with the text the box was created with, so focusing and leaving a field
            // without editing records no undo step.
            if ((box.Text ?? "") == value) return;
            // Registra lo stato precedente solo quando il valore cambia davvero.
            BeforeEdit();
            // A null Text is passed as an empty string, so update callbacks never receive null.
            update(box.Text ?? "");
            RefreshViews();
        };
        _props.Children.Add(box);
        return box;
    }

    /// <summary>
    /// Rebuilds the whole panel for the given selection: a node, a segment, or anything else,
    /// including null, which shows a hint.
    /// </summary>
    private void ShowProperties(object? selected)
    {
        // While this flag is set, focus-loss commits from boxes removed during the rebuild are
        // ignored; the finally block resets it even if building throws.
        _updatingProperties = true;
        try
        {
        _propertiesSelection = selected;
        // Bumping the generation invalidates every box built earlier, whatever the selection.
        _propertyGeneration++;
        _props.Children.Clear();
        _props.Children.Add(new TextBlock { Text = "PROPRIETÀ", FontSize = 19, FontWeight = FontWeight.Bold });
        var node = selected as HarnessNode;
        if (node != null)
        {
            // The name field appears for every node kind.
            Field("Nome", node.Name, v => node.Name = v);
            if (node.Kind == NodeKind.Connector)
            {
                _props.Children.Add(new TextBlock { Text = "Etichetta gialla: trascinala sul disegno per spostarla.", TextWrapping = TextWrapping.Wrap });
                var reset = new Button { Content = "Ripristina posizione etichetta" };
                reset.Click += (_, _) => { _canvas.ResetConnectorLabel(node); RefreshViews(); };
                _props.Children.Add(reset);
            }
            // Connectors and accessories both edit ConnectorPart, only under different labels.
            if (node.Kind == NodeKind.Connector) Field("Codice connettore", node.ConnectorPart, v => node.ConnectorPart = v);
            else if (node.Kind == NodeKind.Accessory)
            {
                Field("Codice accessorio", node.ConnectorPart, v => node.ConnectorPart = v);
                // Norm wraps the angle: "-90" gives (-90 % 360 + 360) % 360 = 270, "370" gives 10;
                // the label offset is cleared so the label is placed again for the new angle.
                Field("Rotazione [gradi]", node.RotationDeg.ToString("0.##"), v => { node.RotationDeg = Norm(v); _canvas.ClearLabelOffset(node); });
                // Unparsable text keeps the current scale, or 1 if it is not positive; the result
                // is clamped, so "10" becomes 6 and "-2" becomes 0,25.
                Field("Scala grafica (0,25–6)", node.ConnectorScale.ToString("0.##"), v => node.ConnectorScale = Math.Clamp(Num(v, node.ConnectorScale <= 0 ? 1 : node.ConnectorScale), .25, 6));
                _props.Children.Add(new TextBlock { Text = "Trascina l’accessorio vicino alla spina. Ruota con il cerchio arancione oppure R / Shift+R.", TextWrapping = TextWrapping.Wrap });
            }
            else if (node.Kind == NodeKind.Terminal || node.Kind == NodeKind.Splice)
            {
                Field("Descrizione elettrica", node.ElectricalDescription, v => node.ElectricalDescription = v);
                Field("Hardware / metodo", node.HardwareSpec, v => node.HardwareSpec = v);
                _props.Children.Add(new TextBlock { Text = node.Kind == NodeKind.Splice ? "PIN 0. Distanze dal PINOUT EDITOR; nessun simbolo sul layout." : "PIN 0 nella Wiring List. La posizione sul layout si cambia trascinando il simbolo; le lunghezze dipendono dai tratti fisici collegati.", TextWrapping = TextWrapping.Wrap });
            }
            // The flip-state text reflects the node as it was when this panel was built.
            if (node.Kind == NodeKind.Connector || node.Kind == NodeKind.Accessory)
            {
                var flipH = new Button { Content = "↔ Ribalta orizzontale" };
                flipH.Click += (_, _) => FlipSelected(true);
                _props.Children.Add(flipH);
                var flipV = new Button { Content = "↕ Ribalta verticale" };
                flipV.Click += (_, _) => FlipSelected(false);
                _props.Children.Add(flipV);
                _props.Children.Add(new TextBlock { Text = $"Ribaltata: orizzontale {(node.FlipHorizontal ? "sì" : "no")}, verticale {(node.FlipVertical ? "sì" : "no")}. Clic sul bordo per agganciare un cavo.", TextWrapping = TextWrapping.Wrap });
            }
            // Connectors get their rotation field after the flip buttons, unlike accessories,
            // which get it with their other fields.
            if (node.Kind == NodeKind.Connector)
                Field("Rotazione [gradi]", node.RotationDeg.ToString("0.##"), v => { node.RotationDeg = Norm(v); _canvas.ClearLabelOffset(node); });
            if (node.Kind == NodeKind.Connector)
            {
                // Only connectors with a library visual get the scale and cable-exit section.
                if (!string.IsNullOrWhiteSpace(node.ConnectorVisualKey))
                {
                    _props.Children.Add(new TextBlock { Text = "SPINA IMPORTATA — SCALA E USCITA CAVI", FontWeight = FontWeight.Bold, Margin = new Thickness(0, 12, 0, 2) });
                    Field("Scala grafica (1 = dimensione della libreria)", node.ConnectorScale.ToString("0.##", CultureInfo.InvariantCulture), v =>
                    {
                        // Stricter than the accessory rule: unparsable, zero or negative text
                        // becomes 1 instead of keeping the old scale, then the clamp applies, so
                        // "0" gives 1, "5" gives 3 and "0,2" gives 0,35; the whole label is then
                        // reset, not just its offset.
                        node.ConnectorScale = Math.Clamp(double.TryParse(v.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var scale) && scale > 0 ? scale : 1, .35, 3);
                        _canvas.ResetConnectorLabel(node);
                    });
                    _props.Children.Add(new TextBlock { Text = "Rotazione: cerchio arancione con il mouse, R / Shift+R dalla tastiera. Alt per passi di 1°.", TextWrapping = TextWrapping.Wrap });
                    _props.Children.Add(new TextBlock { Text = "Dimensioni: trascina uno degli 8 quadratini blu sul riquadro. Le proporzioni restano uguali; il punto opposto resta fermo. Esc annulla.", TextWrapping = TextWrapping.Wrap });
                    _props.Children.Add(new TextBlock { Text = "NUOVO CAVO: passa sul bordo desiderato della spina, clicca il cerchio BLU e clicca la destinazione. Puoi anche trascinare. L'estremità bianca del cavo selezionato regola il suo attacco; il punto verde regola l'uscita predefinita dei cavi precedenti.", TextWrapping = TextWrapping.Wrap });
                    var exitPanel = new StackPanel { Spacing = 5 };
                    var align = new Avalonia.Controls.Button { Content = "Centra attacco sul bordo dell'immagine" };
                    // AlignSelectedCableExit reports success as a bool, and the status text tells
                    // the user whether to check the green point or drag it by hand.
                    align.Click += (_, _) => _status.Text = _canvas.AlignSelectedCableExit() ? "Attacco centrato sul lato più vicino e tangente allineata. Verifica il punto verde sull'uscita della spina." : "Centraggio non disponibile: posiziona l'uscita trascinando il punto verde.";
                    exitPanel.Children.Add(align);
                    var exitBtn = new Avalonia.Controls.Button { Content = "IMPOSTA USCITA CAVI (clic sul disegno)" }; exitBtn.Click += (_, _) => StartConnectorExitEdit(node); exitPanel.Children.Add(exitBtn);
                    var saveExit = new Avalonia.Controls.Button { Content = "Salva uscita nella libreria" }; saveExit.Click += (_, _) => SaveConnectorExitToCatalog(node); exitPanel.Children.Add(saveExit);
                    _props.Children.Add(new Avalonia.Controls.Expander { Header = "Uscita predefinita / cavi precedenti", Content = exitPanel });
                }
                // The button label shows the pin count as it was when the panel was built.
                var pin = new Avalonia.Controls.Button { Content = "MODIFICA PINOUT (" + node.PinCount + " vie)", Background = StudioTheme.Accent };
                pin.Click += (_, _) => OpenPinout(node);
                _props.Children.Add(pin);
            }
            _props.Children.Add(new TextBlock { Text = "Nome univoco richiesto per la Wiring List.", Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap });
            _props.Children.Add(new TextBlock { Text = $"Tipo: {node.Kind}   |   ID: {node.Id}", TextWrapping = TextWrapping.Wrap });
        }
        else if (selected is HarnessSegment s)
        {
            // Unparsable text keeps the current length, and any result is kept at least 0,1 mm, so
            // "0" gives 0,1.
            Field("Lunghezza reale [mm]", s.LengthMm.ToString("0.##"), v => s.LengthMm = Math.Max(0.1, Num(v, s.LengthMm)));
            AddMaterialProperties(s);
            // Remembers where the shape controls begin, so GroupStudioProperties groups only what
            // is added from here on; material controls stay outside the group.
            int styleFirstControl = _props.Children.Count;
            // Any PathStyle other than "Lineare" is shown as "Curvo".
            var pathChoice = new ComboBox { ItemsSource = new[] { "Curvo", "Lineare" }, SelectedItem = s.PathStyle == "Lineare" ? "Lineare" : "Curvo" };
            // The panel is rebuilt after a path change, since the curve buttons depend on it.
            var segmentHandlers = new SegmentStyleHandlers { pathChoice = pathChoice, target = new() { owner = new() { window = this }, s = s, rebuildPanel = () => ShowProperties(s) } };
            pathChoice.SelectionChanged += segmentHandlers.OnPathStyleChanged;
            _props.Children.Add(new TextBlock { Text = "Percorso grafico", Margin = new Thickness(0, 8, 0, 2) });
            _props.Children.Add(pathChoice);
            _props.Children.Add(new TextBlock { Text = "Clicca ancora sul cavo selezionato per aggiungere un punto. Trascina punti e maniglie BLU; doppio clic su un punto per rimuoverlo. Alt: tangente indipendente. Le estremità seguono le spine.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4) });
            _props.Children.Add(new TextBlock { Text = $"Punti intermedi: {s.CurvePoints.Count}" });
            // Adding a point is disabled for straight segments, since it only applies to curves.
            var addPoint = new Button { Content = "Aggiungi punto alla curva", IsEnabled = s.PathStyle != "Lineare" }; addPoint.Click += (_, _) => _canvas.AddSelectedCurvePoint(); _props.Children.Add(addPoint);
            var resetCurve = new Button { Content = "Ripristina curva automatica" }; resetCurve.Click += (_, _) => _canvas.ResetSelectedCurve(); _props.Children.Add(resetCurve);
            _props.Children.Add(new TextBlock { Text = "Tipo tratto" });
            var typeChoice = new ComboBox { ItemsSource = new[] { "Automatico", "Tronco principale", "Tronco secondario", "Diramazione", "Filo singolo" }, SelectedItem = s.SegmentType };
            // Set after construction because the type box is created later than the handlers
            // object that needs it.
            segmentHandlers.typeChoice = typeChoice;
            typeChoice.SelectionChanged += segmentHandlers.OnSegmentTypeChanged;
            _props.Children.Add(typeChoice);
            // Zero selects the graphic estimate, and negative input is raised to zero.
            Field("Diametro fascio [mm] (0 = stima grafica)", s.DiameterMm.ToString("0.##"), v => s.DiameterMm = Math.Max(0, Num(v, s.DiameterMm)));
            GroupStudioProperties(styleFirstControl, "StudioCableShape", "Forma e dimensioni");
            int infoFirstControl = _props.Children.Count;
            _props.Children.Add(new TextBlock { Text = "Trascina la lunghezza scritta sul disegno per spostarla lungo questo tratto. I millimetri restano invariati.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray });
            _props.Children.Add(new TextBlock { Text = "Il diametro automatico è una stima VISIVA: non usarlo per taglio o scelta guaina.", Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap });
            _props.Children.Add(new TextBlock { Text = $"Da: {s.FromId}\nA: {s.ToId}", TextWrapping = TextWrapping.Wrap });
            _props.Children.Add(new TextBlock { Text = "Le quote riportano lunghezze reali assegnate, non la distanza grafica in pixel.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray });
            GroupStudioProperties(infoFirstControl, "StudioCableInfo", "Informazioni sul tratto");
        }
        else _props.Children.Add(new TextBlock { Text = "Seleziona un nodo, un connettore o un tratto del cablaggio per modificarne i dati.", TextWrapping = TextWrapping.Wrap });
        // Segments already show this note inside their info group, so it is added here only for
        // other selections.
        if (selected is not HarnessSegment) _props.Children.Add(new TextBlock { Text = "Le quote riportano lunghezze reali assegnate, non la distanza grafica in pixel.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray });
        }
        finally
        {
            // Runs in finally so the panel is restyled for the selection even when building fails
            // partway.
            RestyleStudioProperties(selected);
            _updatingProperties = false;
        }
    }

    /// <summary>
    /// Hands the wiring diagram view its callbacks into this window: new wire, switching to the
    /// third tab, undo capture, catalog insert, pinout editor, wire between given pins, and PDF
    /// export.
    /// </summary>
    private Avalonia.Controls.Control MakeWiringDiagram() => StudioTheme.LightSurface(
        WiringDiagramView.Create(_project,
            () => OpenDiagramWire(null, 0, null, 0),
            () => _tabs.SelectedIndex = 2,
            BeforeEdit,
            () => AddDiagramConnectorFromCatalog(),
            OpenPinout,
            (a, ap, b, bp) => OpenDiagramWire(a, ap, b, bp),
            async () => await ExportHarnessPdf(null, false, true)));

    /// <summary>
    /// async void, so every exception is caught here and shown in the status bar instead of
    /// escaping the event loop.
    /// </summary>
    private async void AddDiagramConnectorFromCatalog()
    {
        // The flag blocks a second catalog dialog while one is already opening or open.
        if (_diagramDialogOpening) return;
        _diagramDialogOpening = true;
        try
        {
            // The catalog opens modally, filtered to connectors; a null result means the user
            // closed it without a choice, and nothing is inserted.
            var selected = await new ComponentCatalogWindow(new[] { "Connector" })
                .ShowDialog<ComponentCatalogItem?>(this);
            if (selected != null) InsertDiagramConnector(selected);
        }
        catch (Exception ex)
        {
            _status.Text = "Inserimento spina: " + ex.Message;
        }
        finally
        {
            // Cleared in finally so a failed or cancelled dialog does not block later inserts.
            _diagramDialogOpening = false;
        }
    }
}
