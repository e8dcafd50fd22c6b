/*
 * Starts the desktop application or, when launched with the update switch and one path, only runs
 * the update worker and exits with its code. Besides the entry point it holds the crash logger
 * used by other classes, a project-settings dialog that writes validated values back into a draft,
 * and helpers for the project file name and the startup argument. It also holds the STEP
 * conversion path. That path writes a job file, runs a local Python reader under a three-minute
 * limit and checks its output marker, then renders six views, one for each entry of
 * StepEngineBridge.Axes in that order.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using InvalidDataException = System.IO.InvalidDataException;
namespace ValmeLix;
internal static class Program
{
    /// <summary>
    /// Appends a timestamped entry with the origin and the full exception text to crash.log under
    /// the data folder. Any failure while logging is swallowed, so logging never throws into the
    /// caller.
    /// </summary>
    internal static void LogCrash(string origin, Exception ex)
    {
        try
        {
            string dir = AppPaths.DataRoot;
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "crash.log"),
                $"\n[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {origin}\n{ex}\n");
        }
        catch { }
    }

    [STAThread]
    public static void Main(string[] args)
    {
        // Secondo processo dell'auto-aggiornamento: applica l'update
        // SENZA mostrare nessuna finestra.
        if (args.Length == 2 && args[0] == "--apply-update")
        {
            // Blocks synchronously on the update task, since no UI loop runs in this mode, and
            // uses its result as the process exit code.
            Environment.ExitCode = UpdateWorker.Run(args[1]).GetAwaiter().GetResult();
            return;
        }

        // Copertura crash totale: ogni eccezione non gestita del processo e ogni
        // task osservato-troppo-tardi finisce in crash.log (nessun crash invisibile).
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) LogCrash("UnhandledException", ex);
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            LogCrash("UnobservedTaskException", e.Exception);
            // Marking the exception observed keeps it from escalating after it has been logged.
            e.SetObserved();
        };
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}

public sealed class ProjectDetailsWindow : Window
{
    /// <summary>
    /// Writes into the draft only on a successful save, which closes with true. Cancel closes with
    /// false, and a validation error keeps the dialog open with the draft untouched.
    /// </summary>
    public ProjectDetailsWindow(Models.HarnessProject draft)
    {
        Title = "FC QUAMERIA | Dati progetto"; Width = 650; Height = 790; MinWidth = 540; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#F4F6F9"));
        var body = new StackPanel { Margin = new Avalonia.Thickness(26), Spacing = 10 };
        // Adds a label and a text box to the body in call order, so the order of the calls below
        // is the order of the fields on screen.
        TextBox TB(string label, string initial)
        {
            body.Children.Add(new TextBlock { Text = label, FontWeight = Avalonia.Media.FontWeight.SemiBold });
            var box = new TextBox { Text = initial };
            body.Children.Add(box);
            return box;
        }
        body.Children.Add(new TextBlock { Text = "CONFIGURAZIONE PROGETTO", FontSize = 24, FontWeight = Avalonia.Media.FontWeight.Bold });
        body.Children.Add(new TextBlock { Text = draft.BuildMode == Models.HarnessBuildMode.Motorsport ? "MOTORSPORT / MIL-SPEC STYLE" : "CLASSIC HARNESS", Foreground=new SolidColorBrush(Color.Parse("#DB6900")), FontWeight=Avalonia.Media.FontWeight.Bold });
        // A default name beginning with "Nuovo cablaggio" is shown empty, which forces the user to
        // type a real name before the required-field check passes.
        var name = TB("Nome progetto *", draft.Name.StartsWith("Nuovo cablaggio") ? "" : draft.Name);
        var code = TB("Codice progetto", draft.ProjectCode); var rev = TB("Revisione", draft.Revision);
        var author = TB("Autore / disegnatore (cartiglio PDF)", draft.DrawingAuthor);
        // Shown read-only; saving always stores "mm".
        var units = TB("Unità di misura (mm)", "mm"); units.IsReadOnly = true;
        body.Children.Add(new TextBlock { Text = "Colore delle lunghezze nel layout", FontWeight=Avalonia.Media.FontWeight.SemiBold });
        // Any stored colour other than "Rosso" is shown as "Nero", and saving uses the same
        // two-way mapping.
        var lengthColor = new ComboBox { Name = "LayoutLengthColor", ItemsSource = new[] { "Nero", "Rosso" }, SelectedItem = draft.LayoutLengthColor == "Rosso" ? "Rosso" : "Nero", MinWidth = 130 };
        var lengthPreview = new TextBlock { Name = "LayoutLengthPreview", Text = "500 mm", FontFamily = new FontFamily("Bahnschrift"), FontWeight = Avalonia.Media.FontWeight.SemiBold, FontSize = 14, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        void ApplyPreview() => lengthPreview.Foreground = new SolidColorBrush(Color.Parse(lengthColor.SelectedItem?.ToString() == "Rosso" ? "#BF3030" : "#1B222C"));
        // Called once straight away so the sample length has the right colour before any selection
        // change.
        lengthColor.SelectionChanged += (_, _) => ApplyPreview(); ApplyPreview();
        var lengthRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 18 };
        lengthRow.Children.Add(lengthColor); lengthRow.Children.Add(lengthPreview);
        body.Children.Add(lengthRow);
        // Formatted with the current culture, which matches the culture used to parse the value on
        // save.
        var allowance = TB("Riserva lavorazione iniziale [mm]", draft.WorkingAllowanceMm.ToString(CultureInfo.CurrentCulture));
        var notes = TB("Note", draft.ProjectNotes); notes.AcceptsReturn = true; notes.Height = 76;
        var error = new TextBlock { Foreground = Avalonia.Media.Brushes.DarkRed, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        body.Children.Add(error);
        var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12 };
        var save = new Button { Content = "CREA / SALVA PROGETTO", Background = new SolidColorBrush(Color.Parse("#FF7900")), Padding = new Avalonia.Thickness(20, 11) };
        var cancel = new Button { Content = "Annulla", Padding = new Avalonia.Thickness(20, 11) };
        save.Click += (_, _) => {
            if (string.IsNullOrWhiteSpace(name.Text)) { error.Text = "Inserisci il nome del progetto."; return; }
            // Accepts values from 0 to 100000 inclusive in the current culture's number format;
            // for example "12,5" parses as 12.5 where the comma is the decimal separator.
            if (!double.TryParse(allowance.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) || value < 0 || value > 100000) { error.Text = "Riserva non valida: inserisci un valore da 0 a 100000 mm."; return; }
            // A null revision text falls back to "REV.00"; code and author fall back to empty
            // strings.
            draft.Name = name.Text.Trim(); draft.ProjectCode = (code.Text ?? "").Trim(); draft.Revision = (rev.Text ?? "REV.00").Trim();
            draft.Units = "mm"; draft.DrawingAuthor = (author.Text ?? "").Trim();
            draft.WorkingAllowanceMm = value; draft.ProjectNotes = notes.Text ?? ""; draft.LayoutLengthColor = lengthColor.SelectedItem?.ToString() == "Rosso" ? "Rosso" : "Nero"; Close(true);
        };
        cancel.Click += (_, _) => Close(false);
        actions.Children.Add(save); actions.Children.Add(cancel); body.Children.Add(actions);
        Content = new ScrollViewer { Content = body };
    }
}
public static class ProjectFiles
{
    public const string Extension = ".fcmh";
    public const string Description = "Progetto FCM Harness";

    /// <summary>
    /// Keeps the current file name but forces the project extension, so "loom.json" suggests
    /// "loom.fcmh"; with no path it suggests "cablaggio.fcmh".
    /// </summary>
    public static string SuggestedName(string? currentPath)
        => string.IsNullOrEmpty(currentPath)
            ? "cablaggio" + Extension
            : Path.ChangeExtension(Path.GetFileName(currentPath), Extension);

    /// <summary>Percorso di progetto passato in avvio, altrimenti null.</summary>
    public static string? FromArguments(string[] args)
    {
        // Only a single argument is taken as a file to open. Any other count, or an extension
        // other than the project one or ".json" (compared without regard to case), yields null.
        if (args == null || args.Length != 1) return null;
        var extension = Path.GetExtension(args[0]);
        if (!extension.Equals(Extension, StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".json", StringComparison.OrdinalIgnoreCase)) return null;
        // Malformed paths make GetFullPath throw; those errors become null instead of failing
        // startup.
        try { return Path.GetFullPath(args[0]); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }
}
internal static class StepCadService
{
    internal static string Runtime => Path.Combine(AppContext.BaseDirectory, "CadRuntime", "Python", "python.exe");
    /// <summary>
    /// Converts a STEP file into mesh and view images in the given folder. It throws a descriptive
    /// exception if the runtime or the script is missing, if the reader fails, or if it runs too
    /// long.
    /// </summary>
    internal static async Task Generate(string source, string folder, CancellationToken cancellation = default)
    {
        if (!File.Exists(Runtime)) throw new FileNotFoundException("Motore CAD locale non installato: reinstalla il pacchetto STEP a colori.");
        var script = Path.Combine(AppContext.BaseDirectory, "CadEngine", "ReadStepColors.py");
        if (!File.Exists(script)) throw new FileNotFoundException("Lettore STEP locale mancante.");
        Directory.CreateDirectory(folder);
        var job = Path.Combine(folder, "step-job.json");
        // The job file passes absolute input and output paths, so the reader does not depend on
        // its working directory to find them.
        await File.WriteAllTextAsync(job, JsonSerializer.Serialize(new { input = Path.GetFullPath(source), output = Path.GetFullPath(folder) }), cancellation);
        // Linked to the caller's token, so either a caller cancellation or the three-minute limit
        // ends the wait.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(3));
        var startInfo = new ProcessStartInfo(Runtime) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder };
        // The interpreter's -I switch runs it in isolated mode, ignoring user site packages and
        // Python environment variables.
        startInfo.ArgumentList.Add("-I");
        startInfo.ArgumentList.Add(script);
        startInfo.ArgumentList.Add(job);
        using var process = Process.Start(startInfo) ?? throw new IOException("Impossibile avviare il lettore CAD locale.");
        // Both redirected streams start being read before the wait, so the child cannot stall on a
        // full output pipe while this method waits for it to exit.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        try { await process.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException)
        {
            // The reader's whole process tree is killed and awaited before the exception
            // propagates, so no conversion keeps running in the background.
            if (!process.HasExited) { try { process.Kill(entireProcessTree: true); await process.WaitForExitAsync(); } catch { } }
            // A caller cancellation is rethrown as cancellation; only the internal limit becomes a
            // TimeoutException.
            if (cancellation.IsCancellationRequested) throw;
            throw new TimeoutException("Conversione STEP oltre 3 minuti: usa un modello semplificato.");
        }
        var output = await stdout; var error = await stderr;
        // Success needs both a zero exit code and the FCM_STEP_OK marker on standard output. The
        // error message uses standard error and falls back to standard output when it is empty.
        if (process.ExitCode != 0 || !output.Contains("FCM_STEP_OK")) throw new InvalidDataException("Conversione STEP non riuscita: " + (error.Length > 0 ? error : output).Trim());
        await RenderViews(folder, cancellation);
    }
    /// <summary>
    /// Renders six coloured views and six technical views from the generated mesh files; both files
    /// must exist before anything is drawn.
    /// </summary>
    internal static async Task RenderViews(string folder, CancellationToken cancellation = default)
    {
        var mesh = Path.Combine(folder, "ColorMesh.fcm");
        var stl = Path.Combine(folder, "ColorMesh.stl");
        if (!File.Exists(mesh) || !File.Exists(stl)) throw new FileNotFoundException("Mesh STEP non generata.");
        CadMaterials.Load(folder);
        // Runs off the calling thread. Index i selects the same axis in both the colour and the
        // technical output lists, and cancellation is checked before each view.
        await Task.Run(() => { for (int i = 0; i < 6; i++) { cancellation.ThrowIfCancellationRequested(); CadColorRenderer.Render(mesh, StepEngineBridge.Sides(folder)[i], i, new SkiaSharp.SKColor(40, 43, 47), 0, false, false); Stl2DRenderer.RenderTechnical(stl, i, StepEngineBridge.Technical(folder)[i]); } }, cancellation);
    }
}
internal static class StepEngineBridge
{
    /// <summary>
    /// The order of these axes fixes the view index passed to the renderers and the index of each
    /// generated file name.
    /// </summary>
    internal static readonly string[] Axes = ["XP", "XM", "YP", "YM", "ZP", "ZM"];
    internal static string[] Sides(string folder) => Axes.Select(a => Path.Combine(folder, "SIDE_" + a + ".png")).ToArray();
    internal static string[] Technical(string folder) => Axes.Select(a => Path.Combine(folder, "TECH_" + a + ".png")).ToArray();
    internal static string[] Vectors(string folder) => Axes.Select(a => Path.Combine(folder, "FRONT_" + a + ".svg")).ToArray();
    /// <summary>
    /// Reads the first three entries of "bounds_mm" as X, Y and Z.
    /// </summary>
    internal static (double X, double Y, double Z) Dimensions(string file)
    {
        using var json = JsonDocument.Parse(File.ReadAllText(file));
        var bounds = json.RootElement.GetProperty("bounds_mm");
        return (bounds[0].GetDouble(), bounds[1].GetDouble(), bounds[2].GetDouble());
    }
    internal static async Task Generate(string source, string folder)
    {
        await StepCadService.Generate(source, folder);
    }

    /// <summary>
    /// Draws every SVG path as a black stroke onto a transparent bitmap and saves it as a PNG,
    /// scaled so that the longer side of the viewBox becomes 1400 pixels.
    /// </summary>
    private static void Rasterize(string svgFile, string pngFile)
    {
        double Num(string value) => double.Parse(value, CultureInfo.InvariantCulture);
        var root = XDocument.Load(svgFile).Root ?? throw new InvalidDataException("SVG senza elemento root");
        var box = (root.Attribute("viewBox")?.Value ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (box.Length != 4) throw new InvalidDataException("SVG senza viewBox");
        const double target = 1400;
        var minX = Num(box[0]);
        var minY = Num(box[1]);
        var width = Num(box[2]);
        var height = Num(box[3]);
        if (width <= 0 || height <= 0) throw new InvalidDataException("Dimensioni SVG non valide");
        // For example, a 200 by 100 viewBox gives a scale of 7 and a 1400 by 700 bitmap; rounding
        // up and the minimum of 1 keep each side at least one pixel.
        var scale = target / Math.Max(width, height);
        var pixelWidth = Math.Max(1, (int)Math.Ceiling(width * scale));
        var pixelHeight = Math.Max(1, (int)Math.Ceiling(height * scale));
        using var bitmap = new SkiaSharp.SKBitmap(pixelWidth, pixelHeight, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul);
        using var canvas = new SkiaSharp.SKCanvas(bitmap);
        canvas.Clear(SkiaSharp.SKColors.Transparent);
        canvas.Scale((float)scale);
        // Applied after the scale, so the shift is in viewBox units and moves the viewBox origin
        // to the bitmap's top-left corner.
        canvas.Translate((float)-minX, (float)-minY);
        var source = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "g");
        // The stroke width comes from the first g element's attribute when it parses; otherwise it
        // is 0.25 viewBox units.
        float strokeWidth = 0.25f; if (float.TryParse(source?.Attribute("stroke-width")?.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)) strokeWidth = value;
        using var paint = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Black, Style = SkiaSharp.SKPaintStyle.Stroke, StrokeWidth = strokeWidth, IsAntialias = true, StrokeCap = SkiaSharp.SKStrokeCap.Round, StrokeJoin = SkiaSharp.SKStrokeJoin.Round };
        foreach (var item in root.Descendants().Where(item => item.Name.LocalName == "path"))
        {
            // Paths with no data are skipped, and data that SkiaSharp cannot parse is not drawn.
            var data = item.Attribute("d")?.Value; if (string.IsNullOrWhiteSpace(data)) continue;
            using var path = SkiaSharp.SKPath.ParseSvgPathData(data); if (path != null) canvas.DrawPath(path, paint);
        }
        canvas.Flush(); using var image = SkiaSharp.SKImage.FromBitmap(bitmap); using var encoded = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100); using var stream = File.Create(pngFile); encoded.SaveTo(stream);
    }
}
