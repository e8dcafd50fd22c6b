/*
 * Builds a fallback editing panel with one row per wire of the project: text boxes for ID,
 * endpoints, pins, colour, section and extra length, a read-only total length, a delete button
 * and, if a callback is given, a route button. Every change follows the same sequence: beforeEdit
 * runs first, then the wire is mutated, then refresh runs. This lets the caller capture state
 * before the change and react after it. The rows show the project as it was when the panel was
 * built, and the panel never redraws itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ValmeLix.Models;
using System;

namespace ValmeLix;

internal sealed class DataGridFallback : StackPanel
{
    public DataGridFallback(HarnessProject p, Action refresh, Action beforeEdit, Action<HarnessWire>? editRoute = null)
    {
        Spacing = 8;
        Children.Add(new TextBlock { Text = "DA/A: connettore, terminale o SPLICE (PIN 0). Per le SPLICE imposta la distanza dal PINOUT EDITOR; per gli altri fili servono i tratti fisici del Layout Drawing.", TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        foreach (var wire in p.Wires)
        {
            var row = new WrapPanel { Orientation = Orientation.Horizontal };
            // Changes are committed only on LostFocus, and only when the text differs from the
            // value the row was built with; a null Text counts as empty. The method is static, so
            // the wire reaches it only through the setter lambda.
            static void Text(WrapPanel row, string name, string value, Action<string> setter, Action before, Action refresh)
            {
                var panel = new StackPanel { Margin = new Thickness(4), Spacing = 3 };
                panel.Children.Add(new TextBlock { Text = name, FontSize = 11 });
                var box = new TextBox { Width = name is "ID" or "Pin" or "mm²" ? 70 : 110, Text = value };
                box.LostFocus += (_, _) => { if ((box.Text ?? "") != value) { before(); setter(box.Text ?? ""); refresh(); } };
                panel.Children.Add(box);
                row.Children.Add(panel);
            }
            Text(row, "ID", wire.Id, v => wire.Id = v, beforeEdit, refresh);
            Text(row, "Da", wire.FromConnector, v => wire.FromConnector = v, beforeEdit, refresh);
            // beforeEdit and refresh still run when parsing fails. For example, typing "x2" into
            // Pin triggers both calls but leaves FromPin unchanged.
            Text(row, "Pin", wire.FromPin.ToString(), v => { if (int.TryParse(v, out var n)) wire.FromPin = n; }, beforeEdit, refresh);
            Text(row, "A", wire.ToConnector, v => wire.ToConnector = v, beforeEdit, refresh);
            Text(row, "Pin", wire.ToPin.ToString(), v => { if (int.TryParse(v, out var n)) wire.ToPin = n; }, beforeEdit, refresh);
            Text(row, "Colore", wire.Color, v => wire.Color = v, beforeEdit, refresh);
            // double.TryParse and ToString use the current culture, so the decimal separator
            // follows the system locale; under an Italian locale 0.5 appears and is read as "0,5".
            Text(row, "mm²", wire.SectionMm2.ToString(), v => { if (double.TryParse(v, out var n)) wire.SectionMm2 = n; }, beforeEdit, refresh);
            Text(row, "Riserva mm", wire.ExtraLengthMm.ToString(), v => { if (double.TryParse(v, out var n)) wire.ExtraLengthMm = n; }, beforeEdit, refresh);
            // La lunghezza fisica viene mostrata in sola lettura: non deve essere riscritta da una
            // griglia di compatibilità, altrimenti il Layout Drawing perderebbe il proprio valore.
            double? physicalMm = HarnessAnalysis.Length(p, wire);
            var lengthPanel = new StackPanel { Spacing = 2, Margin = new Thickness(6) };
            lengthPanel.Children.Add(new TextBlock { Text = "Lunghezza totale", FontSize = 11 });
            // A null length shows "Non calcolabile" in orange. Otherwise the value is rounded to
            // no decimals, so 1234.6 becomes "1235 mm".
            lengthPanel.Children.Add(new TextBlock { Text = physicalMm is double mm ? $"{mm:0} mm" : "Non calcolabile", FontWeight = FontWeight.SemiBold, Foreground = physicalMm is not null ? Brushes.DarkGreen : Brushes.DarkOrange });
            row.Children.Add(lengthPanel);
            var delete = new Button { Content = "ELIMINA FILO", Margin = new Thickness(8, 14, 0, 0) };
            // Removal happens after the constructor's foreach has finished, so it does not disturb
            // that enumeration.
            delete.Click += (_, _) => { beforeEdit(); p.Wires.Remove(wire); refresh(); };
            row.Children.Add(delete);
            // The route button calls editRoute directly, without beforeEdit or refresh.
            if (editRoute is not null)
            {
                var edit = new Button { Content = "PERCORSO FILO", Name = "EditPhysicalWireRoute", Margin = new Thickness(8, 14, 0, 0) };
                edit.Click += (_, _) => editRoute(wire);
                row.Children.Add(edit);
            }
            Children.Add(new Border { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 5), Child = row });
        }
    }
}
