/*
 * Builds and wires the main editor window. The constructor lays out a header, update banner,
 * status bar, harness tabs and four document tabs inside the workspace. It routes the canvas
 * events to the property, context-menu and refresh handlers. Keyboard handlers turn key
 * combinations into undo/redo, copy/paste, rotate, delete, tool and save actions. The remaining
 * methods run catalog import, rotate and flip, project details, the pinout and layup editors, and
 * the startup page; the edit paths call BeforeEdit before changing `_project` and then refresh the
 * views or the canvas.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.VisualTree;
using ValmeLix.Controls;
using ValmeLix.Models;

namespace ValmeLix;

/// <summary>
/// Finestra principale dell'editor: disegno, schema elettrico, schede spine e materiali.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shortcuts are ignored when the key comes from inside a TextBox, NumericUpDown or ComboBox,
    /// or any of their descendants, so typing in fields never triggers editor commands.
    /// </summary>
    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Source is Visual sourceVisual && sourceVisual.GetSelfAndVisualAncestors().Any(v => v is TextBox or NumericUpDown or ComboBox))
            return;
        // Durante una trascinatura/rotazione/modifica i tasti scorciatoia non devono
        // interrompere l'operazione in corso. Esc rimane disponibile come uscita sicura.
        if (_canvas.IsRotating || _canvas.IsEditingCurve || _canvas.IsMovingCableExit || _canvas.IsDrawingCable || _canvas.IsMovingSurfaceItem || _canvas.IsResizingConnector || _canvas.IsMovingLengthAnnotation) { if (e.Key != Key.Escape) return; }
        bool ctrl=e.KeyModifiers.HasFlag(KeyModifiers.Control);
        // Ctrl+Shift+Z must be tested before Ctrl+Z, because the Ctrl+Z test does not exclude
        // Shift and would otherwise catch it as Undo.
        if (ctrl&&e.Key==Key.Z&&e.KeyModifiers.HasFlag(KeyModifiers.Shift)) { Redo();e.Handled=true;return; }
        if (ctrl&&e.Key==Key.Z) { Undo();e.Handled=true;return; }
        if (ctrl&&e.Key==Key.Y) { Redo();e.Handled=true;return; }
        // Copy and paste of connectors work only on tab index 0, the layout drawing.
        if (ctrl&&e.Key==Key.C&&_tabs.SelectedIndex==0) { CopyConnector();e.Handled=true;return; }
        if (ctrl&&e.Key==Key.V&&_tabs.SelectedIndex==0) { PasteConnector();e.Handled=true;return; }
        // Only connector and accessory nodes can be rotated; segments and other node kinds leave R
        // unhandled.
        bool rotationTarget=_canvas.Selected is HarnessNode rotatedNode&&(rotatedNode.Kind==NodeKind.Connector||rotatedNode.Kind==NodeKind.Accessory);
        if (e.Key==Key.R&&_tabs.SelectedIndex==0&&rotationTarget)
        {
            // Alt gives a fine step of 1°, otherwise 15°; Shift reverses the direction, so
            // Shift+Alt+R rotates by -1°.
            double rotationStep=e.KeyModifiers.HasFlag(KeyModifiers.Alt)?1:15;
            RotateSelected(e.KeyModifiers.HasFlag(KeyModifiers.Shift)?-rotationStep:rotationStep);
            e.Handled=true; return;
        }
        if (e.Key==Key.Delete && _tabs.SelectedIndex==0) { DeleteSelected(); e.Handled=true; return; }
        // Escape is the only key that gets past the in-progress guard above, and here it returns
        // the editor to the Select tool.
        if (e.Key==Key.Escape) { SetTool(EditorTool.Select); e.Handled=true; }
    }
    /// <summary>
    /// Registered as a tunnelling handler in the constructor, so it sees Ctrl+S before focused
    /// child controls do; whether Shift was held is passed to SaveProject.
    /// </summary>
    private async void OnProjectSaveKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled || e.Key != Key.S || !e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
        // Ctrl+S combined with Alt or Meta is left to other handlers.
        if ((e.KeyModifiers & (KeyModifiers.Alt | KeyModifiers.Meta)) != 0) return;
        e.Handled = true;
        await SaveProject(e.KeyModifiers.HasFlag(KeyModifiers.Shift));
    }

    /// <summary>
    /// The canvas gets the project before its events are subscribed, and the tabs are filled before
    /// UpdateTabHeaders runs.
    /// </summary>
    public MainWindow()
    {
        Title = $"FC QUAMERIA | Harness Designer {AppPaths.DisplayVersion} | Design Studio{(ReleaseChannel.Current.Simulation ? " | PROVA LOCALE" : "")}";
        Width = 1280; Height = 740; MinWidth = 960; MinHeight = 620; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SystemDecorations = SystemDecorations.Full; ExtendClientAreaToDecorationsHint = false;
        StudioTheme.Apply(this);
        // StudioTheme.Changed is a static event, so the handler is removed on Closed; otherwise
        // the theme would keep a reference to a closed window.
        StudioTheme.Changed += OnStudioAppearanceChanged;
        Closed += delegate { StudioTheme.Changed -= OnStudioAppearanceChanged; };
        _canvas.SetProject(_project);
        _canvas.SelectionChanged += ShowProperties;
        _canvas.ConnectorDoubleClicked += OpenPinout;
        _canvas.ConnectorContextRequested += ShowConnectorContext;
        _canvas.SegmentContextRequested += ShowSegmentContext;
        _canvas.SurfaceContextRequested += ShowSurfaceContext;
        _canvas.BeforeProjectChange += BeforeEdit;
        _canvas.RotationChanged += ShowProperties;
        KeyDown += OnWindowKeyDown;
        // The last argument (false) means the save handler does not run for key events already
        // marked handled.
        AddHandler(InputElement.KeyDownEvent, OnProjectSaveKeyDown, RoutingStrategies.Tunnel, false);
        // Qualsiasi modifica al progetto aggiorna la scheda modificabile senza dover salvare.
        _canvas.ProjectChanged += RefreshViews;
        var root = new DockPanel();
        var professionalHeader = MakeProfessionalHeader();
        DockPanel.SetDock(professionalHeader, Dock.Top);
        root.Children.Add(professionalHeader);
        DockPanel.SetDock(_updateBanner, Dock.Top);
        root.Children.Add(_updateBanner);
        var statusBar = new Border { Padding = new Avalonia.Thickness(10,7), Background = StudioTheme.Chrome, Child = _status };
        _status.Foreground = StudioTheme.Muted; _status.FontSize=11; _status.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        DockPanel.SetDock(statusBar, Dock.Bottom); root.Children.Add(statusBar);
        var harnessTabs = MakeHarnessTabs();
        DockPanel.SetDock(harnessTabs, Dock.Bottom);
        root.Children.Add(harnessTabs);
        // Tab order matters: the key handler treats index 0 as the layout drawing. Tabs 03 and 04
        // get no content here.
        _tabs.Items.Add(new TabItem { Header = "01   LAYOUT DRAWING", Content = MakeDesigner() });
        _tabs.Items.Add(new TabItem { Header = "02   WIRING DIAGRAM", Content = MakeWiringDiagram() });
        _tabs.Items.Add(new TabItem { Header = "03   SCHEDE SPINE" });
        _tabs.Items.Add(new TabItem { Header = "04   MATERIALI" });
        // Non applicare lo sfondo al contenitore delle pagine: in Fluent 8 coprirebbe nuovamente i titoli.
        foreach (var tab in _tabs.Items.OfType<TabItem>())
            tab.TemplateApplied += delegate(object? _, TemplateAppliedEventArgs e)
            {
                // When a tab's template is applied, its selected-indicator part, if the template
                // has one, is painted in the accent colour.
                var pipe = e.NameScope.Find<Border>("PART_SelectedPipe");
                if (pipe is not null) pipe.Background = StudioTheme.Accent;
            };
        _tabs.SelectionChanged += delegate(object? _, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from nested selectors such as combo boxes inside the tab
            // pages, so only changes raised by `_tabs` itself refresh the headers and document
            // tab.
            if (!ReferenceEquals(e.Source, _tabs)) return;
            UpdateTabHeaders();
            RefreshDocumentTab();
        };
        UpdateTabHeaders();
        _workspace.Children.Add(_tabs); root.Children.Add(_workspace); Content = root;
        // After opening, the window shows the startup page and header, maximises on a later
        // dispatcher pass, opens StartupProjectPath if set, and queues an update check only when
        // automatic updates are enabled.
        Opened += async delegate { ShowStartupPage(); UpdateProjectHeader(); Avalonia.Threading.Dispatcher.UIThread.Post(()=>WindowState=WindowState.Maximized); if(StartupProjectPath!=null) await OpenProjectFile(StartupProjectPath); if(UpdatePreferences.Load().Automatic) Avalonia.Threading.Dispatcher.UIThread.Post(async()=>await CheckForUpdates(false)); };
        // Cancels any update work still running when the window closes.
        Closed += delegate{_updateCancellation.Cancel();};
    }

    /// <summary>
    /// Builds a small caption above a value TextBlock, with a right border acting as a separator
    /// between header fields.
    /// </summary>
    private static Border HeaderInfo(string title, TextBlock value)
    {
        var panel = new StackPanel { Spacing = 3, Margin = new Avalonia.Thickness(12, 2) };
        panel.Children.Add(new TextBlock { Text = title, Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse("#A5B0BC")), FontSize = 10 });
        panel.Children.Add(value);
        return new Border { BorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#36404A")), BorderThickness = new Avalonia.Thickness(0, 0, 1, 0), Child = panel };
    }
    /// <summary>
    /// Wraps the action in a Click handler on a button with the dark header styling.
    /// </summary>
    private Button HeaderButton(string label, Action action)
    {
        var button = new Button { Content = label, Background=new SolidColorBrush(Avalonia.Media.Color.Parse("#2B333C")), Foreground=Brushes.White, Padding = new Avalonia.Thickness(13, 9), Margin = new Avalonia.Thickness(3, 0), BorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#45505C")), BorderThickness = new Avalonia.Thickness(1) };
        button.Click += delegate { action(); };
        return button;
    }
    private Control MakeProfessionalHeader() => MakeStudioHeader();
    /// <summary>
    /// Each header field is checked for null, so this can run before the header controls exist.
    /// </summary>
    private void UpdateProjectHeader()
    {
        if (_headerProject is not null) _headerProject.Text = _project.Name;
        if (_headerRevision is not null) _headerRevision.Text = _project.Revision;
        if (_studioHarness is not null) _studioHarness.Text = _project.HarnessName;
    }
    private void UpdateTabHeaders() => UpdateStudioTabs();
    private Control MakeToolbar() => MakeStudioMenu();
    /// <summary>
    /// The chosen catalog part is routed by category. Covering, Label and Heat Shrink need a
    /// selected cable segment; Splice becomes an electrical point; Boot, Backshell and Cover become
    /// free accessories; any other category is applied to the current selection as a connector with
    /// its pin count.
    /// </summary>
    private async Task ImportStepAndChoose()
    {
        var part = await new ComponentCatalogWindow().ShowDialog<ComponentCatalogItem?>(this);
        if (part is null) return;
        try
        {
            if (part.Category is "Covering" or "Label" or "Heat Shrink")
            {
                if (_canvas.Selected is not HarnessSegment selectedSegment) { _status.Text = "Seleziona prima un tratto di cavo al quale applicare la guaina."; return; }
                // Coverings are applied directly, while labels and heat shrink go through the
                // surface-item editor with no existing item.
                if (part.Category == "Covering") ApplyCovering(selectedSegment, part);
                else await EditSurfaceItem(selectedSegment, null, part);
                return;
            }
            if (part.Category == "Splice") { await AddElectricalPoint(NodeKind.Splice, part); return; }
            if (part.Category is "Boot" or "Backshell" or "Cover")
            {
                _canvas.AddCatalogAccessory(part.Key, part.Part, part.Category);
                _status.Text = $"{part.CategoryLabel} {part.Part} inserito. Trascina e ruota con mouse oppure R / Shift+R."; return;
            }
            _canvas.ApplyCatalogToSelected(part.Key, part.Part, part.Pins);
            _status.Text = $"Connettore {part.Part} ({part.Pins} vie) inserito. Configura il PINOUT e collega il fascio.";
        }
        catch (Exception ex)
        {
            // Catalog failures are shown in the status bar and logged instead of being raised.
            _status.Text = "Errore catalogo: " + ex.Message;
            Program.LogCrash("Catalog apply", ex);
        }
    }

    private void RotateSelected(double delta)
    {
        if (_canvas.Selected is not HarnessNode node || (node.Kind != NodeKind.Connector && node.Kind != NodeKind.Accessory))
        {
            _status.Text = "Seleziona prima una spina da ruotare."; return;
        }
        BeforeEdit();
        // C# `%` keeps the sign of the dividend, so 360 is added before the final modulo. For
        // example, 10 + (-15) + 360 = 355, and 350 + 15 + 360 = 725 → 5.
        node.RotationDeg = (node.RotationDeg + delta % 360 + 360) % 360;
        _canvas.InvalidateVisual();
        ShowProperties(node);
        _status.Text = $"{node.Name} ruotato a {node.RotationDeg:0}°. Le lunghezze reali non cambiano.";
    }

    private void FlipSelected(bool horizontal)
    {
        if (_canvas.Selected is not HarnessNode node || (node.Kind != NodeKind.Connector && node.Kind != NodeKind.Accessory))
        { _status.Text = "Seleziona prima una spina o un soffietto."; return; }

        // Switches the canvas to the Select tool before the flip is applied.
        _canvas.SetTool(EditorTool.Select);
        BeforeEdit();
        if (horizontal) node.FlipHorizontal = !node.FlipHorizontal; else node.FlipVertical = !node.FlipVertical;
        _canvas.InvalidateVisual();
        ShowProperties(node);
        _status.Text = $"{node.Name}: ribaltamento {(horizontal ? "orizzontale" : "verticale")}. Gli attacchi seguono l'immagine.";
    }

    private async Task EditProjectDetails()
    {
        // A JSON round trip makes a separate copy for the dialog, so cancelling leaves `_project`
        // untouched. Only the fields listed below are copied back.
        var draft = JsonSerializer.Deserialize<HarnessProject>(JsonSerializer.Serialize(_project));
        bool ok = await new ProjectDetailsWindow(draft).ShowDialog<bool>(this);
        if (!ok) return;

        // BeforeEdit runs before any field changes, the same hook the canvas raises through
        // BeforeProjectChange.
        BeforeEdit();
        _project.Name = draft.Name;
        _project.ProjectCode = draft.ProjectCode;
        _project.Revision = draft.Revision;
        _project.WorkingAllowanceMm = draft.WorkingAllowanceMm;
        _project.ProjectNotes = draft.ProjectNotes;
        _project.DrawingAuthor = draft.DrawingAuthor;
        _project.LayoutLengthColor = draft.LayoutLengthColor;
        // Copies the updated header fields into the workbook document before the views refresh.
        HarnessWorkbook.SyncHeader(Document, _project);
        RefreshViews();
    }
    private async void OpenPinout(HarnessNode n)
    {
        // Guards against re-entry: a second double-click while the editor is opening or open is
        // ignored. The flag is cleared in finally, so errors do not leave it stuck.
        if (_pinoutOpening) return;
        _pinoutOpening = true;
        try
        {
            // The pinout editor gets BeforeEdit and RefreshViews, so its own edits follow the same
            // before/refresh sequence as the main window.
            var editor = new PinoutWindow(_project, n, BeforeEdit, RefreshViews) { WindowStartupLocation = WindowStartupLocation.CenterOwner };
            await editor.ShowDialog(this);
            RefreshViews();
        }
        catch (Exception ex)
        {
            _status.Text = "Errore editor connettore: " + ex.Message;
            // Errors from the connector editor are shown in full in a modal window, not only in
            // the status bar.
            var crash = new Window { Title="Errore connettore", Width=540, Height=200, WindowStartupLocation=WindowStartupLocation.CenterOwner };
            crash.Content = new TextBlock { Text=ex.ToString(), TextWrapping=Avalonia.Media.TextWrapping.Wrap, Margin=new Avalonia.Thickness(18) };
            await crash.ShowDialog(this);
        }
        finally { _pinoutOpening = false; }
    }

    private void OpenLayup()
    {
        // Concentric layup is offered only for Motorsport projects.
        if (_project.BuildMode != HarnessBuildMode.Motorsport)
        {
            _status.Text = "Calcolo concentrico disponibile solo per progetti MOTORSPORT / MIL-SPEC.";
            return;
        }
        // Opened non-modally; the views refresh once the layup window closes.
        var editor = new LayupWindow(_project, BeforeEdit);
        editor.Closed += delegate { RefreshViews(); };
        editor.Show(this);
    }
    private void ShowStartupPage()
    {
        // Each build-mode button opens the project form for its mode.
        Button choice(string title, HarnessBuildMode mode) { var b=new Button{Content=title,Padding=new Avalonia.Thickness(20,18),MinWidth=245};b.Click+=delegate{ShowProjectForm(mode);};return b; }
        // Any earlier startup panel is removed first, so calling this again does not stack
        // duplicates.
        if (_startupPanel is not null) _workspace.Children.Remove(_startupPanel);
        var panel = new StackPanel { Spacing=16, Margin=new Avalonia.Thickness(26), MaxWidth=650, HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Center };
        panel.Children.Add(new TextBlock { Text="NUOVO PROGETTO", FontSize=27, FontWeight=Avalonia.Media.FontWeight.Bold }); panel.Children.Add(new TextBlock { Text="Scegli il metodo costruttivo oppure apri un progetto esistente." });
        var row=new StackPanel { Orientation=Orientation.Horizontal, Spacing=14 }; row.Children.Add(choice("CLASSIC HARNESS", HarnessBuildMode.Classic)); row.Children.Add(choice("MOTORSPORT / MIL-SPEC", HarnessBuildMode.Motorsport)); panel.Children.Add(row);
        // The startup page is hidden only if Load left a file path set, so a cancelled open keeps
        // it visible.
        var open=new Button{Content="Apri progetto",Padding=new Avalonia.Thickness(15,9),HorizontalAlignment=HorizontalAlignment.Left}; open.Click+=async delegate { await Load(); if(_filePath!=null) HideStartupPage(); }; panel.Children.Add(open); SetStartupPanel(panel);
    }
}
