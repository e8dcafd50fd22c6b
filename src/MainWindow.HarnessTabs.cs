/*
 * Builds the harness tab strip and the studio menu for a window whose document holds several
 * harness sections, and handles switching, adding and renaming sections and exporting one section
 * to PDF. The active section is kept in _project and mirrored in Document.ActiveHarnessId, and
 * SwitchHarness and SetDocument update the two together. HarnessWorkbook.Normalize runs before
 * sections are read, and the tab strip is rebuilt only when a signature of ids, names and the
 * active id changes. Changes to the document call BeforeEdit first. PDF export composes a
 * serialized copy of the section on the thread pool, writes it to a temporary file and then moves
 * it onto the chosen path.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System.Text.Json;
using ValmeLix.Controls;
using ValmeLix.Models;
using static ValmeLix.StudioTheme;

namespace ValmeLix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Places the shared _harnessTabs panel and the "+" button in a ScrollViewer that scrolls only
    /// horizontally, so a long row of tabs scrolls instead of growing taller. Normalize runs before
    /// RefreshHarnessTabs reads the sections.
    /// </summary>
    Control MakeHarnessTabs()
    {
        HarnessWorkbook.Normalize(Document);
        var bar = new DockPanel
        {
            Name = "HarnessTabs",
            Background = Chrome,
            Margin = new Thickness(0),
            LastChildFill = true
        };
        var add = new Button
        {
            Name = "AddHarness", Content = "+", FontSize = 20,
            Padding = new Thickness(14, 2), Margin = new Thickness(5, 3)
        };
        ToolTip.SetTip(add, "Aggiungi un impianto allo stesso progetto");
        // Calling AskHarnessName with no id opens the dialog in add mode.
        add.Click += async (_, _) => await AskHarnessName();
        var tabGroup = new StackPanel { Orientation = Orientation.Horizontal };
        tabGroup.Children.Add(_harnessTabs);
        tabGroup.Children.Add(add);
        bar.Children.Add(new ScrollViewer
        {
            Content = tabGroup,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        });
        RefreshHarnessTabs();
        return bar;
    }

    /// <summary>
    /// Replaces the whole document. Single requires exactly one section whose HarnessId equals
    /// root.ActiveHarnessId and throws otherwise, after _document has already been assigned.
    /// </summary>
    void SetDocument(HarnessProject root)
    {
        HarnessWorkbook.Normalize(root);
        _document = root;
        _project = HarnessWorkbook.Sections(root).Single(s => s.HarnessId == root.ActiveHarnessId);
        // Selections are cleared because they refer to items of the previously shown section.
        _wiringSelectedConnectorId = "";
        _propertiesSelection = null;
        _canvas.SetProject(_project);
        _canvas.SetViewport(_project.LayoutViewport);
        // Clearing the signature forces a rebuild of the tabs even when the new document has the
        // same ids and names as the old one.
        _harnessTabsSignature = "";
        RefreshHarnessTabs();
    }

    /// <summary>
    /// Does nothing for an unknown id or for the section already shown.
    /// </summary>
    void SwitchHarness(string id)
    {
        var next = HarnessWorkbook.Sections(Document).SingleOrDefault(s => s.HarnessId == id);
        if (next == null || next == _project) return;
        // The outgoing section's viewport is stored before the swap, so coming back to it restores
        // the same view on the canvas.
        _project.LayoutViewport = _canvas.GetViewport();
        Document.ActiveHarnessId = id;
        _project = next;
        _wiringSelectedConnectorId = "";
        _propertiesSelection = null;
        _canvas.SetProject(next);
        _canvas.SetViewport(next.LayoutViewport);
        RefreshViews();
    }

    /// <summary>
    /// Rebuilds the tab buttons only when the signature changes. For sections "a" named Main and
    /// "b" named Cabin with "b" active, the signature is "a:Main|b:Cabin/b". Renaming, adding or
    /// switching sections changes it, while repeated calls with no change return early.
    /// </summary>
    void RefreshHarnessTabs()
    {
        var root = Document;
        HarnessWorkbook.Normalize(root);
        var signature = string.Join("|", HarnessWorkbook.Sections(root)
            .Select(s => s.HarnessId + ":" + s.HarnessName)) + "/" + _project.HarnessId;
        if (signature == _harnessTabsSignature) return;
        _harnessTabsSignature = signature;
        _harnessTabs.Children.Clear();
        foreach (var section in HarnessWorkbook.Sections(root))
        {
            // The id is copied into a local for each loop pass, so every handler below refers to
            // its own section.
            var id = section.HarnessId;
            var active = id == _project.HarnessId;
            // The active tab is marked by a raised background, bold text and an orange bottom
            // border. Inactive tabs use a transparent border of the same thickness, so the tab
            // height stays the same either way.
            var tab = new Button
            {
                Content = section.HarnessName,
                Name = "HarnessTab_" + id,
                MinWidth = 95, Padding = new Thickness(16, 7),
                Margin = new Thickness(0, 3, 0, 0),
                Background = active ? Raised : Chrome,
                Foreground = active ? StudioTheme.Ink : Muted,
                FontWeight = active ? FontWeight.Bold : FontWeight.Normal,
                BorderBrush = active ? _fcOrange : Brushes.Transparent,
                BorderThickness = new Thickness(0, 0, 0, 3)
            };
            // A single click switches sections. A double tap and the context menu entry both open
            // the rename dialog for this id.
            tab.Click += (_, _) => SwitchHarness(id);
            tab.DoubleTapped += async (_, _) => await AskHarnessName(id);
            ToolTip.SetTip(tab, "Impianto " + section.HarnessName + " - doppio clic per rinominare");
            var menu = new ContextMenu();
            var rename = new MenuItem { Header = "Rinomina impianto…" };
            rename.Click += async (_, _) => await AskHarnessName(id);
            menu.Items.Add(rename);
            tab.ContextMenu = menu;
            _harnessTabs.Children.Add(tab);
        }
    }

    /// <summary>
    /// The name is validated before BeforeEdit, so a rejected name throws InvalidOperationException
    /// without reaching BeforeEdit. The current section is passed to Add, and the window then
    /// switches to the section Add returns.
    /// </summary>
    void AddHarnessNamed(string name)
    {
        var error = HarnessWorkbook.ValidateName(Document, name, null);
        if (error != null) throw new InvalidOperationException(error);
        BeforeEdit();
        var next = HarnessWorkbook.Add(Document, name, _project);
        SwitchHarness(next.HarnessId);
        HideStartupPage();
        _status.Text = "Impianto " + next.HarnessName + " creato nello stesso progetto. Salva conserva tutti gli impianti.";
    }

    /// <summary>
    /// Single throws if the id no longer exists. ValidateName receives this section's id, where add
    /// mode passes null. The comparison uses the trimmed name, so renaming "ECU" to " ECU " returns
    /// before BeforeEdit.
    /// </summary>
    void RenameHarnessNamed(string id, string name)
    {
        var section = HarnessWorkbook.Sections(Document).Single(s => s.HarnessId == id);
        var error = HarnessWorkbook.ValidateName(Document, name, id);
        if (error != null) throw new InvalidOperationException(error);
        if (section.HarnessName == name.Trim()) return;
        BeforeEdit();
        HarnessWorkbook.Rename(Document, section, name);
        RefreshViews();
    }

    /// <summary>
    /// A null id means add mode: no section matches, so the text box starts empty. In rename mode
    /// the text box starts with the current name.
    /// </summary>
    async Task AskHarnessName(string? id = null)
    {
        var section = HarnessWorkbook.Sections(Document).SingleOrDefault(s => s.HarnessId == id);
        var window = new Window
        {
            Title = id == null ? "Aggiungi impianto" : "Rinomina impianto",
            Width = 440, Height = 245, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var stack = new StackPanel { Margin = new Thickness(20), Spacing = 12 };
        stack.Children.Add(new TextBlock
        {
            Text = id == null ? "Nuovo foglio nello stesso progetto" : "Nome dell'impianto",
            FontWeight = FontWeight.Bold
        });
        var name = new TextBox
        {
            Name = "HarnessName",
            Text = section?.HarnessName ?? "",
            Watermark = "ECU, PMU, abitacolo…",
            MaxLength = 50
        };
        stack.Children.Add(name);
        var warning = new TextBlock { Foreground = Brushes.DarkRed, FontSize = 12 };
        stack.Children.Add(warning);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var ok = new Button { Content = id == null ? "Crea impianto" : "Rinomina" };
        var cancel = new Button { Content = "Annulla" };
        // The dialog stays open and shows the validation message until the name passes
        // ValidateName. It then closes with the trimmed name.
        ok.Click += (_, _) =>
        {
            var candidate = name.Text ?? "";
            var validation = HarnessWorkbook.ValidateName(Document, candidate, id);
            if (validation != null) warning.Text = validation;
            else window.Close(candidate.Trim());
        };
        // Cancel, like closing the window, gives a null result, which skips both add and rename.
        cancel.Click += (_, _) => window.Close(null);
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        stack.Children.Add(buttons);
        window.Content = stack;
        // Focus and select-all on open let typing replace the whole current name straight away.
        window.Opened += (_, _) =>
        {
            name.Focus();
            name.SelectAll();
        };
        var result = await window.ShowDialog<string?>(this);
        // The chosen name is validated again inside AddHarnessNamed or RenameHarnessNamed. Those
        // throw InvalidOperationException, which is not caught here.
        if (result != null)
        {
            if (id == null) AddHarnessNamed(result);
            else RenameHarnessNamed(id, result);
        }
    }

    /// <summary>
    /// The _exportingPdf flag ignores a second export while one is in progress, and the finally
    /// block always resets it. The section and the document id are captured at the start, because
    /// the user can change either one while the dialogs are awaited.
    /// </summary>
    async Task ExportHarnessPdf(string? connectorId = null, bool materialsOnly = false,
        bool wiringOnly = false)
    {
        if (_exportingPdf) return;
        _exportingPdf = true;
        string? temporaryPath = null;
        try
        {
            var exportingProject = _project;
            var documentId = Document.HarnessId;
            var pages = await new PrintComposerWindow(
                exportingProject, connectorId, materialsOnly, _sheetCentimeters, wiringOnly)
                .ShowDialog<List<HarnessPrintPage>?>(this);
            // A null page list means the print composer was cancelled.
            if (pages == null) return;
            var options = new FilePickerSaveOptions
            {
                Title = "Salva documento PDF",
                SuggestedFileName = "WELNEVIK_" + new string(exportingProject.HarnessName
                    .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)
                    .ToArray()) + ".pdf",
                DefaultExtension = "pdf",
                ShowOverwritePrompt = true,
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("Documento PDF (*.pdf)")
                    { Patterns = new[] { "*.pdf" } }
                }
            };
            var file = await StorageProvider.SaveFilePickerAsync(options);
            // A picked location with no local path, or a cancelled picker, ends the export without
            // a message.
            var path = file?.TryGetLocalPath();
            if (path == null) return;

            // Run document generation on the thread pool so the main UI stays interactive.
            var document = JsonSerializer.Deserialize<HarnessProject>(
                JsonSerializer.Serialize(exportingProject))!;
            var exportedAt = DateTimeOffset.Now;
            _status.Text = "Creazione del PDF…";
            // The canvas image is captured here, before the background step, and only when an
            // enabled page of Kind "Drawing" is selected; otherwise null is passed.
            var drawing = pages.Any(p => p.Enabled && p.Kind == "Drawing")
                ? HarnessCanvas.CaptureForPdf(document) : null;
            var result = await Task.Run(() => HarnessPrintComposer.Create(
                document, pages, drawing, exportedAt));

            // The temporary file is created beside the target, then moved over it with overwrite.
            // If writing fails, the existing target file is left untouched.
            temporaryPath = Path.Combine(Path.GetDirectoryName(path)!,
                ".welnevik-pdf-" + Guid.NewGuid().ToString("N") + ".tmp");
            await File.WriteAllBytesAsync(temporaryPath, result.Bytes);
            File.Move(temporaryPath, path, true);
            // Clearing the path after the move stops the finally block from deleting the finished
            // file.
            temporaryPath = null;
            RememberPrintPages(documentId, exportingProject.HarnessId, pages);
            _status.Text = $"PDF esportato · {result.Pages} pagine: {path}";
        }
        catch (Exception error)
        {
            _status.Text = "Errore esportazione PDF: " + error.Message;
        }
        finally
        {
            if (temporaryPath != null)
                try { File.Delete(temporaryPath); } catch { }
            _exportingPdf = false;
        }
    }

    /// <summary>
    /// Stores the exported page choices on the section, but only if the same document is still open
    /// and the section still exists. BeforeEdit runs before the change.
    /// </summary>
    void RememberPrintPages(string documentId, string harnessId, List<HarnessPrintPage> pages)
    {
        if (Document.HarnessId != documentId) return;
        var section = HarnessWorkbook.Sections(Document)
            .SingleOrDefault(s => s.HarnessId == harnessId);
        if (section == null) return;
        BeforeEdit();
        section.PrintPages = pages;
    }

    static MenuItem StudioCommand(string title, Action action)
    {
        var item = new MenuItem { Header = title };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Nests the given items under one header, in argument order.
    /// </summary>
    static MenuItem StudioGroup(string title, params MenuItem[] items)
    {
        var group = new MenuItem { Header = title };
        foreach (var item in items)
            group.Items.Add(item);
        return group;
    }

    Control MakeStudioMenu()
    {
        // Local shorthands for StudioCommand and StudioGroup keep the menu tree below compact.
        MenuItem Command(string title, Action action) =>
            StudioCommand(title, action);

        MenuItem Group(string title, params MenuItem[] items) =>
            StudioGroup(title, items);

        var menu = new Menu
        {
            Name = "StudioMenu", Background = Chrome, Foreground = Ink,
            VerticalAlignment = VerticalAlignment.Center
        };
        menu.Items.Add(Group("File",
            Command("Nuovo progetto", ShowStartupPage),
            Command("Apri progetto", async () => await Load()),
            Command("Salva progetto   Ctrl+S", async () => await Save()),
            Command("Salva con nome...   Ctrl+Maiusc+S", async () => await SaveAs()),
            Command("Dati progetto", async () => await EditProjectDetails()),
            Command("Esporta PDF…", async () => await ExportHarnessPdf()),
            Command("Esporta CSV", async () => await ExportCsv()),
            Command("Aspetto dello studio…", async () => await EditStudioAppearance()),
            Command("Verifica aggiornamenti…", async () =>
            {
                // An update that is already ready is shown directly. Otherwise a check runs with
                // true as its argument.
                if (_readyUpdate != null)
                    ShowReadyUpdate();
                else
                    await CheckForUpdates(true);
            })
        ));
        menu.Items.Add(Group("Modifica",
            Command("Annulla   Ctrl+Z", Undo),
            Command("Ripristina   Ctrl+Y", Redo),
            Command("Elimina selezione   Canc", DeleteSelected),
            Command("Copia connettore   Ctrl+C", CopyConnector),
            Command("Incolla connettore   Ctrl+V", PasteConnector),
            Command("Duplica", () => DuplicateSelected(1)),
            Command("Duplica più volte...", async () => await DuplicateMany())
        ));
        menu.Items.Add(Group("Strumenti",
            Group("Disegno",
                Command("Seleziona / Sposta", () => SetTool(EditorTool.Select)),
                Command("Disegna fascio", () => SetTool(EditorTool.Harness)),
                Command("Aggiungi diramazione", () => SetTool(EditorTool.Branch))
            ),
            Group("Componenti",
                Command("Libreria componenti / CAD e colori",
                    async () => await ImportStepAndChoose()),
                Command("Connettore rapido — senza modello STEP",
                    () => SetTool(EditorTool.Connector)),
                Command("Modifica PINOUT", () =>
                {
                    // PINOUT editing needs a connector node to be selected on the canvas. Any
                    // other selection, or none, only shows a status hint.
                    if (_canvas.Selected is HarnessNode n
                        && n.Kind == NodeKind.Connector)
                        OpenPinout(n);
                    else _status.Text = "Seleziona prima un connettore.";
                }),
                Command("Ruota -45°", () => RotateSelected(-45)),
                Command("Ruota +45°", () => RotateSelected(45)),
                Command("Ribalta orizzontale", () => FlipSelected(true)),
                Command("Ribalta verticale", () => FlipSelected(false))
            ),
            Group("Cablaggio",
                Command("Aggiungi filo", AddWire),
                Command("Nuovo terminale esterno / massa",
                    async () => await AddElectricalPoint(NodeKind.Terminal)),
                Command("Nuova giunzione SPLICE",
                    async () => await AddElectricalPoint(NodeKind.Splice)),
                Command("Gestisci terminali e splice", async () => await ManageElectricalPoints()),
                Command("Costruzione Motorsport", OpenLayup),
                Command("Verifica progetto", ShowValidation)
            ),
            Group("Visualizza",
                Command("Layout Drawing", () => _tabs.SelectedIndex = 0),
                Command("Wiring Diagram", () => _tabs.SelectedIndex = 1),
                Command("Wiring List", () => _tabs.SelectedIndex = 2),
                Command("Bill of Materials", () => _tabs.SelectedIndex = 3)
            )
        ));
        return menu;
    }

}
