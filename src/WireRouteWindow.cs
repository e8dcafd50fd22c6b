/*
 * A dialog for editing the physical route of one harness wire, in either automatic or manual mode.
 * The wire's current manual segment ids seed a working draft list. The append, move, remove and
 * clear controls edit that draft, and each edit calls Refresh. Refresh builds a temporary wire
 * from the draft and the selected mode, resolves it through HarnessRouting.Resolve, and rebuilds
 * both lists, the status text and the confirm button's state. Confirming resolves once more and
 * closes the window with a WireRouteChoice; the wire passed in is only read here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ValmeLix.Models;

namespace ValmeLix;

public sealed class WireRouteWindow : Window
{
    private readonly HarnessProject _project;
    private readonly HarnessWire _wire;
    /// <summary>
    /// Ordered segment ids for manual mode. The buttons edit it in place, and DraftWire, Refresh
    /// and Apply read it.
    /// </summary>
    private readonly List<string> _draft;
    private readonly ListBox _available = new() { Name = "AvailableRouteSegments", MinHeight = 210 };
    private readonly ListBox _chosen = new() { Name = "ChosenRouteSegments", MinHeight = 210 };
    private readonly TextBlock _status = new() { Name = "RouteStatus", TextWrapping = TextWrapping.Wrap, MinHeight = 52 };
    private readonly Button _apply = new() { Name = "ApplyWireRoute", Content = "CONFERMA PERCORSO" };
    private readonly ComboBox _mode = new() { Name = "WireRouteMode", ItemsSource = new[] { "Automatico", "Manuale" }, Width = 220 };

    public WireRouteWindow(HarnessProject project, HarnessWire wire)
    {
        _project = project;
        _wire = wire;
        // Only a wire already in manual mode seeds the draft. Otherwise the draft starts empty, so
        // switching to manual shows no chosen segments even when automatic routing had found some.
        _draft = wire.RouteMode == "Manuale" ? wire.RouteSegmentIds.ToList() : new List<string>();
        Title = $"FC QUAMERIA | Percorso filo {wire.Id}";
        Width = 940; Height = 680; MinWidth = 740; MinHeight = 590;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new StackPanel { Margin = new Thickness(22), Spacing = 12 };
        root.Children.Add(new TextBlock { Text = $"PERCORSO FISICO · {wire.Id}", FontSize = 24, FontWeight = FontWeight.Bold });
        root.Children.Add(new TextBlock { Text = $"{wire.FromConnector} / {wire.FromPin} → {wire.ToConnector} / {wire.ToPin} · {wire.Color} · {wire.SectionMm2:0.##} mm²" });
        root.Children.Add(new TextBlock {
            Text = "Automatico: usa il percorso solo quando è univoco. Manuale: aggiungi i tratti nell'ordine DA → A. Le curve grafiche non cambiano i millimetri di taglio.",
            TextWrapping = TextWrapping.Wrap,
        });
        // Any RouteMode other than "Manuale" maps to "Automatico", so one of the two items is
        // always selected.
        _mode.SelectedItem = wire.RouteMode == "Manuale" ? "Manuale" : "Automatico";
        root.Children.Add(_mode);

        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        var left = new StackPanel { Spacing = 7, Margin = new Thickness(0, 0, 12, 0) };
        left.Children.Add(new TextBlock { Text = "TRATTI DISPONIBILI", FontWeight = FontWeight.SemiBold });
        left.Children.Add(_available);
        var append = new Button { Name = "AppendRouteSegment", Content = "AGGIUNGI AL PERCORSO →" };
        append.Click += (_, _) => AppendSelected();
        left.Children.Add(append);
        body.Children.Add(left);

        var right = new StackPanel { Spacing = 7 };
        right.Children.Add(new TextBlock { Text = "TRATTI DEL FILO, IN ORDINE", FontWeight = FontWeight.SemiBold });
        right.Children.Add(_chosen);
        var buttons = new WrapPanel { Orientation = Orientation.Horizontal };
        // Each tuple is the caption, the control name and the handler; the arrows call Move with
        // -1 or +1.
        foreach (var (label,name,action) in new[] {
            ("↑","RouteMoveUp",new Action(() => Move(-1))),
            ("↓","RouteMoveDown",new Action(() => Move(1))),
            ("Rimuovi","RemoveRouteSegment",new Action(RemoveSelected)),
            ("Svuota","ClearWireRoute",new Action(() => { _draft.Clear(); Refresh(); })),
        })
        {
            var b = new Button { Content = label, Name = name, Margin = new Thickness(0, 0, 8, 0) };
            b.Click += (_, _) => action();
            buttons.Children.Add(b);
        }
        right.Children.Add(buttons);
        Grid.SetColumn(right, 1);
        body.Children.Add(right);
        root.Children.Add(body);
        root.Children.Add(_status);
        root.Children.Add(new TextBlock {
            Text = "I soffietti fissati a un componente consentono il passaggio verso di esso. Le lunghezze interne non indicate da un tratto restano escluse; la riserva viene aggiunta una sola volta.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DimGray,
        });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        _apply.Click += (_, _) => Apply();
        actions.Children.Add(_apply);
        var cancel = new Button { Content = "ANNULLA" };
        cancel.Click += (_, _) => Close();
        actions.Children.Add(cancel);
        root.Children.Add(actions);
        Content = new ScrollViewer { Content = root };

        // These handlers are attached after SelectedItem was set above, so that assignment did not
        // trigger Refresh before the layout was built. The explicit Refresh call then fills
        // everything for the initial state.
        _mode.SelectionChanged += (_, _) => Refresh();
        _available.DoubleTapped += (_, _) => AppendSelected();
        Refresh();
    }

    /// <summary>
    /// Copies only the endpoint connectors, the selected mode and a snapshot of the draft. This is
    /// the wire that Resolve validates.
    /// </summary>
    private HarnessWire DraftWire() => new() {
        FromConnector = _wire.FromConnector,
        ToConnector = _wire.ToConnector,
        RouteMode = _mode.SelectedItem as string ?? "Automatico",
        RouteSegmentIds = _draft.ToList(),
    };

    private void Refresh()
    {
        var manual = _mode.SelectedItem as string == "Manuale";
        _available.IsEnabled = _chosen.IsEnabled = manual;
        var result = HarnessRouting.Resolve(_project, DraftWire());
        // Manual mode lists the draft, while automatic mode lists the resolved path. The available
        // list then excludes whichever ids are in use: if the resolver returns [A,B], every
        // segment except A and B is offered.
        var ids = manual ? _draft : result.SegmentIds.ToList();
        var used = ids.ToHashSet();
        _available.ItemsSource = _project.Segments
            .Where(s => !used.Contains(s.Id))
            .Select(s => new Entry(s.Id, HarnessRouting.Describe(_project, s)))
            .ToArray();
        // Entries are numbered from 1. An id that no longer matches a project segment is shown as
        // a removed segment with its id.
        _chosen.ItemsSource = ids.Select((id,i) => {
            var s = _project.Segments.FirstOrDefault(x => x.Id == id);
            return new Entry(id, $"{i+1}. " + (s == null ? $"Tratto rimosso ({id})" : HarnessRouting.Describe(_project,s)));
        }).ToArray();
        _apply.IsEnabled = result.IsValid;
        _status.Foreground = result.IsValid ? Brushes.DarkGreen : Brushes.DarkOrange;
        // Cut length is the route length plus the wire's ExtraLengthMm, so 1200 mm of route with
        // 150 mm of reserve reads "taglio 1350 mm". The second line names each resolved segment in
        // order.
        _status.Text = result.IsValid
            ? $"{result.Message} · {result.SegmentIds.Count} tratti · percorso {result.LengthMm:0.##} mm + riserva {_wire.ExtraLengthMm:0.##} mm = taglio {(result.LengthMm+_wire.ExtraLengthMm):0.##} mm\n" +
              string.Join(" → ", result.SegmentIds.Select(id => HarnessRouting.Describe(_project,_project.Segments.First(s=>s.Id==id))))
            : result.Message;
    }

    private void AppendSelected()
    {
        // This guard covers the double-tap handler and the append button, which stays clickable in
        // automatic mode.
        if (_mode.SelectedItem as string != "Manuale") return;
        if (_available.SelectedItem is not Entry entry) return;
        _draft.Add(entry.Id);
        Refresh();
        // The selection is set after Refresh, because Refresh assigns a new ItemsSource to the
        // chosen list.
        _chosen.SelectedIndex = _draft.Count - 1;
    }

    private void RemoveSelected()
    {
        if (_chosen.SelectedIndex < 0 || _chosen.SelectedIndex >= _draft.Count) return;
        var index = _chosen.SelectedIndex;
        _draft.RemoveAt(index);
        Refresh();
        // The selection keeps its position or falls back to the new last item. Removing index 2 of
        // three items selects index 1; emptying the draft gives -1.
        _chosen.SelectedIndex = Math.Min(index, _draft.Count - 1);
    }

    private void Move(int direction)
    {
        var index = _chosen.SelectedIndex;
        var target = index + direction;
        // Swapping happens only when both positions are in range. With index 0 and direction -1,
        // the target is -1 and nothing moves.
        if (index < 0 || target < 0 || target >= _draft.Count) return;
        (_draft[index],_draft[target]) = (_draft[target],_draft[index]);
        Refresh();
        _chosen.SelectedIndex = target;
    }

    private void Apply()
    {
        var wire = DraftWire();
        // The route is re-resolved rather than relying on the button state. An invalid route
        // leaves the window open.
        if (!HarnessRouting.Resolve(_project,wire).IsValid) return;
        // Automatic mode returns an empty segment list, so the draft is discarded.
        Close(new WireRouteChoice(wire.RouteMode, wire.RouteMode == "Manuale" ? _draft.ToList() : new()));
    }

    /// <summary>
    /// ToString returns Text so the list boxes display the description, while Id is kept for edits
    /// and lookups.
    /// </summary>
    private sealed record Entry(string Id,string Text) { public override string ToString() => Text; }
}
