/*
 * Small helper objects nested in MainWindow carry the fields that dialog, panel and button event
 * handlers read, and each one calls back into the owning window. Segment style handlers copy a
 * combo box choice onto the selected harness segment. The point dialog state builds labelled
 * fields and closes its dialog with true or false. The point list state shows terminals and
 * splices and deletes only those with no wire or segment attached. The tool rail builder adds
 * buttons to the tool rail, and the route panel state rebuilds a listing of wires with their
 * resolved routes, either for all wires or for one segment.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;
using ValmeLix.Models;
using ValmeLix.Controls;

namespace ValmeLix;

public sealed partial class MainWindow : Window
{
    private sealed partial class SegmentStyleHandlers
    {
        public ComboBox pathChoice = null!;
        public ComboBox typeChoice = null!;
        /// <summary>
        /// Shared by both handlers; rebuildPanel is only invoked after a path style change.
        /// </summary>
        public SegmentTarget target = null!;
        /// <summary>The segment being edited, its window and the panel rebuild posted after a change.</summary>
        internal sealed class SegmentTarget { public OwnerWindow owner = null!; public HarnessSegment s = null!; public Action rebuildPanel = null!; }
        internal sealed class OwnerWindow { public MainWindow window = null!; }
        internal void OnPathStyleChanged(object sender, Avalonia.Controls.SelectionChangedEventArgs e)
        {
            // Returns early while _updatingProperties is set and when the canvas selection is no
            // longer this segment, so a stale combo event cannot write onto a different segment.
            if (target.owner.window._updatingProperties || target.owner.window._canvas.Selected != target.s) return;
            // A null selection falls back to "Curvo". An unchanged value returns before
            // BeforeEdit, so nothing is recorded or refreshed.
            string path = pathChoice.SelectedItem?.ToString() ?? "Curvo";
            if (path == target.s.PathStyle) return;
            // BeforeEdit runs before the mutation and RefreshViews after it; this order is kept in
            // every edit in this class group.
            target.owner.window.BeforeEdit(); target.s.PathStyle = path; target.owner.window.RefreshViews();
            // Posted to the UI queue so rebuildPanel runs after the current selection-changed handling has
            // finished.
            Avalonia.Threading.Dispatcher.UIThread.Post(target.rebuildPanel);
        }
        internal void OnSegmentTypeChanged(object sender, Avalonia.Controls.SelectionChangedEventArgs e)
        {
            if (target.owner.window._updatingProperties || target.owner.window._canvas.Selected != target.s) return;
            // The fallback here is "Automatico". Unlike a path change, no panel rebuild is posted
            // after the edit.
            string type = typeChoice.SelectedItem?.ToString() ?? "Automatico";
            if (type == target.s.SegmentType) return;
            target.owner.window.BeforeEdit(); target.s.SegmentType = type; target.owner.window.RefreshViews();
        }
    }

    private sealed class PointDialogState
    {
        public string prefix;
        public int number;
        public Avalonia.Controls.StackPanel stack;
        public Avalonia.Controls.Window dialog;
        public string id;
        /// <summary>
        /// The "000" format pads the number to at least three digits, so prefix "T" with number 7
        /// gives "T007" and 1234 gives "T1234". The comparison ignores case, so a node named "t007"
        /// also matches.
        /// </summary>
        internal bool MatchesNumberedName(ValmeLix.Models.HarnessNode n) { return n.Name.Equals($"{prefix}{number:000}", StringComparison.OrdinalIgnoreCase); }
        internal void AddField(string label, Avalonia.Controls.Control control)
        {
            stack.Children.Add(new TextBlock { Text = label });
            stack.Children.Add(control);
        }
        /// <summary>
        /// OnConfirm closes with true and OnCancel with false, which lets whoever opened the dialog
        /// tell confirm from cancel.
        /// </summary>
        internal void OnConfirm(object sender, Avalonia.Interactivity.RoutedEventArgs e) { dialog.Close(true); }
        internal void OnCancel(object sender, Avalonia.Interactivity.RoutedEventArgs e) { dialog.Close(false); }
        /// <summary>
        /// The whole node name must equal id, ignoring case; no prefix or number formatting is
        /// involved.
        /// </summary>
        internal bool MatchesId(ValmeLix.Models.HarnessNode n) { return n.Name.Equals(id, StringComparison.OrdinalIgnoreCase); }
    }

    private sealed class PointListDialogState
    {
        public Avalonia.Controls.ListBox list;
        public MainWindow owner;
        public Avalonia.Controls.Window dialog;
        internal void RefreshList()
        {
            // Keeps project node order and the same terminal/splice filter as OnDelete, so a list
            // index maps directly to a node there.
            list.ItemsSource = owner._project.Nodes
                .Where(n => n.Kind == NodeKind.Terminal || n.Kind == NodeKind.Splice)
                .Select(n => $"{n.Name}   |   {n.Kind}   |   {n.ElectricalDescription}   |   {n.HardwareSpec}")
                .ToList();
        }
        internal void OnDelete(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            var points = owner._project.Nodes.Where(n => n.Kind == NodeKind.Terminal || n.Kind == NodeKind.Splice).ToList();
            int index = list.SelectedIndex;
            // SelectedIndex is -1 when nothing is selected. The upper bound check also catches a
            // list that has fallen out of step with the project.
            if (index < 0 || index >= points.Count) return;
            var point = points[index];
            // A point counts as connected if any wire names it as an endpoint connector (matched
            // by name, ignoring case) or any segment references its Id at either end.
            bool connected = owner._project.Wires.Any(w => string.Equals(w.FromConnector, point.Name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(w.ToConnector, point.Name, StringComparison.OrdinalIgnoreCase)) ||
                owner._project.Segments.Any(seg => seg.FromId == point.Id || seg.ToId == point.Id);
            if (connected)
            {
                owner._status.Text = "Punto collegato: elimina prima i fili e i tratti che lo usano.";
                return;
            }
            // RefreshList rebuilds the list after removal so that indices line up with the
            // filtered nodes again.
            owner.BeforeEdit(); owner._project.Nodes.Remove(point); RefreshList(); owner.RefreshViews();
        }
        internal void OnClose(object sender, Avalonia.Interactivity.RoutedEventArgs e) { dialog.Close(); }
    }

    private sealed class ToolRailBuilder
    {
        public MainWindow owner;
        public Avalonia.Controls.StackPanel rail;
        /// <summary>
        /// With a tool, the button is stored in _studioTools under that tool, a click calls
        /// SetTool, and action is ignored. With no tool, a click runs action if one is given; with
        /// neither, the button has no click handler. The name becomes "StudioTool" plus the tool
        /// name, or "StudioToolInsert" when no tool is given.
        /// </summary>
        internal Avalonia.Controls.Button AddToolButton(string label, string icon, EditorTool? tool, Action action = null)
        {
            var icons = new Avalonia.Controls.StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
            var iconControl = ToolIcon(icon); iconControl.HorizontalAlignment = HorizontalAlignment.Center;
            icons.Children.Add(iconControl); icons.Children.Add(new TextBlock { Text = label, HorizontalAlignment = HorizontalAlignment.Center, FontSize = 11 });
            var button = new Avalonia.Controls.Button { Name = "StudioTool" + (tool?.ToString() ?? "Insert"), Content = icons, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
            button.Classes.Add("studio-tool");
            // The tool is copied into a local first, so the lambda captures the enum value rather
            // than the nullable.
            if (tool.HasValue) { var value = tool.Value; owner._studioTools[value] = button; button.Click += (_, _) => owner.SetTool(value); }
            else if (action != null) button.Click += (_, _) => action();
            rail.Children.Add(button); return button;
        }
        internal async void ImportStep() { await owner.ImportStepAndChoose(); }
        internal void SelectConnectorTool() { owner.SetTool(EditorTool.Connector); }
        internal async void AddTerminal() { await owner.AddElectricalPoint(NodeKind.Terminal); }
        internal async void AddSplice() { await owner.AddElectricalPoint(NodeKind.Splice); }
    }

    private sealed class RoutePanelState
    {
        public Avalonia.Controls.StackPanel body;
        public HarnessSegment segment;
        public MainWindow owner;
        public Avalonia.Controls.Window window;
        /// <summary>
        /// Rebuilds the whole body from scratch on each call. With no segment, every wire is listed
        /// and the summary counts valid routes, e.g. 5 wires with 3 resolved gives "3 fili con
        /// percorso completo su 5.". With a segment, only valid routes that pass through its Id are
        /// listed, followed by a separate orange block of unresolved wires.
        /// </summary>
        internal void Rebuild()
        {
            body.Children.Clear();
            body.Children.Add(new TextBlock { Text = segment == null ? "PERCORSI FISICI DEI FILI" : HarnessRouting.Describe(owner._project, segment), FontSize = 22, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap });
            // Each wire's route is resolved once per rebuild, and the pairs are reused for
            // filtering, counting and rows.
            var rows = owner._project.Wires.Select(w => (Wire: w, Route: HarnessRouting.Resolve(owner._project, w))).ToList();
            var shown = segment == null ? rows : rows.Where(x => x.Route.IsValid && x.Route.SegmentIds.Contains(segment.Id)).ToList();
            body.Children.Add(new TextBlock { Text = segment == null ? $"{rows.Count(x => x.Route.IsValid)} fili con percorso completo su {rows.Count}." : $"{shown.Count} {(shown.Count == 1 ? "filo attraversa" : "fili attraversano")} questo tratto. Seleziona un filo per controllare il suo percorso.", TextWrapping = TextWrapping.Wrap });
            foreach (var row in shown) AddWireRow(row.Wire, row.Route);
            var unresolved = rows.Where(x => !x.Route.IsValid).ToList();
            // In the all-wires view, unresolved wires are already among the rows shown, so this
            // extra block appears only in the per-segment view.
            if (segment != null && unresolved.Count > 0)
            {
                body.Children.Add(new TextBlock { Text = $"DA ASSEGNARE · {unresolved.Count} fili con percorso mancante o non univoco", FontWeight = FontWeight.SemiBold, Foreground = Brushes.DarkOrange, TextWrapping = TextWrapping.Wrap });
                foreach (var row in unresolved) AddWireRow(row.Wire, row.Route);
            }
            // Added after any other content, as a hint when the project has no wires at all.
            if (owner._project.Wires.Count == 0) body.Children.Add(new TextBlock { Text = "Crea prima i fili nel Pinout Editor o nella Wiring List." });
        }
        internal void AddWireRow(HarnessWire wire, HarnessRoute route)
        {
            // Each row gets its own WireRouteRow, which holds this panel and the wire so that the
            // button's click handler knows which wire it belongs to.
            var handler = new WireRouteRow { panel = this, wire = wire };
            var row = new Avalonia.Controls.StackPanel { Spacing = 4, Margin = new Thickness(0, 4) };
            row.Children.Add(new TextBlock { Text = $"{wire.Id} · {wire.FromConnector}/{wire.FromPin} → {wire.ToConnector}/{wire.ToPin} · {wire.Color} · {wire.SectionMm2:0.##} mm²", FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
            // A valid route shows its mode, segment count, route length, reserve and the total
            // from HarnessAnalysis.Length in green. An invalid route shows only route.Message in
            // orange.
            row.Children.Add(new TextBlock { Text = route.IsValid ? $"{wire.RouteMode} · {route.SegmentIds.Count} tratti · percorso {route.LengthMm:0.##} mm · riserva {wire.ExtraLengthMm:0.##} mm · totale {HarnessAnalysis.Length(owner._project, wire):0.##} mm" : route.Message, Foreground = route.IsValid ? Brushes.DarkGreen : Brushes.DarkOrange, TextWrapping = TextWrapping.Wrap });
            var show = new Avalonia.Controls.Button { Name = "InspectWireRoute", Content = "PERCORSO FILO" };
            show.Click += handler.OnInspectRoute;
            row.Children.Add(show); body.Children.Add(new Avalonia.Controls.Border { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 0, 0, 10), Child = row });
        }
    }

    private sealed partial class WireRouteRow
    {
        /// <summary>
        /// The wire whose route button was clicked; panel is the RoutePanelState that created the
        /// row.
        /// </summary>
        public HarnessWire wire;
        public RoutePanelState panel;
    }
}
