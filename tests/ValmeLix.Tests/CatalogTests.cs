/*
 * Runs headless Avalonia UI tests through the component catalogue, the connector library and the
 * image and CAD colour dialogs. Each test opens a saved sample project and drives controls by
 * their visible text, watermark or name. It then checks the project model and the files written
 * under the connector library folder. Helpers build the inputs: a binary STL, a STEP written by a
 * Python gmsh script, PNG images and a ZIP. FakePicker answers the next file picker with a chosen
 * path. Results that appear later are awaited by polling the window texts with Until.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using SkiaSharp;
using ValmeLix.Controls;
using ValmeLix.Models;

namespace ValmeLix.Tests;

/// <summary>Catalogue and connector library: C1–C7 of the job list.</summary>
public class CatalogTests
{
    /// <summary>
    /// This is the folder where the app keeps saved connectors, one subfolder per library key,
    /// under the test data home.
    /// </summary>
    static string Library => Path.Combine(TestApp.DataHome, "ValmeLix", "ConnectorLibrary");

    static MainWindow OpenSample()
    {
        // The sample project is written to a file and opened as the startup project. Pump then
        // lets the window finish loading.
        var window = new MainWindow { StartupProjectPath = Sample.Save(Sample.Project()) }; window.Show(); TestApp.Pump();
        return window;
    }

    /// <summary>
    /// The most recently opened owned window is the dialog that the previous click opened.
    /// </summary>
    static Window Owned(Window owner) => owner.OwnedWindows.Last();

    /// <summary>Strumenti › Componenti › "Libreria componenti / CAD e colori".</summary>
    static ComponentCatalogWindow Catalogue(MainWindow window)
    {
        TestApp.Menu(window, "Libreria componenti");
        return (ComponentCatalogWindow)Owned(window);
    }

    /// <summary>The catalogue's "IMPORTA CAD / IMMAGINE PERSONALE" opens the connector library.</summary>
    static ConnectorLibraryWindow LibraryWindow(MainWindow window)
    {
        var catalogue = Catalogue(window);
        TestApp.Click(catalogue, "IMPORTA CAD / IMMAGINE PERSONALE");
        return (ConnectorLibraryWindow)Owned(catalogue);
    }

    static void Until(Func<bool> done, int seconds = 120)
    {
        // The loop pumps the UI until the condition holds or the deadline passes. The final assert
        // checks the condition once more, so a timeout fails the test instead of passing silently.
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done() && DateTime.Now < end) TestApp.Pump(2);
        Assert.True(done());
    }

    /// <summary>
    /// A prefix match is used because status texts can carry further words after the part being
    /// checked.
    /// </summary>
    static bool Shows(Visual root, string start) => TestApp.Texts(root).Any(t => t.StartsWith(start));
    /// <summary>
    /// First throws when no box has that watermark, which fails the test at the lookup itself.
    /// </summary>
    static TextBox Box(Visual root, string watermark) => root.GetVisualDescendants().OfType<TextBox>().First(t => t.Watermark == watermark);

    static void Pick(ListBox list, Func<ComponentCatalogItem, bool> match)
    {
        // The selected item is found in the list's current, filtered ItemsSource, and Pump lets
        // the window react to the selection.
        list.SelectedItem = list.ItemsSource!.Cast<ComponentCatalogItem>().First(match); TestApp.Pump();
    }

    /// <summary>Clicks the drawing at a world point, the way a user selects a segment.</summary>
    static void ClickWorld(MainWindow window, double x, double y)
    {
        var canvas = TestApp.Field<HarnessCanvas>(window, "_canvas"); var view = canvas.GetViewport();
        // World coordinates become canvas coordinates as x × Zoom + OffsetX. For example, at zoom
        // 2 with offset 10, world x 370 becomes 750. That point is then converted into window
        // coordinates for the mouse events.
        var point = canvas.TranslatePoint(new Point(x * view.Zoom + view.OffsetX, y * view.Zoom + view.OffsetY), window)!.Value;
        window.MouseDown(point, MouseButton.Left); window.MouseUp(point, MouseButton.Left); TestApp.Pump();
    }

    /// <summary>A binary STL box of 30 × 12 × 8 with a 4 × 4 spigot on +X up to length.</summary>
    static string MakeStl(string folder, float length = 40)
    {
        // Each tuple gives the minimum and maximum corners of one box. The spigot runs from x = 30
        // to length, so the default of 40 yields the 40 mm model width the STL test expects.
        var boxes = new[] { (0f, 0f, 0f, 30f, 12f, 8f), (30f, 4f, 2f, length, 8f, 6f) };
        var path = Path.Combine(folder, "VLX-STL.stl");
        using var writer = new BinaryWriter(File.Create(path));
        // This follows the binary STL layout: an 80-byte header, then a uint32 triangle count of
        // 12 per box.
        writer.Write(new byte[80]); writer.Write((uint)(12 * boxes.Length));
        foreach (var (x0, y0, z0, x1, y1, z1) in boxes)
        {
            // The eight box corners. Indices 0–3 lie on the lower z face and 4–7 on the upper one.
            float[][] c = [[x0, y0, z0], [x1, y0, z0], [x1, y1, z0], [x0, y1, z0], [x0, y0, z1], [x1, y0, z1], [x1, y1, z1], [x0, y1, z1]];
            // Twelve index triples split each of the six faces into two triangles.
            int[] faces = [0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7];
            for (int i = 0; i < faces.Length; i += 3)
            {
                // Each triangle starts with a zero normal, followed by three vertices and a 2-byte
                // attribute field.
                writer.Write(0f); writer.Write(0f); writer.Write(0f);
                foreach (var v in faces[i..(i + 3)]) foreach (var k in c[v]) writer.Write(k);
                writer.Write((ushort)0);
            }
        }
        return path;
    }

    /// <summary>A STEP file of a 30 × 12 × 8 box with a cylinder, written by gmsh (Debian's python3-gmsh).</summary>
    static string MakeStep(string folder)
    {
        var path = Path.Combine(folder, "VLX-STEP.step");
        // The cylinder has radius 3 and starts at x = 30, running 10 along +X. It stays inside the
        // box's y and z range, so the part measures 40 × 12 × 8, matching the dimensions checked
        // in the STEP test.
        var script = "import gmsh,sys\ngmsh.initialize(); gmsh.option.setNumber('General.Terminal',0)\n" +
            "gmsh.model.occ.addBox(0,0,0,30,12,8); gmsh.model.occ.addCylinder(30,6,4,10,0,0,3)\n" +
            "gmsh.model.occ.synchronize(); gmsh.write(sys.argv[1]); gmsh.finalize()\n";
        // Output is redirected so gmsh messages stay out of the test log, and stderr can be
        // reported if the file is not written.
        var start = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("-c"); start.ArgumentList.Add(script); start.ArgumentList.Add(path);
        // Standard output is drained before waiting, so a full pipe cannot block the child
        // process.
        using var process = Process.Start(start)!; process.StandardOutput.ReadToEnd(); process.WaitForExit();
        Assert.True(File.Exists(path), process.StandardError.ReadToEnd());
        return path;
    }

    /// <summary>
    /// Every call makes a new temporary folder, so inputs from different tests never share a path.
    /// </summary>
    static string Temp() => Directory.CreateTempSubdirectory("valmelix-catalog").FullName;

    static JsonObject Info(string key) => JsonNode.Parse(File.ReadAllText(Path.Combine(Library, key, "info.json")))!.AsObject();

    /// <summary>The library key SALVA IN LIBRERIA gives a model file saved with a wiring view.</summary>
    static string Key(string prefix, string model, int view = 2)
        => prefix + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(model)))[..12] + "_" + view;

    static ComboBox[] ViewCombos(Window library)
        => library.GetVisualDescendants().OfType<ComboBox>().Where(c => c.ItemsSource is string[] { Length: 6 } a && a[0] == "+X").ToArray();

    [AvaloniaFact]
    public void CatalogueFiltersAndInsertsEachCategoryWhereItBelongs()
    {
        var window = OpenSample(); var project = TestApp.Field<HarnessProject>(window, "_project");
        var catalogue = Catalogue(window);
        var list = catalogue.GetVisualDescendants().OfType<ListBox>().First();
        var combos = catalogue.GetVisualDescendants().OfType<ComboBox>().ToArray();
        int Count() => list.ItemsSource!.Cast<object>().Count();
        // The search matches regardless of case and narrows the list to one connector.
        Box(catalogue, "Cerca codice, descrizione o produttore…").Text = "cn4"; TestApp.Pump();
        Assert.Equal("VLX-CN4-F", Assert.Single(list.ItemsSource!.Cast<ComponentCatalogItem>()).Part);
        // Clearing the search and choosing the sleeve category leaves two entries.
        Box(catalogue, "Cerca codice, descrizione o produttore…").Text = ""; combos[0].SelectedItem = "Guaine"; TestApp.Pump();
        Assert.Equal(2, Count());
        // Adding a manufacturer filter on top of the category narrows the list to a single sleeve.
        combos[1].SelectedItem = "HellermannTyton"; TestApp.Pump();
        Assert.Equal("HFT5000-12/4-0", Assert.Single(list.ItemsSource!.Cast<ComponentCatalogItem>()).Part);
        // Index 0 of each combo puts that filter back to its broadest choice.
        combos[1].SelectedIndex = 0; combos[0].SelectedIndex = 0;
        // With the first check box ticked, only personal library entries may remain in the list.
        catalogue.GetVisualDescendants().OfType<CheckBox>().First().IsChecked = true; TestApp.Pump();
        Assert.All(list.ItemsSource!.Cast<ComponentCatalogItem>(), i => Assert.True(i.IsPersonal));
        catalogue.GetVisualDescendants().OfType<CheckBox>().First().IsChecked = false; TestApp.Pump();

        // A connector with nothing selected is a new connector on the drawing.
        Pick(list, i => i.Part == "VLX-CN2-F"); TestApp.Click(catalogue, "INSERISCI NEL DISEGNO");
        // A single node is expected to carry this visual key, so the insert added exactly one
        // connector.
        var connector = project.Nodes.Single(n => n.ConnectorVisualKey == "IMG_WIRING_VLX_CN2");
        Assert.Equal((NodeKind.Connector, 2, "VLX-CN2-F"), (connector.Kind, connector.PinCount, connector.ConnectorPart));
        // The new connector stays selected: a boot goes onto it.
        catalogue = Catalogue(window); list = catalogue.GetVisualDescendants().OfType<ListBox>().First();
        Pick(list, i => i.Category == "Boot"); TestApp.Click(catalogue, "INSERISCI NEL DISEGNO");
        // The boot becomes an accessory node whose AttachedNodeId is the connector still selected
        // on the drawing.
        Assert.Equal(connector.Id, project.Nodes.Single(n => n.Kind == NodeKind.Accessory).AttachedNodeId);

        // Covering and heat-shrink go onto the selected segment JB.
        ClickWorld(window, 370, 200);
        var segment = project.Segments.Single(s => s.Id == "JB");
        Assert.Same(segment, TestApp.Field<HarnessCanvas>(window, "_canvas").Selected);
        catalogue = Catalogue(window); list = catalogue.GetVisualDescendants().OfType<ListBox>().First();
        Pick(list, i => i.Part == "DR-25-1/2-0"); TestApp.Click(catalogue, "APPLICA COPERTURA");
        // The covering is applied to the selected segment by storing its catalogue key on that
        // segment.
        Assert.Equal("WIRING_COV_DR25_1_2", segment.SleeveCatalogKey);
        catalogue = Catalogue(window); list = catalogue.GetVisualDescendants().OfType<ListBox>().First();
        Pick(list, i => i.Category == "Heat Shrink"); TestApp.Click(catalogue, "APPLICA SPEZZONE");
        // Applying a piece of sleeve opens a confirmation dialog. "Applica" adds the item to the
        // segment.
        TestApp.Click(Owned(window), "Applica");
        Assert.Equal("Heat Shrink", Assert.Single(segment.SurfaceItems).Kind);

        // A splice becomes an electrical point carrying the part as its hardware.
        catalogue = Catalogue(window); list = catalogue.GetVisualDescendants().OfType<ListBox>().First();
        Pick(list, i => i.Category == "Splice"); TestApp.Click(catalogue, "CREA GIUNZIONE");
        // Creating a splice also asks for confirmation in an owned dialog before the point is
        // added.
        TestApp.Click(Owned(window), "CREA PUNTO");
        var splice = project.Nodes.Single(n => n.Name == "SPL001");
        Assert.Equal(NodeKind.Splice, splice.Kind); Assert.False(string.IsNullOrEmpty(splice.HardwareSpec));
        window.Close();
    }

    [AvaloniaFact]
    public void StlFromZipIsRenderedTurnedAndSavedWithItsCode()
    {
        var temp = Temp(); var zip = Path.Combine(temp, "modello.zip"); var stl = MakeStl(temp);
        // The STL is placed inside a subfolder of the archive, so the import has to look inside
        // the ZIP's folders.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create)) archive.CreateEntryFromFile(stl, "cad/VLX-STL.stl");
        var window = OpenSample(); var library = LibraryWindow(window);
        // A connector chosen from the saved list beforehand must not come back in place of the new model.
        var saved = library.GetVisualDescendants().OfType<ComboBox>().First();
        // A saved connector is picked first. After the import, the fields must show the new model
        // and not this one.
        saved.SelectedItem = saved.ItemsSource!.Cast<object>().First(i => i.ToString()!.Contains("VLX-CN2-F")); TestApp.Pump();
        FakePicker.Queue(zip); TestApp.Click(library, "IMPORTA STEP / STL");
        Until(() => Shows(library, "STL elaborato."));
        // Before the user edits anything, the product code comes from the STL file name without
        // its extension.
        Assert.Equal("VLX-STL", Box(library, "Codice prodotto").Text);
        TestApp.Click(library, "↷ 90°");
        Assert.Contains("Orientamento CABLAGGIO", TestApp.Texts(library));
        // A code of only spaces is refused with a message, and nothing is saved until a real code
        // is given.
        Box(library, "Codice prodotto").Text = " "; TestApp.Click(library, "SALVA IN LIBRERIA");
        Assert.Contains("Inserisci il codice connettore.", TestApp.Texts(library));
        Box(library, "Codice prodotto").Text = "VLX-STL-4"; TestApp.Click(library, "SALVA IN LIBRERIA");

        // The key is computed from the STL bytes and not from the ZIP, because the library hashes
        // the model it extracted.
        var key = Key("STL_", stl); var folder = Path.Combine(Library, key);
        foreach (var file in new[] { "SIDE.png", "COLOR.png", "PINOUT.png", "original.stl" }.Concat(Enumerable.Range(0, 6).Select(i => $"VIEW_{i}.png")))
            Assert.True(File.Exists(Path.Combine(folder, file)), file);
        var info = Info(key);
        // Both the view and layoutTurns are checked: the default wiring view stays 2 and
        // layoutTurns records the single 90° turn. The spigot brings the width to 40 mm.
        Assert.Equal(("VLX-STL-4", 2, 1, 40.0), ((string)info["part"]!, (int)info["view"]!, (int)info["layoutTurns"]!, (double)info["modelWidthMm"]!));
        // The turned wiring view is stored: the +Y view of a long, flat part stands upright.
        using (var side = SKBitmap.Decode(Path.Combine(folder, "SIDE.png"))) Assert.True(side.Height > side.Width);

        TestApp.Click(library, "INSERISCI NEL DISEGNO");
        Assert.Contains(TestApp.Field<HarnessProject>(window, "_project").Nodes, n => n.ConnectorVisualKey == key && n.ConnectorPart == "VLX-STL-4");
        window.Close();
    }

    [AvaloniaFact]
    public void StepWithoutColoursIsConvertedWithTechnicalViewsAndDimensions()
    {
        var window = OpenSample(); var library = LibraryWindow(window);
        var step = MakeStep(Temp()); FakePicker.Queue(step); TestApp.Click(library, "IMPORTA STEP / STL");
        Until(() => Shows(library, "STEP elaborato automaticamente."));
        // The extent 40 × 12 × 8 comes from the box plus the cylinder reaching x = 40.
        Assert.Contains("STEP: 40 × 12 × 8 mm", TestApp.Texts(library));
        Assert.True(Shows(library, "STEP elaborato automaticamente. Il CAD non contiene colori."));
        // The pinout view combo sits beside the wiring view and switches the orientation buttons to the pinout.
        ViewCombos(library)[1].SelectedIndex = 5; TestApp.Pump();
        Assert.Contains("Orientamento PINOUT", TestApp.Texts(library));
        TestApp.Click(library, "SALVA IN LIBRERIA");

        var key = Key("STEP_", step); var folder = Path.Combine(Library, key);
        foreach (var file in new[] { "ColorMesh.fcm", "ColorMesh.stl", "model_info.json", "original.step", "FRONT_TECH_STEP.png", "COLOR.png" }.Concat(Enumerable.Range(0, 6).Select(i => $"TECH_VIEW_{i}.png")))
            Assert.True(File.Exists(Path.Combine(folder, file)), file);
        var info = Info(key);
        Assert.Equal((40.0, 12.0, 8.0, 5), ((double)info["modelWidthMm"]!, (double)info["modelHeightMm"]!, (double)info["modelDepthMm"]!, (int)info["pinoutView"]!));
        var materials = CadMaterials.Load(folder);
        // Parts without CAD colours all get the same default grey value, with HasCadColor false.
        Assert.All(materials.Parts, p => { Assert.Equal([40, 43, 47], p.Rgb); Assert.False(p.HasCadColor); });
        Assert.False(materials.HasCadColors);
        // Technical views outline the part on every side, the top and left edges included.
        using var tech = SKBitmap.Decode(Path.Combine(folder, "TECH_VIEW_2.png"));
        // A pixel counts as dark when it is mostly opaque and its red channel is below 64.
        bool Dark(int x, int y) { var c = tech.GetPixel(x, y); return c.Alpha > 127 && c.Red < 64; }
        // A dark pixel within the first 20 rows at three quarters of the width shows the outline
        // reaching the top edge. The next line checks the left edge the same way, within the first
        // 20 columns.
        Assert.Contains(Enumerable.Range(0, 20), y => Dark(tech.Width * 3 / 4, y));
        Assert.Contains(Enumerable.Range(0, 20), x => Dark(x, tech.Height * 3 / 4));
        window.Close();
    }

    [AvaloniaFact]
    public void CadColoursAreCheckedAndReRenderTheViews()
    {
        var window = OpenSample(); var library = LibraryWindow(window);
        var step = MakeStep(Temp()); FakePicker.Queue(step); TestApp.Click(library, "IMPORTA STEP / STL");
        Until(() => Shows(library, "STEP elaborato automaticamente."));
        TestApp.Click(library, "EditCadMaterials");
        var colours = (CadMaterialsWindow)Owned(library);
        // The preview started on opening must not overwrite the messages read below.
        Until(() => Shows(colours, "Anteprima dei colori scelti."));
        var hex = TestApp.Find<TextBox>(colours, "CadMaterialHex"); var apply = TestApp.Find<Button>(colours, "ApplyCadMaterials");
        // Palette entry 3 fills the hex box of the first selected part.
        TestApp.Find<ComboBox>(colours, "CadColorPalette").SelectedIndex = 3; TestApp.Pump();
        Assert.Equal("#C82D27", hex.Text);
        TestApp.Find<ListBox>(colours, "CadMaterialParts").SelectedIndex = 1; TestApp.Pump();
        // A five-digit hex value disables Apply and shows an error, so only complete #RRGGBB
        // values go through.
        hex.Text = "#12345"; TestApp.Pump();
        Assert.False(apply.IsEnabled); Assert.Contains("Inserisci un colore #RRGGBB valido.", TestApp.Texts(colours));
        // Marking the colours as verified without naming a source is refused when Apply is
        // clicked.
        hex.Text = "#326DAB"; TestApp.Pump(); TestApp.Find<CheckBox>(colours, "CadColorsVerified").IsChecked = true;
        TestApp.Click(colours, "ApplyCadMaterials");
        Assert.Contains("Indica la fonte prima di segnare i colori come verificati.", TestApp.Texts(colours));
        // Running the preview again resets the status, so the later message comes from this new
        // attempt.
        TestApp.Click(colours, "PreviewCadMaterials"); Until(() => Shows(colours, "Anteprima dei colori scelti."));
        TestApp.Find<TextBox>(colours, "CadColorReference").Text = "foto-prova.jpg";
        TestApp.Click(colours, "ApplyCadMaterials");
        Until(() => Shows(library, "Colori confermati dall'utente sulla fonte: foto-prova.jpg"));
        Box(library, "Codice prodotto").Text = "VLX-COL"; TestApp.Click(library, "SALVA IN LIBRERIA");

        var key = Key("STEP_", step); var folder = Path.Combine(Library, key);
        var saved = CadMaterials.Load(folder);
        // The two parts keep the palette colour #C82D27 (200, 45, 39) and the typed #326DAB (50,
        // 109, 171), in part order.
        Assert.Equal([[200, 45, 39], [50, 109, 171]], saved.Parts.Select(p => p.Rgb));
        Assert.True(saved.UserVerified);
        // The +Y wiring view now shows the body in red, and the blue +X cylinder on its left.
        using var color = SKBitmap.Decode(Path.Combine(folder, "COLOR.png"));
        // A pixel to the right of centre must be mostly red (the body). The pixel near the left
        // edge must be mostly blue (the cylinder).
        var middle = color.GetPixel(color.Width * 3 / 4, color.Height / 2);
        Assert.True(middle.Red > 2 * middle.Green && middle.Red > 2 * middle.Blue, middle.ToString());
        var left = color.GetPixel(color.Width / 16, color.Height / 2);
        Assert.True(left.Blue > 2 * left.Red, left.ToString());
        window.Close();
    }

    [Fact]
    public void CadMaterialsAndColourMeshRefuseBadData()
    {
        var folder = Temp();
        void Write(string parts) => File.WriteAllText(Path.Combine(folder, "cad_materials.json"), "{\"parts\":[" + parts + "]}");
        // Two parts sharing the same id are refused as invalid data.
        Write("{\"id\":0,\"rgb\":[1,2,3],\"originalRgb\":[1,2,3]},{\"id\":0,\"rgb\":[1,2,3],\"originalRgb\":[1,2,3]}");
        Assert.Throws<InvalidDataException>(() => CadMaterials.Load(folder));
        // A colour channel of 300 does not fit in 0–255 and is refused as well.
        Write("{\"id\":0,\"rgb\":[1,2,300],\"originalRgb\":[1,2,3]}");
        Assert.Throws<InvalidDataException>(() => CadMaterials.Load(folder));
        // A mesh triangle naming a part the materials lack is refused.
        Write("{\"id\":0,\"rgb\":[1,2,3],\"originalRgb\":[1,2,3]}");
        using (var writer = new BinaryWriter(File.Create(Path.Combine(folder, "ColorMesh.fcm"))))
        {
            // This writes a one-triangle mesh whose part id matches no material. The materials
            // file holds only part 0.
            writer.Write("FCMMESH1"u8.ToArray()); writer.Write(1u); writer.Write(7);
            foreach (var v in new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }) writer.Write(v);
        }
        Assert.Equal("Materiale mesh mancante.", Assert.Throws<InvalidDataException>(() =>
            CadColorRenderer.Render(Path.Combine(folder, "ColorMesh.fcm"), Path.Combine(folder, "out.png"), 4, SKColors.Black)).Message);
    }

    [AvaloniaFact]
    public void PictureConnectorLosesOuterWhiteTurnsAndIsUsedInTheDrawing()
    {
        var png = Path.Combine(Temp(), "foto.png");
        using (var bitmap = new SKBitmap(300, 200))
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            // DrawRect takes a position plus a size, so the body covers x 60–240 and y 50–150,
            // that is 180 × 100. The white hole at (150, 100) lies inside it.
            using var blue = new SKPaint { Color = new SKColor(32, 96, 192) }; canvas.DrawRect(60, 50, 180, 100, blue);
            using var white = new SKPaint { Color = SKColors.White }; canvas.DrawCircle(150, 100, 20, white);
            using var file = File.Create(png); bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
        }
        // The existing picture folders are recorded first, so the one this test creates can be
        // found afterwards.
        var window = OpenSample(); var library = LibraryWindow(window); var known = Directory.GetDirectories(Library, "IMG_*");
        TestApp.Click(library, "+ SPINA A COLORI");
        var image = (ConnectorImageWindow)Owned(library);
        FakePicker.Queue(png); TestApp.Click(image, "SCEGLI IMMAGINE PNG / JPG / WEBP");
        Until(() => Shows(image, "Colori originali mantenuti."));
        Assert.Equal("foto", Box(image, "Codice articolo").Text);
        image.GetVisualDescendants().OfType<CheckBox>().First().IsChecked = true;
        TestApp.Click(image, "↷ 90°");
        // The numeric box whose maximum is 300 sets the image width, stored below as imageWidthMm
        // 25.
        image.GetVisualDescendants().OfType<NumericUpDown>().Single(n => n.Maximum == 300).Value = 25;
        Box(image, "Codice articolo").Text = "VLX-FOTO"; TestApp.Click(image, "SALVA E USA NEL DISEGNO");

        // The library folder added by this test is the only one missing from the earlier snapshot.
        var key = Path.GetFileName(Directory.GetDirectories(Library, "IMG_*").Except(known).Single());
        var info = Info(key);
        Assert.Equal(("VLX-FOTO", 25.0, "image"), ((string)info["part"]!, (double)info["imageWidthMm"]!, (string)info["sourceType"]!));
        using (var side = SKBitmap.Decode(Path.Combine(Library, key, "SIDE.png")))
        {
            // Cropped to the blue body, turned upright; the white hole inside it stays.
            Assert.Equal((100, 180), (side.Width, side.Height));
            Assert.Equal(SKColors.White, side.GetPixel(50, 90));
        }
        Assert.Contains(TestApp.Field<HarnessProject>(window, "_project").Nodes, n => n.ConnectorVisualKey == key);
        window.Close();
    }

    [Fact]
    public void PictureWithoutVisibleComponentOrTooLargeIsRefused()
    {
        var folder = Temp();
        string Png(int w, int h)
        {
            var path = Path.Combine(folder, $"{w}x{h}.png");
            using var bitmap = new SKBitmap(w, h); bitmap.Erase(SKColors.White);
            using var file = File.Create(path); bitmap.Encode(file, SKEncodedImageFormat.Png, 100); return path;
        }
        // A plain white picture leaves nothing to crop, so preparing it throws.
        Assert.Equal("L'immagine non contiene un componente visibile.",
            Assert.Throws<InvalidDataException>(() => ConnectorImageAsset.Prepare(Png(40, 30), true, 0, false, false)).Message);
        // A picture 6001 pixels wide is refused with a message that starts with the fixed prefix
        // checked here.
        Assert.StartsWith("Immagine troppo grande",
            Assert.Throws<InvalidDataException>(() => ConnectorImageAsset.Prepare(Png(6001, 2), false, 0, false, false)).Message);
    }

    [AvaloniaFact]
    public void SavedConnectorViewsAreAppliedRegeneratedAndDeleted()
    {
        var window = OpenSample(); var library = LibraryWindow(window);
        // A spigot length of 45 gives different STL bytes, and so a different library key from the
        // STL test's 40.
        var stl = MakeStl(Temp(), 45); FakePicker.Queue(stl); TestApp.Click(library, "IMPORTA STEP / STL");
        Until(() => Shows(library, "STL elaborato."));
        Box(library, "Codice prodotto").Text = "VLX-SAVED"; TestApp.Click(library, "SALVA IN LIBRERIA");
        var key = Key("STL_", stl); var side = Path.Combine(Library, key, "SIDE.png");
        var saved = library.GetVisualDescendants().OfType<ComboBox>().First();
        saved.SelectedItem = saved.ItemsSource!.Cast<object>().Single(i => i.ToString()!.Contains("VLX-SAVED")); TestApp.Pump();
        // Choosing the saved entry loads it, and the status names its library key.
        Assert.True(Shows(library, "Modello: " + key));

        var before = File.ReadAllBytes(side);
        // The wiring view is changed to index 4, so applying it must store view 4 and rewrite
        // SIDE.png.
        ViewCombos(library)[0].SelectedIndex = 4; TestApp.Pump();
        TestApp.Click(library, "APPLICA VISTE ALLA SPINA");
        Assert.Equal(4, (int)Info(key)["view"]!);
        Assert.NotEqual(before, File.ReadAllBytes(side));

        // A view image is deleted so the regeneration can be seen recreating it.
        File.Delete(Path.Combine(Library, key, "VIEW_0.png"));
        TestApp.Click(library, "RIGENERA IN NERO");
        Until(() => Shows(library, "Viste nere rigenerate."));
        Assert.True(File.Exists(Path.Combine(Library, key, "VIEW_0.png")));

        TestApp.Click(library, "ELIMINA SPINA");
        TestApp.Click(Owned(library), "ELIMINA DALLA LIBRERIA");
        Assert.False(Directory.Exists(Path.Combine(Library, key)));
        // Deleting a connector moves it into a separate deleted folder, under a name ending in "_"
        // plus the key.
        Assert.Single(Directory.GetDirectories(Path.Combine(TestApp.DataHome, "ValmeLix", "ConnectorLibrary_Deleted"), "*_" + key));
        window.Close();
    }

    [AvaloniaFact]
    public void CataloguePicturesAreInstalledAtStartAndRestored()
    {
        // App start (TestApp) has run BundledLibrary.EnsureInstalled.
        var folder = Path.Combine(Library, "IMG_WIRING_VLX_CN4");
        Assert.Equal((4, "VLX-CN4-F", "Connector"), ((int)Info("IMG_WIRING_VLX_CN4")["pins"]!, (string)Info("IMG_WIRING_VLX_CN4")["part"]!, (string)Info("IMG_WIRING_VLX_CN4")["category"]!));
        // Both images are deleted so that the next install from the bundle is seen bringing them
        // back.
        File.Delete(Path.Combine(folder, "COLOR.png")); File.Delete(Path.Combine(folder, "SIDE.png"));
        Assert.Equal(0, ComponentCatalog.InstallAssets(ComponentCatalog.BundleRoot, Library));
        Assert.True(File.Exists(Path.Combine(folder, "COLOR.png")) && File.Exists(Path.Combine(folder, "SIDE.png")));
        // A catalogue entry whose key could leave the library folder stops the install.
        var bundle = Temp();
        // A key containing "../" could escape the target folder, so the install throws instead of
        // writing it.
        File.WriteAllText(Path.Combine(bundle, "catalog.json"), "[{\"key\":\"IMG_WIRING_../x\",\"imageFile\":\"a.png\"}]");
        Assert.Throws<InvalidDataException>(() => ComponentCatalog.InstallAssets(bundle, Temp()));
    }
}

/// <summary>
/// Hands the next file picker a chosen file instead of a system picker, through Avalonia's
/// IStorageProviderFactory; once used it is removed, so other windows get the usual provider.
/// Avalonia's storage interfaces are not implementable in user code, so DispatchProxy answers
/// the few members the picker code reads.
/// </summary>
public class FakePicker : System.Reflection.DispatchProxy, IStorageProviderFactory
{
    /// <summary>
    /// Next is static because Queue stores the path and the proxy built for the file picker reads
    /// it later. _path belongs to each file proxy.
    /// </summary>
    static string? Next;
    string? _path;

    // Avalonia keeps its service registry private: the factory is added to it by reflection.
    static Dictionary<Type, Func<object>> Registry()
    {
        var flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance;
        // The locator is read through its CurrentMutable property and its private _registry field,
        // both looked up by name.
        var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable", flags)!.GetValue(null);
        return (Dictionary<Type, Func<object>>)typeof(AvaloniaLocator).GetField("_registry", flags)!.GetValue(locator)!;
    }

    public static void Queue(string path)
    {
        // Each Queue overwrites the registration with a new factory, so only one path is waiting
        // at any time.
        Next = path; var factory = new FakePicker(); Registry()[typeof(IStorageProviderFactory)] = () => factory;
    }

    /// <summary>
    /// DispatchProxy generates an IStorageProvider whose calls all arrive in Invoke below.
    /// </summary>
    public IStorageProvider CreateProvider(TopLevel topLevel) => Create<IStorageProvider, FakePicker>();

    /// <summary>
    /// Property reads arrive as get_ methods. Any member not listed here throws
    /// NotSupportedException, which shows which member the picker code used.
    /// </summary>
    protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args) => method!.Name switch
    {
        "get_CanOpen" => true,
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>([File(Take())]),
        "get_Name" => Path.GetFileName(_path),
        "get_Path" => new Uri(_path!),
        "OpenReadAsync" => Task.FromResult<Stream>(System.IO.File.OpenRead(_path!)),
        "Dispose" => null,
        _ => throw new NotSupportedException(method.Name)
    };

    static string Take()
    {
        // The factory is unregistered as soon as it is used, so later pickers get Avalonia's usual
        // provider.
        Registry().Remove(typeof(IStorageProviderFactory));
        var path = Next!; Next = null; return path;
    }

    static IStorageFile File(string path)
    {
        // Create returns the interface type, so the cast goes through object to reach the proxy's
        // _path field.
        var file = Create<IStorageFile, FakePicker>(); ((FakePicker)(object)file)._path = path; return file;
    }
}
