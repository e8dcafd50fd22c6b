/*
 * Adds the MainWindow's studio appearance dialog, its window open and close handling, the update
 * flow and the editing of physical wire routes. The update flow shares state across calls.
 * CheckForUpdates stores a downloaded release in _readyUpdate and fills _updateBanner through
 * ShowReadyUpdate. InstallReadyUpdate later uses that release, but only after the project is saved
 * and read back from disk unchanged. The _checkingUpdate and _installingUpdate flags stop each of
 * these two steps from running twice at once, and _updateCancellation stops a download in
 * progress. The wire part opens a modal route chooser for one wire, or a table of wires whose
 * edited fields are written back on focus loss or selection.
 */
using ValmeLix.Controls;
using ValmeLix.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using System.Text.Json;

namespace ValmeLix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shows a fixed-size modal dialog filled with the current theme finish and grid size. Closing
    /// with "Applica" sets and saves the theme. If saving fails, the dialog stays open and shows
    /// the error in its message line.
    /// </summary>
    private async Task EditStudioAppearance()
    {
        var dialog = new Window { Title = "SOLTABEX | Aspetto dello studio", Width = 430, Height = 340, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        StudioTheme.Apply(dialog);
        var panel = new StackPanel { Margin = new Thickness(22), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = "ASPETTO DELLO STUDIO", FontSize = 19, FontWeight = FontWeight.SemiBold });
        panel.Children.Add(new TextBlock { Text = "Colori dell'interfaccia" });
        var finish = new ComboBox { Name = "StudioFinish", ItemsSource = new[] { "Antracite FCM", "Grigio titanio" }, SelectedItem = StudioTheme.Finish, HorizontalAlignment = HorizontalAlignment.Stretch };
        panel.Children.Add(finish);
        // Grid size is limited to 8–28 pixels in steps of 2, starting from the current theme
        // value.
        var size = new NumericUpDown { Name = "StudioGridSize", Minimum = 8, Maximum = 28, Increment = 2, Value = StudioTheme.GridSize, FormatString = "0", Width = 110, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(new TextBlock { Text = "Quadrati della griglia (pixel allo zoom 100%)" });
        panel.Children.Add(size);
        var message = new TextBlock { Text = "La griglia riguarda solo la visualizzazione.", TextWrapping = TextWrapping.Wrap, Foreground = StudioTheme.Muted };
        panel.Children.Add(message);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var apply = new Button { Name = "ApplyStudioAppearance", Content = "Applica" };
        var cancel = new Button { Content = "Annulla" };
        buttons.Children.Add(apply);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        dialog.Content = panel;
        apply.Click += (_, _) =>
        {
            try
            {
                // With no selection the finish falls back to "Antracite FCM", and an empty number
                // field falls back to 14. The decimal value is truncated by the int cast.
                StudioTheme.Set(finish.SelectedItem?.ToString() ?? "Antracite FCM", (int)(size.Value ?? 14));
                StudioTheme.Save();
                // Close runs only after Save returns, so a failing save leaves the dialog open for
                // the catch below.
                dialog.Close();
            }
            catch (Exception ex)
            {
                message.Text = $"Impossibile salvare l'aspetto: {ex.Message}";
            }
        };
        cancel.Click += (_, _) => dialog.Close();
        await dialog.ShowDialog(this);
    }

    private void OnWindowClosed(object sender, EventArgs e)
    {
        // The event is reached through the type name, so it is static. Removing the handler stops
        // it from keeping a reference to this closed window.
        StudioTheme.Changed -= OnStudioAppearanceChanged;
    }

    private void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a routed event and also arrives from selectors inside the tabs, such
        // as combo boxes. Only changes of the tab control itself refresh the headers and the
        // document tab.
        if (e.Source != _tabs) return;
        UpdateTabHeaders();
        RefreshDocumentTab();
    }

    /// <summary>
    /// An async void handler, so any exception from opening the startup project is not returned to
    /// a caller. The startup page and header are set first. Maximizing is posted to the dispatcher,
    /// then the startup project is opened, and a silent update check is posted last.
    /// </summary>
    private async void OnWindowOpened(object sender, EventArgs e)
    {
        ShowStartupPage();
        UpdateProjectHeader();
        Avalonia.Threading.Dispatcher.UIThread.Post(() => WindowState = WindowState.Maximized);
        if (StartupProjectPath is not null) await OpenProjectFile(StartupProjectPath);
        // The automatic preference is read only once, here. The check runs with manual false, so
        // it shows no status text or dialogs and can only raise the banner.
        if (UpdatePreferences.Load().Automatic)
            Avalonia.Threading.Dispatcher.UIThread.Post(async () => await CheckForUpdates(false));
    }

    private void CancelPendingUpdates(object sender, EventArgs e)
    {
        // Cancels the shared token passed to CheckAndDownload. The resulting
        // OperationCanceledException is swallowed in CheckForUpdates.
        _updateCancellation.Cancel();
    }

    /// <summary>
    /// The manual flag decides whether status text and message dialogs appear. Automatic checks
    /// report only through the banner and the crash log.
    /// </summary>
    private async Task CheckForUpdates(bool manual)
    {
        // A second call while a check is running returns at once, without a message, even when it
        // is manual.
        if (_checkingUpdate)
            return;
        // With no feed URL nothing is contacted. Only a manual check tells the user why.
        if (string.IsNullOrWhiteSpace(ReleaseChannel.Current.FeedUrl))
        {
            if (manual)
                await UpdateMessage("Gli aggiornamenti online non sono ancora attivati per questa installazione.");
            return;
        }
        _checkingUpdate = true;
        try
        {
            if (manual) _status.Text = "Verifica e download aggiornamenti…";
            using var service = new UpdateService();
            // The reported fraction runs from 0 to 1, so 0.456 shows as "46%". Progress<T> raises
            // its callback on the context it was created on, here the UI thread, so setting
            // _status is allowed.
            var progress = new Progress<double>(p =>
            {
                if (manual) _status.Text = $"Download aggiornamento: {p * 100:0}%";
            });
            // A null result means no newer release was found. Otherwise the release is kept in
            // _readyUpdate for InstallReadyUpdate.
            _readyUpdate = await service.CheckAndDownload(
                ReleaseChannel.Current.FeedUrl!,
                ReleaseChannel.Current.Channel,
                AppPaths.CurrentVersion,
                Path.Combine(AppPaths.DataRoot, "Updates"),
                progress,
                _updateCancellation.Token);
            if (_readyUpdate is null)
            {
                if (manual) await UpdateMessage($"Hai già la versione più recente ({AppPaths.DisplayVersion}).");
                return;
            }
            ShowReadyUpdate();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Failures are always logged, but shown to the user only for a manual check.
            Program.LogCrash("Update check", ex);
            if (manual) await UpdateMessage("Aggiornamento non disponibile. Controlla la connessione e riprova.\n" + ex.Message);
        }
        finally
        {
            // Runs on every exit path, including the early return and cancellation, so later
            // checks are not blocked.
            _checkingUpdate = false;
        }
    }

    /// <summary>
    /// Replaces the banner content each time it is called. "Più tardi" only hides the banner;
    /// _readyUpdate is kept.
    /// </summary>
    private void ShowReadyUpdate()
    {
        var panel = new WrapPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock
        {
            Text = "È pronta la versione " + _readyUpdate!.Release.Version,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0)
        });
        var install = new Button
        {
            Name = "InstallReadyUpdate",
            Content = "Salva, installa e riavvia",
            Background = StudioTheme.Accent,
            Foreground = StudioTheme.PaperInk
        };
        install.Click += async (_, _) => await InstallReadyUpdate();
        panel.Children.Add(install);
        var later = new Button { Content = "Più tardi", Margin = new Thickness(8, 0, 0, 0) };
        later.Click += (_, _) => _updateBanner.IsVisible = false;
        panel.Children.Add(later);
        _updateBanner.Child = panel;
        _updateBanner.IsVisible = true;
    }

    /// <summary>
    /// The _installingUpdate flag ignores repeated clicks while an install is being prepared. The
    /// window closes only after the update worker has been started.
    /// </summary>
    private async Task InstallReadyUpdate()
    {
        if (_readyUpdate is null || _installingUpdate) return;
        _installingUpdate = true;
        try
        {
            // Saving is needed when any section holds nodes or wires, or the project already has a
            // file. An empty project that was never saved installs without a save.
            bool needsSave = HarnessWorkbook.Sections(Document)
                .Any(p => p.Nodes.Count > 0 || p.Wires.Count > 0) || _filePath is not null;
            if (needsSave)
            {
                await SaveProject(false);
                // If no file path exists after the save attempt, or the file is missing, the
                // install is postponed.
                if (_filePath is null || !File.Exists(_filePath))
                {
                    _status.Text = "Aggiornamento rinviato: prima salva il progetto.";
                    return;
                }
                // The saved file is read back and re-serialized, and the string must equal
                // Snapshot() exactly. Any difference, or a null deserialization, means the disk
                // copy does not match the open project, and the install is refused.
                var saved = JsonSerializer.Deserialize<HarnessProject>(await File.ReadAllTextAsync(_filePath));
                if (saved is null || JsonSerializer.Serialize(saved) != Snapshot())
                {
                    await UpdateMessage("Il progetto non risulta salvato. Correggi il problema di salvataggio e riprova.");
                    return;
                }
            }
            UpdateWorker.Start(_readyUpdate);
            Close();
        }
        catch (Exception ex)
        {
            // Read and JSON errors from the check above end up here, so the update is postponed
            // rather than installed over unsaved work.
            await UpdateMessage("Aggiornamento rinviato: " + ex.Message);
        }
        finally
        {
            _installingUpdate = false;
        }
    }

    /// <summary>
    /// Shows a modal message with a checkbox for the automatic preference. Each toggle saves the
    /// preference immediately, not when the dialog closes.
    /// </summary>
    private async Task UpdateMessage(string message)
    {
        var dialog = new Window
        {
            Title = "SOLTABEX | Aggiornamenti",
            Width = 480,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        StudioTheme.Apply(dialog);
        var panel = new StackPanel { Margin = new Thickness(22), Spacing = 14 };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        var preferences = UpdatePreferences.Load();
        var automatic = new CheckBox
        {
            Content = "Cerca e scarica automaticamente gli aggiornamenti",
            IsChecked = preferences.Automatic
        };
        automatic.IsCheckedChanged += (_, _) =>
        {
            preferences.Automatic = automatic.IsChecked == true;
            preferences.Save();
        };
        panel.Children.Add(automatic);
        var close = new Button { Content = "Chiudi" };
        close.Click += (_, _) => dialog.Close();
        panel.Children.Add(close);
        dialog.Content = panel;
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// A null choice means the chooser was dismissed. The wire is also dropped if it was removed
    /// from the project while the dialog was open.
    /// </summary>
    private async Task EditWireRoute(HarnessWire wire)
    {
        var choice = await new WireRouteWindow(_project, wire).ShowDialog<WireRouteChoice?>(this);
        if (choice is null || !_project.Wires.Contains(wire))
            return;
        // The same mode and the same segment ids in the same order count as no change, so
        // BeforeEdit is not called and no edit is recorded.
        if (wire.RouteMode == choice.Mode && wire.RouteSegmentIds.SequenceEqual(choice.SegmentIds))
            return;
        BeforeEdit();
        wire.RouteMode = choice.Mode;
        // ToList stores a new list on the wire instead of the chooser's sequence.
        wire.RouteSegmentIds = choice.SegmentIds.ToList();
        RefreshViews();
        // A selected segment's properties are shown again because the number of wires through it
        // may have changed.
        if (_canvas.Selected is HarnessSegment selectedSegment)
            ShowProperties(selectedSegment);
        // The length is formatted with at most two decimals, for example 1234.567 gives "1234.57".
        _status.Text = $"Percorso {wire.Id} aggiornato: {HarnessAnalysis.Length(_project, wire):0.##} mm compresa la riserva.";
    }

    private Button WireRouteButton(HarnessWire wire, bool length = false)
    {
        // With length true the caption is the measured length, so 1234.6 shows "1235 mm", or "DA
        // DEFINIRE" when there is none. In both modes an unmeasured wire is coloured orange and a
        // measured one green.
        var measured = HarnessAnalysis.Length(_project, wire);
        var button = new Button
        {
            Name = "EditPhysicalWireRoute",
            Content = length ? measured is null ? "DA DEFINIRE" : $"{measured:0} mm" : "PERCORSO FILO",
            Margin = new Thickness(4),
            Foreground = measured is null ? Brushes.DarkOrange : Brushes.DarkGreen
        };
        ToolTip.SetTip(button, "Clicca per controllare o scegliere il percorso fisico del filo.");
        button.Click += async (_, _) => await EditWireRoute(wire);
        return button;
    }

    /// <summary>
    /// Counts only wires whose resolved route is valid and includes this segment. Wires with
    /// invalid routes are never counted.
    /// </summary>
    private int SegmentWireCount(HarnessSegment segment) => _project.Wires.Count(w =>
    {
        var route = HarnessRouting.Resolve(_project, w);
        return route.IsValid && route.SegmentIds.Contains(segment.Id);
    });

    /// <summary>
    /// Without a segment every wire is listed; with one, only wires whose analyzed route passes
    /// through it. Refresh rebuilds the whole body, and every successful commit calls it, so rows
    /// always show the stored values again.
    /// </summary>
    private async Task ShowPhysicalWires(HarnessSegment? segment = null)
    {
        var window = new Window
        {
            Title = segment is null ? "SOLTABEX | Percorsi dei fili" : "SOLTABEX | Fili nel tratto",
            Width = 1100,
            Height = 610,
            MinWidth = 680,
            MinHeight = 400,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var body = new StackPanel { Margin = new Thickness(22), Spacing = 12 };
        window.Content = new ScrollViewer { Content = body };
        void Refresh()
        {
            body.Children.Clear();
            body.Children.Add(new TextBlock
            {
                Text = segment is null ? "PERCORSI DEI FILI" : $"FILI CHE ATTRAVERSANO {segment.Id}",
                FontSize = 20,
                FontWeight = FontWeight.SemiBold
            });
            body.Children.Add(new TextBlock
            {
                Text = segment is null
                    ? $"Lunghezza totale delle tratte fisiche censite: {(HarnessAnalysis.TotalMeasuredLength(_project) / 1000.0):0.00} m"
                    : "Questi fili attraversano questo tratto; per distinguerli guarda anche la lunghezza reale del loro percorso."
            });
            foreach (var connection in _project.Wires)
            {
                var route = HarnessAnalysis.Analyze(_project).Routes.FirstOrDefault(r => r.Wire.Id == connection.Id);
                // A wire without an analyzed route gets an empty id list. It is skipped when a
                // segment is given and is still listed otherwise.
                var ids = route?.Route.SegmentIds.ToList() ?? new List<string>();
                if (segment is not null && !ids.Contains(segment.Id)) continue;
                // Eight columns: description, connectors, pins, gauge, reserve, colour, voltage
                // class and route button.
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("120,190,100,150,110,*,130,Auto") };
                row.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(connection.Description) ? connection.Id : connection.Description, Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap });
                var from = new TextBox { Text = connection.FromConnector, Margin = new Thickness(4), MinWidth = 120 };
                var to = new TextBox { Text = connection.ToConnector, Margin = new Thickness(4), MinWidth = 120 };
                var wireVoltage = new ComboBox { Items = { "12VDC", "GND", "SENSE", "CAN L", "CAN H", "LIN", "PWM", "SCREEN" }, IsEditable = true, Text = connection.WireVoltageClass, Margin = new Thickness(4), MinWidth = 110 };
                DockPanel.SetDock(from, Dock.Left);
                DockPanel.SetDock(to, Dock.Right);
                var connectorPanel = new DockPanel { Margin = new Thickness(4) };
                connectorPanel.Children.Add(from);
                connectorPanel.Children.Add(to);
                connectorPanel.Children.Add(new TextBlock { Text = "⇄", VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center });
                row.Children.Add(connectorPanel);
                var terminals = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
                terminals.Children.Add(new TextBlock { Text = connection.FromPin.ToString(), Margin = new Thickness(0, 8, 6, 0) });
                terminals.Children.Add(new TextBlock { Text = "⇄", Margin = new Thickness(0, 8, 6, 0) });
                terminals.Children.Add(new TextBlock { Text = connection.ToPin.ToString(), Margin = new Thickness(0, 8, 0, 0) });
                row.Children.Add(terminals);
                // The stored gauge is shown with an "AWG " prefix, so a stored 0 shows as "AWG 0".
                var gauge = new ComboBox { Items = { "AWG 16", "AWG 14", "AWG 12", "AWG 10", "AWG 8" }, IsEditable = true, Text = "AWG " + connection.WireGauge, Margin = new Thickness(4) };
                row.Children.Add(gauge);
                // The reserve is kept between 0 and 10000 mm in steps of 25.
                var reserve = new NumericUpDown { Minimum = 0, Maximum = 10000, Increment = 25, Value = (decimal)connection.ExtraLengthMm, FormatString = "0 mm", Height = 32, Margin = new Thickness(4) };
                row.Children.Add(reserve);
                var color = new TextBox { Text = connection.Color, Margin = new Thickness(4) };
                row.Children.Add(color);
                row.Children.Add(wireVoltage);
                row.Children.Add(WireRouteButton(connection));
                // Children[0] is the description text block, the first control added to the row.
                Grid.SetColumn(row.Children[0], 0);
                Grid.SetColumn(connectorPanel, 1);
                Grid.SetColumn(terminals, 2);
                Grid.SetColumn(gauge, 3);
                Grid.SetColumn(reserve, 4);
                // Children[5], [6] and [7] are the colour box, the voltage combo and the route
                // button only because of the order of the Add calls above.
                Grid.SetColumn(row.Children[5], 5);
                Grid.SetColumn(row.Children[6], 6);
                Grid.SetColumn(row.Children[7], 7);
                void commit()
                {
                    // While either connector is blank, no field of the row is written, including
                    // gauge, reserve and voltage. A row that Refresh has dropped writes nothing either.
                    if (row.Parent is null || string.IsNullOrWhiteSpace(from.Text) || string.IsNullOrWhiteSpace(to.Text)) return;
                    BeforeEdit();
                    connection.FromConnector = from.Text.Trim();
                    connection.ToConnector = to.Text.Trim();
                    connection.WireVoltageClass = wireVoltage.Text?.Trim() ?? "";
                    connection.Color = color.Text?.Trim() ?? "";
                    connection.ExtraLengthMm = (double)(reserve.Value ?? 0);
                    var wireSize = (gauge.Text ?? "").Replace("AWG", "").Trim();
                    // "AWG 12" → 12; a blank field or "DA DEFINIRE" stores 0; any other text keeps the
                    // stored gauge.
                    connection.WireGauge = wireSize.Length == 0 || wireSize == "DA DEFINIRE" ? 0 : int.TryParse(wireSize, out var awg) ? awg : connection.WireGauge;
                    RefreshViews();
                    Refresh();
                }
                from.LostFocus += (_, _) => commit();
                to.LostFocus += (_, _) => commit();
                color.LostFocus += (_, _) => commit();
                wireVoltage.LostFocus += (_, _) => commit();
                wireVoltage.SelectionChanged += (_, _) => commit();
                gauge.LostFocus += (_, _) => commit();
                gauge.SelectionChanged += (_, _) => commit();
                // Focus moving to the box's own arrows does not leave it.
                reserve.LostFocus += (_, _) => { if (!reserve.IsKeyboardFocusWithin) commit(); };
                // Posted rather than called directly, so commit runs after the current spin event
                // returns.
                reserve.Spinned += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(commit);
                body.Children.Add(row);
            }
        }
        // Builds the rows once before the dialog opens. Later rebuilds come only from commit.
        Refresh();
        await window.ShowDialog(this);
    }
    /// <summary>
    /// Fixed brushes parsed once and shared as static fields by every MainWindow.
    /// </summary>
    private static readonly IBrush SheetInk = new SolidColorBrush(Color.Parse("#182630"));
    private static readonly IBrush SheetMuted = new SolidColorBrush(Color.Parse("#566775"));
    private static readonly IBrush SheetLine = new SolidColorBrush(Color.Parse("#CCD5DD"));
    private static readonly IBrush SheetPale = new SolidColorBrush(Color.Parse("#F0F3F6"));
    private static readonly IBrush SheetYellow = new SolidColorBrush(Color.Parse("#FFC323"));

    /// <summary>
    /// Always wraps the value in double quotes and doubles any quote inside it. He said "hi"
    /// becomes "He said ""hi""", and null becomes an empty quoted field.
    /// </summary>
    internal static string CsvField(object? value) => "\"" + (value?.ToString() ?? "").Replace("\"", "\"\"") + "\"";
}
