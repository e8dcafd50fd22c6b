/*
 * Builds the new-project form: FormField stacks labelled text boxes into a panel, and
 * BindNewProjectForm attaches the create and back handlers. Creating validates the inputs,
 * replaces the current project and leaves the startup page for the first tab.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ValmeLix.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ValmeLix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// True only for a splice node whose name matches the row's destination, ignoring case.
    /// </summary>
    private static bool IsDestinationSplice(HarnessSheetRow row, HarnessNode n) =>
        n.Kind == NodeKind.Splice && n.Name.Equals(row.Destination, StringComparison.OrdinalIgnoreCase);

    private async void EditRoute(Models.HarnessWire w) { await EditWireRoute(w); }

    /// <summary>
    /// Returns the added box so handlers can read its text later.
    /// </summary>
    private static TextBox FormField(StackPanel body, string title, string initial)
    {
        body.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.SemiBold });
        var box = new TextBox { Text = initial };
        body.Children.Add(box);
        return box;
    }

    private void BindNewProjectForm(HarnessBuildMode mode, TextBox name, TextBox code, TextBox rev, TextBox allowance, TextBox notes, TextBlock warning, Button create, Button back)
    {
        create.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(name.Text)) { warning.Text = "Inserisci il nome del progetto."; return; }
            // Accepts a comma as the decimal separator, so "12,5" parses as 12.5; blank, negative
            // or over-100000 values stop creation.
            if (!double.TryParse((allowance.Text ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var reserve) || reserve < 0 || reserve > 100000)
            {
                warning.Text = "Riserva non valida.";
                return;
            }
            _project = new HarnessProject
            {
                BuildMode = mode,
                Name = name.Text.Trim(),
                ProjectCode = code.Text ?? "",
                Revision = rev.Text ?? "REV.00",
                Units = "mm",
                WorkingAllowanceMm = reserve,
                ProjectNotes = notes.Text ?? ""
            };
            SetDocument(_project);
            // The new project has no file yet, and history is reset so undo cannot return to the
            // previous project.
            _filePath = null;
            ResetHistory();
            RefreshViews();
            HideStartupPage();
            _tabs.SelectedIndex = 0;
            _status.Text = "Progetto creato: inserisci un connettore o disegna un fascio.";
        };
        back.Click += (_, _) => ShowStartupPage();
    }
}
