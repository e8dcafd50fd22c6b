/*
 * Opens a modal route dialog for this row's wire and, only if the confirmed mode or segment list
 * differs, applies the choice after calling BeforeEdit, then rebuilds the panel either way.
 */
using System;
using System.Numerics;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.IO.Compression;
using ValmeLix.Models;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using SkiaSharp;

namespace ValmeLix
{
    public sealed partial class MainWindow
    {
    private sealed partial class WireRouteRow
    {
        // Apre il percorso fisico senza passare dai campi tecnici interni.
        internal async void OnInspectRoute(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            var project=panel.owner._project;
            var selected=await new WireRouteWindow(project,wire).ShowDialog<WireRouteChoice>(panel.window);
            if(selected==null)return;
            // The segment comparison is order-sensitive, so [1,2] versus [2,1] counts as a change.
            if(wire.RouteMode!=selected.Mode || !wire.RouteSegmentIds.SequenceEqual(selected.SegmentIds))
            {
                // ToList stores a new list rather than the dialog's own sequence.
                panel.owner.BeforeEdit();wire.RouteMode=selected.Mode;wire.RouteSegmentIds=selected.SegmentIds.ToList();panel.owner.RefreshViews();
            }
            panel.Rebuild();
            // Re-shows the selected segment's properties, since the route may have changed.
            if(panel.owner._canvas.Selected is HarnessSegment selectedSegment)panel.owner.ShowProperties(selectedSegment);
        }
    }
    }
}
