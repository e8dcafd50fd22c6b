/*
 * A window that edits the project's layup settings and previews a harness build calculation. The
 * constructor fills one text box per setting from project.Layup, keyed by short ids, and runs an
 * initial preview. Both buttons call Compute, which parses every field, computes a result
 * according to the project's build mode and, when saving, calls the beforeSave callback before
 * replacing project.Layup. Input errors raised as ArgumentException are shown in the result text
 * instead of propagating.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ValmeLix.Models;
using System.Globalization;

namespace ValmeLix;

public sealed class LayupWindow : Window
{
    private readonly HarnessProject _project;
    /// <summary>
    /// Called just before the project is changed on save.
    /// </summary>
    private readonly Action _beforeSave;
    private readonly TextBlock _result = new() { TextWrapping = TextWrapping.Wrap, FontSize = 14 };
    /// <summary>
    /// Keys come from the items table in the constructor; Compute reads by the same keys, so both
    /// must match.
    /// </summary>
    private readonly Dictionary<string, TextBox> _inputs = new();
    private readonly ComboBox _mode = new();
    private readonly ComboBox _direction = new();

    public LayupWindow(HarnessProject project, Action beforeSave)
    {
        _project = project; _beforeSave = beforeSave;
        Title = "FC QUAMERIA | Calcolatore costruzione concentrica V0.8"; Width = 780; Height = 790; MinWidth = 620; MinHeight = 570;
        Background = new SolidColorBrush(Color.Parse("#F4F6F9"));
        var root = new StackPanel { Margin = new Thickness(22), Spacing = 10 };
        root.Children.Add(new TextBlock { Text = "COSTRUZIONE CABLAGGIO", FontSize = 23, FontWeight = FontWeight.Bold });
        root.Children.Add(new TextBlock { Text = "Calcolo preliminare per tratto uniforme • diametri ESTERNI, isolamento incluso", TextWrapping = TextWrapping.Wrap });
        _mode.Items.Add("CLASSIC — fili prevalentemente longitudinali");
        _mode.Items.Add("MOTORSPORT — strati concentrici");
        _mode.SelectedIndex = project.BuildMode == HarnessBuildMode.Motorsport ? 1 : 0;
        root.Children.Add(new TextBlock { Text = "Modalità: MOTORSPORT / MIL-SPEC (impostata alla creazione del progetto)", FontWeight = FontWeight.Bold });
        // Index 1 means Left and anything else Right; Compute maps the selection back the same
        // way.
        _direction.Items.Add("Destra (strato esterno a sinistra)"); _direction.Items.Add("Sinistra (strato esterno a destra)"); _direction.SelectedIndex = project.Layup.CoreDirection == LayDirection.Left ? 1 : 0;
        root.Children.Add(Label("Verso di avvolgimento del nucleo")); root.Children.Add(_direction);
        // Seven auto rows hold the fourteen fields, two per row.
        var grid = new Grid { ColumnDefinitions = new("*,*") }; for (int i = 0; i < 7; i++) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var items = new[]
        {
            ("run","Lunghezza tronco [mm]",project.Layup.RunLengthMm), ("reserve","Riserva di lavorazione [mm]",project.Layup.TerminationAllowanceMm), ("shieldN","Cavi schermati [n.]",project.Layup.ShieldedCount),
            ("shieldD","Diametro schermato [mm]",project.Layup.ShieldedDiameterMm), ("12N","AWG 12 [n.]",project.Layup.Awg12Count), ("12D","Diametro AWG 12 [mm]",project.Layup.Awg12DiameterMm),
            ("14N","AWG 14 [n.]",project.Layup.Awg14Count), ("14D","Diametro AWG 14 [mm]",project.Layup.Awg14DiameterMm), ("18N","AWG 18 [n.]",project.Layup.Awg18Count),
            ("18D","Diametro AWG 18 [mm]",project.Layup.Awg18DiameterMm),
            ("20N","AWG 20 reali [n.]",project.Layup.Awg20Count), ("20D","Diametro AWG 20 [mm]",project.Layup.Awg20DiameterMm), ("packing","Fattore compattazione (0,55–0,90)",project.Layup.PackingFraction),
            ("ratio","Passo / diametro esterno (es. 10)",project.Layup.LayRatio)
        };
        for (int i = 0; i < items.Length; i++)
        {
            // Even indexes go in the left column with a 12 right margin; the row is i / 2, so i =
            // 5 lands in row 2, column 1.
            var (key,label,value) = items[i]; var panel = new StackPanel { Spacing = 3, Margin = new Thickness(0, 0, i % 2 == 0 ? 12 : 0, 8) };
            // Values are shown in the current culture, so a decimal comma may appear; Read accepts
            // either separator.
            panel.Children.Add(Label(label)); var box = new TextBox { Text = value.ToString("0.###", CultureInfo.CurrentCulture) }; _inputs[key] = box; panel.Children.Add(box);
            Grid.SetColumn(panel, i % 2); Grid.SetRow(panel, i / 2); grid.Children.Add(panel);
        }
        root.Children.Add(grid);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var preview = new Button { Content = "Calcola anteprima", Padding = new Thickness(16, 9) }; preview.Click += (_, _) => Compute(false);
        var save = new Button { Content = "Salva nel progetto", Padding = new Thickness(16, 9), Background = new SolidColorBrush(Color.Parse("#FF7900")) }; save.Click += (_, _) => Compute(true);
        buttons.Children.Add(preview); buttons.Children.Add(save); root.Children.Add(buttons);
        root.Children.Add(new Border { Padding = new Thickness(14), Background = Brushes.White, Child = _result });
        root.Children.Add(new TextBlock { Text = "I conduttori nulli sono riempitivi senza pinout. Il loro numero è una stima geometrica e NON viene ancora inserito automaticamente nella BOM. I dati qui impostati sono globali: il calcolo segmento per segmento sarà una fase successiva.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray });
        // The initial preview reflects the values already stored in the project.
        Content = new ScrollViewer { Content = root }; Compute(false);
    }

    private static TextBlock Label(string s) => new() { Text = s, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Text is trimmed, a comma becomes a dot and the result parses invariantly, so "3,5" gives
    /// 3.5; empty text, NaN and infinities throw with the field key.
    /// </summary>
    private double Read(string key) { if (!double.TryParse((_inputs[key].Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || double.IsNaN(v) || double.IsInfinity(v)) throw new ArgumentException($"Valore non valido nel campo: {key}"); return v; }
    /// <summary>
    /// Counts must be whole numbers from 0 to 1000; "2.5" is rejected, while "1e2" passes as 100
    /// because NumberStyles.Float allows exponents.
    /// </summary>
    private int Count(string key) { var v = Read(key); if (v < 0 || v > 1000 || v != Math.Truncate(v)) throw new ArgumentException($"Quantità intera richiesta: {key}"); return (int)v; }
    private void Compute(bool save)
    {
        try
        {
            // Each field is read in order, so the first invalid one supplies the error message.
            var s = new LayupSettings
            {
                RunLengthMm = Read("run"), TerminationAllowanceMm = Read("reserve"), ShieldedCount = Count("shieldN"), ShieldedDiameterMm = Read("shieldD"), Awg12Count = Count("12N"), Awg12DiameterMm = Read("12D"), Awg14Count = Count("14N"), Awg14DiameterMm = Read("14D"), Awg18Count = Count("18N"), Awg18DiameterMm = Read("18D"), Awg20Count = Count("20N"), Awg20DiameterMm = Read("20D"), PackingFraction = Read("packing"), LayRatio = Read("ratio"),
                CoreDirection = _direction.SelectedIndex == 1 ? LayDirection.Left : LayDirection.Right
            };
            var mode = _project.BuildMode;
            // Classic cut length is run plus reserve, e.g. 1200 + 150 = 1350 mm, with no helical
            // allowance.
            if (mode == HarnessBuildMode.Classic)
            {
                if (s.RunLengthMm <= 0 || s.TerminationAllowanceMm < 0) throw new ArgumentException("Lunghezza e riserva non valide.");
                _result.Text = $"CLASSIC • Lunghezza assiale: {s.RunLengthMm:0} mm\nTaglio iniziale indicativo: {(s.RunLengthMm + s.TerminationAllowanceMm):0} mm\nNessuna maggiorazione elicoidale applicata.";
            }
            else
            {
                var r = ConcentricLayupCalculator.Calculate(s);
                // The outer direction is shown opposite the core direction, and the helix factor
                // as a percentage: 1.0123 shows +1.23%.
                _result.Text = $"MOTORSPORT — ANTEPRIMA GEOMETRICA\n" +
                    $"Nucleo stimato: {r.CoreDiameterMm:0.00} mm\nDiametro esterno stimato: {r.OuterDiameterMm:0.00} mm\nPasso esterno proposto: {r.OuterPitchMm:0.0} mm/giro\nVerso esterno: {(s.CoreDirection == LayDirection.Right ? "SINISTRA" : "DESTRA")}\n" +
                    $"Posizioni AWG 20 stimate: {r.OuterPositions}\nAWG 20 effettivi: {s.Awg20Count}\nRiempitivi nulli suggeriti: {r.Fillers}\nFili in eccesso rispetto a un solo strato: {r.ExcessWires}\nMaggiorazione geometrica AWG 20: +{(r.OuterHelixFactor - 1) * 100:0.00}%\nTaglio indicativo AWG 20: {r.OuterWireCutMm:0.0} mm (riserva inclusa)\n\n{r.Warning}";
            }
            // This block is reached only after every field parses and passes its checks, so a
            // failed input never changes the project.
            if (save)
            {
                _beforeSave(); _project.BuildMode = mode; _project.Layup = s;
                _result.Text += "\n\n✓ Impostazioni salvate nel progetto. Usa Salva JSON nella finestra principale.";
            }
        }
        catch (ArgumentException e) { _result.Text = $"ERRORE: {e.Message}"; }
    }
}
