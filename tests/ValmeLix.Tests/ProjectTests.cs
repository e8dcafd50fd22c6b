/*
 * Drive the main window headlessly through TestApp to check project-level commands: creating a
 * project, editing details shared by every section, opening a malformed file, saving, undo and
 * redo, adding and renaming harness sections, the studio appearance settings and the project
 * check. Most tests save the sample to disk and open it, then read the window's private _project,
 * _document, _filePath and _undo fields to confirm what the dialogs and menus changed. Text boxes
 * are reached by their position in the visual tree, so a reordered form shifts the indices used
 * here.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using ValmeLix.Models;

namespace ValmeLix.Tests;

public class ProjectTests
{
    static MainWindow Open(string? path = null) => TestApp.Open(path);

    /// <summary>
    /// The index follows visual-tree order, so it depends on the form's layout.
    /// </summary>
    static TextBox Box(Visual root, int index) => root.GetVisualDescendants().OfType<TextBox>().ElementAt(index);

    [AvaloniaFact]
    public void NewProjectFormChecksAndStoresModeReserveAndNotes()
    {
        // Opening a saved sample first shows that the new-project form replaces a project already
        // open.
        var window = Open(Sample.Save(Sample.Project()));
        TestApp.Menu(window, "Nuovo progetto");
        TestApp.Click(window, "MOTORSPORT / MIL-SPEC");
        TestApp.Click(window, "CREA PROGETTO");
        Assert.Contains("Inserisci il nome del progetto.", TestApp.Texts(window));
        // Box 3 is the reserve field, and "abc" must be refused before anything is stored.
        Box(window, 0).Text = "Telaio"; Box(window, 3).Text = "abc";
        TestApp.Click(window, "CREA PROGETTO");
        Assert.Contains("Riserva non valida.", TestApp.Texts(window));
        // "12,5" is read as 12.5, so the reserve accepts a decimal comma.
        Box(window, 3).Text = "12,5"; Box(window, 4).Text = "Note di prova";
        TestApp.Click(window, "CREA PROGETTO");
        var project = TestApp.Field<HarnessProject>(window, "_project");
        Assert.Equal((HarnessBuildMode.Motorsport, 12.5, "Note di prova", "Telaio"), (project.BuildMode, project.WorkingAllowanceMm, project.ProjectNotes, project.Name));
        // A new project starts with no file path and an empty undo stack.
        Assert.Null(TestApp.Field<string?>(window, "_filePath"));
        Assert.Empty(TestApp.Field<Stack<string>>(window, "_undo"));
        Assert.Contains("Telaio", TestApp.Texts(window));
    }

    [AvaloniaFact]
    public void ProjectDetailsAreCheckedAndSharedByEverySection()
    {
        var doc = Sample.Project(); HarnessWorkbook.Normalize(doc); HarnessWorkbook.Add(doc, "Abitacolo", doc);
        var window = Open(Sample.Save(doc));
        TestApp.Menu(window, "Dati progetto");
        var dialog = (Window)window.OwnedWindows.Last();
        Box(dialog, 0).Text = ""; TestApp.Click(dialog, "CREA / SALVA PROGETTO");
        Assert.Contains("Inserisci il nome del progetto.", TestApp.Texts(dialog));
        // The reserve field is found by its current text, the sample's 100 mm reserve, instead of
        // by position.
        var reserve = dialog.GetVisualDescendants().OfType<TextBox>().Single(t => t.Text == "100");
        // -1 falls outside the 0 to 100000 mm range named in the message.
        Box(dialog, 0).Text = "Nuovo nome"; reserve.Text = "-1"; TestApp.Click(dialog, "CREA / SALVA PROGETTO");
        Assert.Contains("Riserva non valida: inserisci un valore da 0 a 100000 mm.", TestApp.Texts(dialog));
        reserve.Text = "250"; TestApp.Click(dialog, "CREA / SALVA PROGETTO");
        var document = TestApp.Field<HarnessProject>(window, "_document");
        // The new name and reserve land in every section, not only the active one.
        Assert.All(HarnessWorkbook.Sections(document), s => Assert.Equal(("Nuovo nome", 250.0), (s.Name, s.WorkingAllowanceMm)));
        Assert.Contains("Nuovo nome", TestApp.Texts(window));
        // One Ctrl+Z brings back the name "Prova", so the whole dialog edit is undone as a single
        // step.
        window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z"); TestApp.Pump();
        Assert.Equal("Prova", TestApp.Field<HarnessProject>(window, "_project").Name);
    }

    [AvaloniaFact]
    public void AMalformedFileLeavesTheOpenProject()
    {
        var window = Open(Sample.Save(Sample.Project()));
        var bad = Path.Combine(Path.GetTempPath(), "bad-" + Guid.NewGuid() + ".fcmh"); File.WriteAllText(bad, "{ non json");
        // OpenProjectFile is private, so it is reached through reflection with the bad file's
        // path.
        typeof(MainWindow).GetMethod("OpenProjectFile", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(window, [bad]);
        TestApp.UntilStatus(window, "Errore apertura");
        Assert.StartsWith("Errore apertura: ", TestApp.Status(window));
        // The failed read leaves the project that was already open in place.
        Assert.Equal("Prova", TestApp.Field<HarnessProject>(window, "_project").Name);
        File.Delete(bad);
    }

    [AvaloniaFact]
    public void SaveWritesEverySectionAndReopensTheSameProject()
    {
        var doc = Sample.Project(); HarnessWorkbook.Normalize(doc); HarnessWorkbook.Add(doc, "Abitacolo", doc);
        doc.Nodes[0].Pins.Add(new ConnectorPin { Number = 1, Function = "CAN H" });
        doc.PrintPages.Add(new HarnessPrintPage { Kind = "Materials", Title = "BOM" });
        doc.DiagramConnectors = new() { [doc.Nodes[0].Id] = new DiagramPoint(5, 6) };
        var path = Sample.Save(doc);
        var window = Open(path);
        // Ctrl+S is handled while typing in a field too.
        var field = window.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
        field?.Focus();
        // UntilStatus also stops on the error status, so a failed save ends the wait instead of
        // timing out.
        window.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, "s"); TestApp.UntilStatus(window, "Salvato: ", "Errore salvataggio");
        Assert.Equal("Salvato: " + path, TestApp.Status(window));
        var saved = JsonSerializer.Deserialize<HarnessProject>(File.ReadAllText(path))!;
        Assert.Equal(2, HarnessWorkbook.Sections(saved).Count());
        Assert.Equal("CAN H", saved.Nodes[0].Pins[0].Function);
        Assert.Equal("BOM", saved.PrintPages[0].Title);
        Assert.Equal(5, saved.DiagramConnectors![doc.Nodes[0].Id].X);
        // The saved file gains a layout viewport, while the sections, pin functions, print pages
        // and diagram positions pass through unchanged.
        Assert.NotNull(saved.LayoutViewport);
        Assert.Equal(3, saved.Wires.Count);
        // No *.tmp file may remain in the project folder after saving.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!, "*.tmp"));
    }

    [AvaloniaFact]
    public void UndoAndRedoAnEditOnTheDrawing()
    {
        var window = Open(Sample.Save(Sample.Project()));
        var canvas = TestApp.Field<Controls.HarnessCanvas>(window, "_canvas");
        // Selecting the first connector makes the rotate command act on it.
        canvas.SelectConnector(canvas.Project.Nodes[0]);
        TestApp.Menu(window, "Ruota +45°");
        Assert.Equal(45, canvas.Project.Nodes[0].RotationDeg);
        TestApp.Menu(window, "Annulla");
        Assert.Equal(0, TestApp.Field<HarnessProject>(window, "_project").Nodes[0].RotationDeg);
        window.KeyPress(Key.Y, RawInputModifiers.Control, PhysicalKey.Y, "y"); TestApp.Pump();
        // Ctrl+Y redoes the rotation that the menu undo removed.
        Assert.Equal(45, TestApp.Field<HarnessProject>(window, "_project").Nodes[0].RotationDeg);
    }

    [AvaloniaFact]
    public void HarnessesAreAddedSwitchedRenamedAndNamesChecked()
    {
        var window = Open(Sample.Save(Sample.Project()));
        // Ask clicks the named control when given one, types the name and confirms with the button
        // that matches the dialog title; a dialog that stays open returns its first text beyond
        // the fixed subtitle and label as the warning, and a closed one returns "".
        string Ask(string? click, string name)
        {
            if (click != null) TestApp.Click(window, click);
            var dialog = (Window)window.OwnedWindows.Last();
            TestApp.Find<TextBox>(dialog, "HarnessName").Text = name;
            TestApp.Click(dialog, dialog.Title == "Aggiungi impianto" ? "Crea impianto" : "Rinomina");
            var warning = dialog.IsVisible ? TestApp.Texts(dialog).First(t => t.Length > 0 && t != "Nuovo foglio nello stesso progetto" && t != "Nome dell'impianto") : "";
            if (dialog.IsVisible) dialog.Close();
            TestApp.Pump();
            return warning;
        }
        Assert.NotEqual("", Ask("AddHarness", "   "));
        var first = TestApp.Field<HarnessProject>(window, "_project").HarnessName;
        // The first section's name in capitals still counts as a duplicate.
        Assert.NotEqual("", Ask("AddHarness", first.ToUpperInvariant()));
        Assert.Equal("", Ask("AddHarness", "Abitacolo"));
        Assert.Equal("Abitacolo", TestApp.Field<HarnessProject>(window, "_project").HarnessName);
        // Each section tab is named HarnessTab_ plus its harness id.
        TestApp.Click(window, "HarnessTab_" + TestApp.Field<HarnessProject>(window, "_document").HarnessId);
        Assert.Equal(first, TestApp.Field<HarnessProject>(window, "_project").HarnessName);
        var tab = window.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Abitacolo");
        ((MenuItem)tab.ContextMenu!.Items[0]!).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent)); TestApp.Pump();
        Assert.Equal("", Ask(null, "Motore"));
        Assert.Contains("Motore", HarnessWorkbook.Sections(TestApp.Field<HarnessProject>(window, "_document")).Select(s => s.HarnessName));
    }

    [AvaloniaFact]
    public void AppearanceIsSavedToItsSettingsFile()
    {
        var window = Open();
        TestApp.Menu(window, "Aspetto dello studio");
        var dialog = (Window)window.OwnedWindows.Last();
        TestApp.Find<ComboBox>(dialog, "StudioFinish").SelectedItem = "Grigio titanio";
        TestApp.Find<NumericUpDown>(dialog, "StudioGridSize").Value = 20;
        TestApp.Click(dialog, "ApplyStudioAppearance");
        // The settings file sits under the test data home, so the real user settings are not
        // touched.
        var file = Path.Combine(TestApp.DataHome, "ValmeLix", "studio-appearance.json");
        Assert.Contains("Grigio titanio", File.ReadAllText(file));
        Assert.Equal(("Grigio titanio", 20), (StudioTheme.Finish, StudioTheme.GridSize));
        ComboBox Finish() { TestApp.Menu(window, "Aspetto dello studio"); return TestApp.Find<ComboBox>(window.OwnedWindows.Last(), "StudioFinish"); }
        Finish().SelectedItem = "Antracite FCM";
        TestApp.Click(window.OwnedWindows.Last(), "ApplyStudioAppearance");
        // Re-running the static initialiser makes StudioTheme read the settings file again.
        typeof(StudioTheme).TypeInitializer!.Invoke(null, null);   // a restart reads the settings file again
        Assert.Equal("Antracite FCM", Finish().SelectedItem);
        window.OwnedWindows.Last().Close();
        // Writes back a fixed appearance so later tests do not start from the finish chosen here.
        StudioTheme.Set("Antracite FCM", 14); StudioTheme.Save();
    }

    [AvaloniaFact]
    public void ProjectCheckShowsTheValidationMessages()
    {
        // Pin 7 is outside the connector's range and a terminal named B repeats an existing name.
        var p = Sample.Project(); p.Wires[0].ToPin = 7; p.Nodes.Add(new HarnessNode { Name = "B", Kind = NodeKind.Terminal });
        var window = Open(Sample.Save(p));
        TestApp.Menu(window, "Verifica progetto");
        Assert.Contains(TestApp.Texts(window), t => t.Contains("Nome punto elettrico duplicato: B."));
        // The status line counts the anomalies found.
        Assert.Matches(@"anomalie: [1-9]", TestApp.Status(window));
    }
}
