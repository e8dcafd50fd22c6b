/*
 * Holds the studio's appearance settings, a finish name and a grid size, together with the shared
 * brushes for windows. The static constructor loads saved values from a JSON file once. Palette
 * then recolors the existing brush objects in place, so anything holding a reference sees the new
 * colors without reassigning. Set changes the values, recolors and raises Changed, and Save writes
 * them back. The remaining methods restyle windows or regroup toolbar children, moving rarely kept
 * ones into an Expander.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;

namespace ValmeLix;

internal static class StudioTheme
{
    public static event Action? Changed;
    private static string SettingsPath => Path.Combine(AppPaths.DataRoot, "studio-appearance.json");
    public static string Finish { get; private set; } = "Antracite FCM";
    public static int GridSize { get; private set; } = 14;
    /// <summary>
    /// These brushes are readonly references, but Palette reassigns their Color; the initial values
    /// equal the Antracite defaults.
    /// </summary>
    public static readonly SolidColorBrush Chrome = new(Color.Parse("#1C222A")), Panel = new(Color.Parse("#242B34")), Raised = new(Color.Parse("#343E4B"));
    public static readonly SolidColorBrush Ink = new(Color.Parse("#EDF1F5")), Muted = new(Color.Parse("#AEB9C7")), Line = new(Color.Parse("#38414D"));
    public static readonly SolidColorBrush Accent = new(Color.Parse("#FF7011"));
    public static readonly SolidColorBrush Paper = new(Color.Parse("#E1E5E9")), PaperInk = new(Color.Parse("#172630"));

    /// <summary>
    /// A missing file, a read or parse error, an unknown finish or a non-integer grid size leaves
    /// that default in place. A saved grid of 40 becomes 28, and one of 3 becomes 8. Palette runs
    /// even after a caught failure, so the brushes always match Finish.
    /// </summary>
    static StudioTheme()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(SettingsPath));
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    if (document.RootElement.TryGetProperty("finish", out var finish) && finish.ValueKind == JsonValueKind.String && finish.GetString() == "Grigio titanio") Finish = "Grigio titanio";
                    if (document.RootElement.TryGetProperty("gridSize", out var grid) && grid.ValueKind == JsonValueKind.Number && grid.TryGetInt32(out var savedGridSize)) GridSize = Math.Clamp(savedGridSize, 8, 28);
                }
            }
        }
        catch (IOException) { }
        catch (JsonException) { }
        catch (UnauthorizedAccessException) { }
        Palette();
    }

    /// <summary>
    /// Only Chrome, Panel, Raised, Line and Muted differ between finishes; Ink, Accent, Paper and
    /// PaperInk stay the same.
    /// </summary>
    private static void Palette()
    {
        var titanium = Finish == "Grigio titanio";
        Chrome.Color = Color.Parse(titanium ? "#35404B" : "#1C222A"); Panel.Color = Color.Parse(titanium ? "#424D59" : "#242B34"); Raised.Color = Color.Parse(titanium ? "#536171" : "#343E4B"); Line.Color = Color.Parse(titanium ? "#5C6978" : "#38414D"); Muted.Color = Color.Parse(titanium ? "#D2D9E1" : "#AEB9C7");
    }

    public static void Set(string finish, int gridSize)
    {
        // Any finish other than "Grigio titanio" is normalized to "Antracite FCM". Changed fires
        // after recoloring, so handlers already see the new colors.
        Finish = finish == "Grigio titanio" ? finish : "Antracite FCM"; GridSize = Math.Clamp(gridSize, 8, 28); Palette(); Changed?.Invoke();
    }

    /// <summary>
    /// The settings go to a uniquely named temporary file first, which is then moved over the real
    /// file with overwrite, so a failed write leaves the old file intact. The finally block removes
    /// the temporary file only if the move did not happen, and exceptions still reach the caller.
    /// </summary>
    public static void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        var temp = SettingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(new { finish = Finish, gridSize = GridSize }));
            File.Move(temp, SettingsPath, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Each call appends three more styles to window.Styles. The studio-tool plus active selector
    /// is more specific and overrides the plain tool look with a raised background and a 2-pixel
    /// left accent border.
    /// </summary>
    public static void Apply(Window window)
    {
        window.RequestedThemeVariant = ThemeVariant.Dark; window.Background = Chrome; window.Foreground = Ink; window.FontFamily = new FontFamily("Segoe UI"); window.FontSize = 13;
        window.Styles.Add(new Style(s => s.OfType<Button>()) { Setters = { new Setter(Button.CornerRadiusProperty, new CornerRadius(5)) } });
        window.Styles.Add(new Style(s => s.OfType<Button>().Class("studio-tool")) { Setters = { new Setter(Button.BackgroundProperty, Brushes.Transparent), new Setter(Button.ForegroundProperty, Muted), new Setter(Button.BorderThicknessProperty, new Thickness(0)), new Setter(Button.PaddingProperty, new Thickness(4,10)) } });
        window.Styles.Add(new Style(s => s.OfType<Button>().Class("studio-tool").Class("active")) { Setters = { new Setter(Button.BackgroundProperty, Raised), new Setter(Button.ForegroundProperty, Ink), new Setter(Button.BorderBrushProperty, Accent), new Setter(Button.BorderThicknessProperty, new Thickness(2,0,0,0)) } });
    }

    public static Control LightSurface(Control control) => new ThemeVariantScope
    {
        RequestedThemeVariant = ThemeVariant.Light,
        Child = new ContentControl { Content = control, Foreground = PaperInk, Background = Paper, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch }
    };

    /// <summary>
    /// A top-level child stays if it or any logical descendant has a Name listed in keepNames; the
    /// others move, in order, into an Expander. ToArray is needed because Children changes inside
    /// the loop. When nothing moves, the toolbar is returned unwrapped. The Expander is named
    /// "SheetOptions" only for the title "Opzioni scheda".
    /// </summary>
    public static Control FoldToolbar(WrapPanel toolbar,string title, params string[] keepNames)
    {
        var hidden=new WrapPanel();
        foreach(var child in toolbar.Children.ToArray())
        {
            var controls=new[]{child}.Concat(child.GetLogicalDescendants().OfType<Control>());
            if(controls.Any(c=>c.Name is not null && keepNames.Contains(c.Name))) continue;
            toolbar.Children.Remove(child); hidden.Children.Add(child);
        }
        if(hidden.Children.Count==0) return toolbar;
        var box=new StackPanel{Spacing=4};box.Children.Add(toolbar);
        box.Children.Add(new Expander{Name=title=="Opzioni scheda"?"SheetOptions":"MaterialOptions",Header=title,Content=hidden,HorizontalAlignment=HorizontalAlignment.Stretch});
        return box;
    }
    /// <summary>
    /// Only the three listed buttons stay in tools. From zoomTools, the listed buttons and every
    /// CheckBox move with a new margin. Each TextBlock whose MinWidth is not 55 is removed and its
    /// text becomes the zoomTools tooltip, so the last one wins. The Expander is added even when it
    /// is empty.
    /// </summary>
    public static void ArrangeDiagramTools(WrapPanel tools, StackPanel zoomTools)
    {
        var hidden=new WrapPanel();
        foreach(var child in tools.Children.ToArray()){if(child is not Button{Content: "+ SPINA" or "COLLEGA PIN" or "PDF SCHEMA"}){tools.Children.Remove(child);hidden.Children.Add(child);}}
        foreach(var child in zoomTools.Children.ToArray())
        {if(child is Button{Content:"100%" or "LARGHEZZA" or "CENTRA FILO"}||child is CheckBox){zoomTools.Children.Remove(child);child.Margin=new Thickness(0,0,7,6);hidden.Children.Add(child);}}
        foreach(var child in zoomTools.Children.ToArray())
            if(child is TextBlock{MinWidth: not 55} label){zoomTools.Children.Remove(child);ToolTip.SetTip(zoomTools,label.Text);}
        tools.Children.Add(new Expander{Name="DiagramOptions",Header="Comandi e vista",Content=hidden,HorizontalAlignment=HorizontalAlignment.Stretch});
    }
}
