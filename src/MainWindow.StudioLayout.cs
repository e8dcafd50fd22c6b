/*
 * Builds the studio look of the main window: a header with the brand mark, the toolbar, project
 * name, harness and revision, and save and export actions; a designer grid with a tool rail, the
 * harness canvas and a scrollable property inspector; and restyled tab headers. Rail buttons are
 * kept in _studioTools so UpdateStudioTools can mark the current tool with the "active" class. The
 * inspector panel _props must already hold its controls when GroupStudioProperties or
 * RestyleStudioProperties run. Those methods move the controls into Expander groups, and
 * _studioPropertyGroups keeps each group's open or closed state by Expander name across rebuilds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using ValmeLix.Controls;
using ValmeLix.Models;

namespace ValmeLix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Sits in the middle column of the designer and is redrawn by OnStudioAppearanceChanged.
    /// </summary>
    private readonly HarnessCanvas _canvas = new();
    private readonly StackPanel _props = new();
    private readonly TabControl _tabs = new();
    private HarnessProject _project = new();
    private TextBlock? _headerProject;
    private TextBlock? _headerRevision;
    /// <summary>
    /// Maps each tool to its rail button; the "Inserisci" button is stored under
    /// EditorTool.Connector, so it lights up while the connector tool is active.
    /// </summary>
    private readonly Dictionary<EditorTool, Button> _studioTools = [];
    /// <summary>
    /// Remembered open state per Expander name: only StudioTransform starts open, and a name with
    /// no entry opens collapsed because GetValueOrDefault returns false; entries are overwritten
    /// whenever the user toggles a group.
    /// </summary>
    private readonly Dictionary<string, bool> _studioPropertyGroups = new()
    {
        ["StudioTransform"] = true,
        ["StudioAppearance"] = false,
        ["StudioWireAppearance"] = false,
        ["StudioComponentOptions"] = false
    };
    /// <summary>
    /// Assigned only in MakeStudioHeader, so that method must run before this field is read.
    /// </summary>
    private TextBlock _studioHarness = null!;

    private Control MakeStudioHeader()
    {
        // The mark, toolbar and actions size to their content, while the project column takes the
        // remaining width, so a long project name is trimmed with an ellipsis instead of pushing
        // the buttons away.
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
        var mark = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 0) };
        mark.Children.Add(new TextBlock { Text = "NW", Foreground = StudioTheme.Accent, FontSize = 29, FontWeight = FontWeight.Black, FontStyle = FontStyle.Italic });
        mark.Children.Add(new TextBlock { Text = "NORTHLINE", FontSize = 9, FontWeight = FontWeight.Bold, Foreground = StudioTheme.Ink });
        root.Children.Add(mark);

        var toolbar = MakeToolbar();
        toolbar.Margin = new Thickness(0, 0, 18, 0);
        Grid.SetColumn(toolbar, 1);
        root.Children.Add(toolbar);

        var project = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 0) };
        // The name and revision blocks are held in fields so other members of the class can reach
        // them after the header is built.
        _headerProject = new TextBlock { Text = _project.Name, FontSize = 15, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        var revision = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        _studioHarness = new TextBlock { Text = _project.HarnessName, Foreground = StudioTheme.Muted, FontSize = 11 };
        _headerRevision = new TextBlock { Text = _project.Revision, Foreground = StudioTheme.Muted, FontSize = 11 };
        revision.Children.Add(_studioHarness);
        revision.Children.Add(_headerRevision);
        project.Children.Add(_headerProject);
        project.Children.Add(revision);
        Grid.SetColumn(project, 2);
        root.Children.Add(project);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        var save = new Button { Name = "StudioSave", Content = "Salva", Background = StudioTheme.Accent, Foreground = StudioTheme.PaperInk, Padding = new Thickness(18, 9), FontWeight = FontWeight.SemiBold };
        // The handler awaits Save, so the button does not block the UI thread while saving.
        save.Click += async (_, _) => await Save();
        actions.Children.Add(save);
        var export = new Button { Name = "StudioExport", Content = "Esporta ▾", Padding = new Thickness(14, 9) };
        var exportMenu = new MenuFlyout();
        exportMenu.Items.Add(StudioCommand("Componi PDF…", async () => await ExportHarnessPdf(null, false, false)));
        exportMenu.Items.Add(StudioCommand("Esporta CSV", async () => await ExportCsv()));
        export.Flyout = exportMenu;
        actions.Children.Add(export);
        Grid.SetColumn(actions, 3);
        root.Children.Add(actions);

        return new Border
        {
            Name = "StudioHeader",
            Background = StudioTheme.Chrome,
            BorderBrush = StudioTheme.Line,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(18, 10),
            Child = root
        };
    }

    private void UpdateStudioTabs()
    {
        // Labels are matched to tabs by index; the loop stops at the shorter of the two, so any
        // tab beyond the fourth keeps its existing header.
        string[] labels = ["01   Cablaggio", "02   Schema elettrico", "03   Schede spine", "04   Materiali"];
        _tabs.Background = StudioTheme.Chrome;
        _tabs.Padding = new Thickness(0);
        for (var i = 0; i < _tabs.Items.Count && i < labels.Length; i++)
        {
            // Every tab item is expected to be a TabItem; any other item type makes this cast
            // throw InvalidCastException.
            var tab = (TabItem)_tabs.Items[i]!;
            var active = i == _tabs.SelectedIndex;
            tab.Padding = new Thickness(0);
            tab.Background = StudioTheme.Chrome;
            // The header is rebuilt on each call, so this method has to run again after the
            // selection changes for the highlight to move. Inactive tabs keep a transparent 3px
            // bottom border, so every tab stays the same height as the accented active one.
            tab.Header = new Border
            {
                Background = active ? StudioTheme.Panel : StudioTheme.Chrome,
                BorderBrush = active ? StudioTheme.Accent : Brushes.Transparent,
                BorderThickness = new Thickness(0, 0, 0, 3),
                Padding = new Thickness(18, 12),
                Child = new TextBlock
                {
                    Text = labels[i],
                    FontSize = 13,
                    FontWeight = active ? FontWeight.SemiBold : FontWeight.Normal,
                    Foreground = active ? StudioTheme.Ink : StudioTheme.Muted
                }
            };
        }
    }

    /// <summary>
    /// Parses path markup into a stroked icon that Stretch.Uniform scales to fit the 20×21 box
    /// without distortion.
    /// </summary>
    private static Control ToolIcon(string geometry) => new Avalonia.Controls.Shapes.Path
    {
        Data = Avalonia.Media.Geometry.Parse(geometry), Stroke = StudioTheme.Ink, StrokeThickness = 1.6,
        Width = 20, Height = 21, Stretch = Stretch.Uniform
    };

    private Control MakeStudioDesigner()
    {
        // Fixed 80px tool rail, canvas filling the rest, and a fixed 290px inspector.
        var root = new Grid { Name = "StudioDesigner", ColumnDefinitions = new ColumnDefinitions("80,*,290") };
        var rail = new StackPanel { Spacing = 10, Margin = new Thickness(5, 16, 5, 8) };
        var tools = new ToolRailBuilder { owner = this, rail = rail };
        tools.AddToolButton("Seleziona", "M4 2 L4 19 L9 14 L13 22 L16 20 L12 13 L20 13 Z", EditorTool.Select);
        tools.AddToolButton("Fascio", "M2 18 C9 18 9 3 21 3", EditorTool.Harness);
        tools.AddToolButton("Dirama", "M4 2 V20 M4 11 C12 11 10 5 21 5", EditorTool.Branch);
        // Clicking this button opens the flyout menu attached below, which offers insert actions.
        var insert = tools.AddToolButton("Inserisci", "M2 2 H9 V9 H2 Z M14 2 H21 V9 H14 Z M2 14 H9 V21 H2 Z M14 14 H21 V21 H14 Z", null);
        _studioTools[EditorTool.Connector] = insert;
        var menu = new MenuFlyout();
        menu.Items.Add(StudioCommand("Libreria componenti / CAD e colori", tools.ImportStep));
        menu.Items.Add(StudioCommand("Connettore rapido — senza modello STEP", tools.SelectConnectorTool));
        menu.Items.Add(StudioCommand("Filo elettrico", AddWire));
        menu.Items.Add(StudioCommand("Terminale / massa", tools.AddTerminal));
        menu.Items.Add(StudioCommand("Giunzione SPLICE", tools.AddSplice));
        insert.Flyout = menu;
        ToolTip.SetTip(insert, "Inserisci componenti, importa STEP / STL o immagini dalla libreria");
        root.Children.Add(new Border { Background = StudioTheme.Chrome, BorderBrush = StudioTheme.Line, BorderThickness = new Thickness(0, 0, 1, 0), Child = rail });
        Grid.SetColumn(_canvas, 1);
        root.Children.Add(_canvas);
        // With the horizontal scrollbar disabled, inspector content is held to the column width,
        // which lets the wrapping set in RestyleStudioProperties take effect.
        var inspector = new Border { Background = StudioTheme.Panel, BorderBrush = StudioTheme.Line, BorderThickness = new Thickness(1, 0, 0, 0), Child = new ScrollViewer { Content = _props, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled } };
        Grid.SetColumn(inspector, 2);
        root.Children.Add(inspector);
        // Starts with the select tool highlighted and the inspector showing no selection.
        UpdateStudioTools(EditorTool.Select);
        ShowProperties(null);
        return root;
    }

    private void UpdateStudioTools(EditorTool tool)
    {
        foreach (var entry in _studioTools)
        {
            // Classes.Set adds or removes the class, so only the matching button is marked; a tool
            // with no button leaves every button unmarked.
            entry.Value.Classes.Set("active", entry.Key == tool);
        }
    }

    private void OnStudioAppearanceChanged()
    {
        _canvas.InvalidateVisual();
    }

    /// <summary>
    /// Moves every inspector child from index start to the end into a new Expander appended last.
    /// It always removes at index start because the list shifts left after each removal. Example:
    /// with 5 children and start 2, children 2, 3 and 4 move, leaving 0, 1 and the group. If
    /// nothing lies at or past start, no group is added.
    /// </summary>
    private void GroupStudioProperties(int start, string name, string title)
    {
        var content = new StackPanel { Spacing = 8 };
        while (_props.Children.Count > start)
        {
            var child = _props.Children[start];
            _props.Children.RemoveAt(start);
            content.Children.Add(child);
        }
        if (content.Children.Count == 0)
        {
            return;
        }
        var group = new Expander
        {
            Name = name, Header = title, Content = content, Background = StudioTheme.Panel,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsExpanded = _studioPropertyGroups.GetValueOrDefault(name)
        };
        // Writes the user's toggle back by name, so the next group built with the same name opens
        // the same way; IsExpanded is set before this handler is attached, so setting it does not
        // trigger a write.
        group.PropertyChanged += (_, e) =>
        {
            if (e.Property == Expander.IsExpandedProperty)
            {
                _studioPropertyGroups[name] = group.IsExpanded;
            }
        };
        _props.Children.Add(group);
    }

    /// <summary>Opens the group as _studioPropertyGroups says and stores the user's later choice.</summary>
    private Expander RememberExpanded(Expander group)
    {
        // The group must have a Name, because a null dictionary key throws ArgumentNullException.
        group.IsExpanded = _studioPropertyGroups.GetValueOrDefault(group.Name!);
        group.PropertyChanged += (_, e) =>
        {
            if (e.Property == Expander.IsExpandedProperty)
            {
                _studioPropertyGroups[group.Name!] = group.IsExpanded;
            }
        };
        return group;
    }

    private void RestyleStudioProperties(object? selected)
    {
        // Snapshots the children, because the loop below removes them from _props while it still
        // relies on stable indices.
        var originals = _props.Children.ToArray();
        // Visits each top-level child and all its logical descendants, turns on wrapping for every
        // TextBlock, and swaps the DimGray foreground for the theme's muted brush.
        foreach (var text in originals.SelectMany(c => new[] { c }.Concat(c.GetLogicalDescendants().OfType<Control>())).OfType<TextBlock>())
        {
            text.TextWrapping = TextWrapping.Wrap;
            if (text.Foreground == Brushes.DimGray)
            {
                text.Foreground = StudioTheme.Muted;
            }
        }
        // Only connector and accessory nodes are regrouped; any other selection, including null,
        // keeps its order with just the text restyling.
        if (selected is not HarnessNode { Kind: NodeKind.Connector or NodeKind.Accessory })
        {
            return;
        }
        var transform = new StackPanel { Spacing = 8 };
        var extra = new StackPanel { Spacing = 8 };
        var kept = new List<Control>();
        Button? pinout = null;
        string? lastHeader = null;
        // Sorts each child into one of four places: header and TextBox pairs, the pinout button,
        // "Ribalta" buttons that go into the transform panel, and other controls. The first child
        // stays at the top, and all later unmatched children go into the options group.
        for (var i = 0; i < originals.Length; i++)
        {
            var child = originals[i];
            // Move paired header + TextBox into the appropriate panel to keep their association
            if (child is TextBlock headerText &&
                i + 1 < originals.Length &&
                originals[i + 1] is TextBox)
            {
                lastHeader = headerText.Text;
                // A header starting with "Rotazione" or "Scala grafica" moves to the transform
                // panel together with its TextBox; any other pair, such as a name header and its
                // box, stays in kept in its original order. The ++i skips the TextBox so it is not
                // handled again on its own.
                var target = lastHeader?.StartsWith("Rotazione") == true || lastHeader?.StartsWith("Scala grafica") == true
                    ? transform : null;
                if (target != null)
                {
                    // Move header and its TextBox together
                    _props.Children.Remove(child);
                    target.Children.Add(child);
                    _props.Children.Remove(originals[++i]);
                    target.Children.Add(originals[i]);
                }
                else
                {
                    kept.Add(child);
                    kept.Add(originals[++i]);
                }
                continue;
            }
            // The pinout button is only remembered here; it stays in _props until the Clear below
            // and is then added back after the kept controls.
            if (child is Button { Content: { } label } button && label.ToString()?.StartsWith("MODIFICA PINOUT") == true)
            {
                pinout = button;
                continue;
            }
            if (child is Button { Content: { } flip } && flip.ToString()?.Contains("Ribalta") == true)
            {
                _props.Children.Remove(child);
                transform.Children.Add(child);
                continue;
            }
            // Only a first child that matched none of the cases above stays at the top.
            if (i == 0)
            {
                kept.Add(child);
            }
            else
            {
                _props.Children.Remove(child);
                extra.Children.Add(child);
            }
        }
        // Clear detaches everything still in _props, and the controls are then added back in this
        // order: kept controls, the pinout button, the transform group, and the options group.
        _props.Children.Clear();
        foreach (var item in kept)
        {
            _props.Children.Add(item);
        }
        if (pinout is not null)
        {
            // Stretches the pinout button across the inspector width with centered text and the
            // PaperInk foreground.
            pinout.Foreground = StudioTheme.PaperInk;
            pinout.HorizontalAlignment = HorizontalAlignment.Stretch;
            pinout.HorizontalContentAlignment = HorizontalAlignment.Center;
            pinout.Margin = new Thickness(0, 8, 0, 4);
            _props.Children.Add(pinout);
        }
        if (transform.Children.Count > 0)
        {
            // Named StudioTransform, so this group opens by default until the user closes it.
            _props.Children.Add(RememberExpanded(new Expander
            {
                Name = "StudioTransform",
                Header = "Trasforma spina",
                Content = transform,
                Background = StudioTheme.Panel,
                HorizontalAlignment = HorizontalAlignment.Stretch
            }));
        }
        if (extra.Children.Count > 0)
        {
            // Named StudioComponentOptions, so this group starts collapsed unless the user opened
            // it before.
            _props.Children.Add(RememberExpanded(new Expander
            {
                Name = "StudioComponentOptions",
                Header = "Altre proprietà e uscita cavi",
                Content = extra,
                Background = StudioTheme.Panel,
                HorizontalAlignment = HorizontalAlignment.Stretch
            }));
        }
    }
}
