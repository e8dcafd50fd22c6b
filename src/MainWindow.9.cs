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
    private async void ExportSchemeCsv(HarnessNode n, List<HarnessSheetRow> visible, Dictionary<Models.HarnessWire, double?> cuts)
    {
        var data = new List<IEnumerable<string>>
        {
            new[] { "FC QUAMERIA", _project.Name, _project.ProjectCode, _project.Revision },
            new[] { "CONNETTORE", n.Name, "CODICE", n.ConnectorPart, "VIE", n.PinCount.ToString() },
            new[] { "PIN", "FUNZIONE", "NOTE", "PIN_DESTINAZIONE", "SPINA_GIUNZIONE", _sheetCentimeters ? "TAGLIO_CM" : "TAGLIO_MM", "AWG", "SEZIONE_MM2", "COLORE", "ID_FILO", "GIUNZIONE_ORIGINE" }
        };
        // Branch rows (depth above 0) print RAMO instead of a pin number. A destination pin of 0
        // or less prints empty.
        data.AddRange(visible.Select(r => new[] {
            r.Depth > 0 ? "RAMO" : r.Pin.ToString(), r.Function, r.Notes, r.DestinationPin > 0 ? r.DestinationPin.ToString() : "", r.Destination,
            r.Wire != null && cuts[r.Wire] is { } cut ? HarnessDocuments.Number(cut / (_sheetCentimeters ? 10 : 1)) : r.Wire == null ? "" : "DA DEFINIRE",
            r.Wire == null ? "" : HarnessDocuments.Awg(_project, r.Wire, r.MetadataPin),
            r.Wire == null ? "" : HarnessDocuments.Number(r.Wire.SectionMm2),
            r.Wire?.Color ?? "",
            r.Wire?.Id ?? "",
            r.Via
        }));
        await ExportDocumentCsv("scheda-spina.csv", data);
    }

    /// <summary>
    /// The splice is matched to the destination by name, ignoring case.
    /// </summary>
    private static bool IsDestinationSplice(HarnessSheetRow row, HarnessNode n) =>
        n.Kind == NodeKind.Splice && n.Name.Equals(row.Destination, StringComparison.OrdinalIgnoreCase);

    private async void EditRoute(Models.HarnessWire w) { await EditWireRoute(w); }

    private void Page(Border details, List<HarnessMaterialRow> all, TextBlock count, Border body, TextBox search, ComboBox category, CheckBox missing, Button pdf, Button csv)
    {
        var visible = new List<HarnessMaterialRow>();
        void show(HarnessMaterialRow item)
        {
            var p = new StackPanel { Spacing=8 };
            p.Children.Add(SheetText(string.IsNullOrWhiteSpace(item.Code)?item.Description:item.Code,16,true));
            p.Children.Add(SheetText(item.Description,12)); p.Children.Add(SheetText("Usato in: "+item.References,12));
            if(!string.IsNullOrWhiteSpace(item.Detail)) p.Children.Add(SheetText(item.Detail,12));
            if(item.Missing) p.Children.Add(new TextBlock{Text="DA COMPLETARE prima dell'ordine",Foreground=Brushes.DarkOrange,FontWeight=FontWeight.SemiBold});
            var close = DocumentButton("Chiudi dettaglio","CloseMaterialDetail"); close.HorizontalAlignment=HorizontalAlignment.Right; close.Click += (_,_) => details.IsVisible=false; p.Children.Add(close);
            details.Child=p; details.IsVisible=true;
        }
        void refresh()
        {
            // The sentinel "Tutte le categorie" disables the category filter. All three filters
            // must pass, and the search ignores case.
            visible = all.Where(m => (_materialCategory=="Tutte le categorie"||m.Category==_materialCategory) && (!_materialOnlyMissing||m.Missing) && (string.IsNullOrWhiteSpace(_materialSearch)||m.SearchText.Contains(_materialSearch, StringComparison.OrdinalIgnoreCase))).ToList();
            count.Text = $"{visible.Count} voci · {visible.Count(m=>m.Missing)} da completare";
            // The detail panel is hidden on every refresh, because its item may no longer be in
            // the filtered list.
            details.IsVisible=false;
            var grid = new Grid { Name="MaterialTable", ColumnDefinitions=new("2*,185,2*,130"), MinWidth=950 };
            grid.RowDefinitions.Add(new(GridLength.Auto));
            string[] heads = { "ARTICOLO / SPECIFICA", "CATEGORIA", "DESCRIZIONE", "QUANTITÀ" };
            for (int i=0;i<heads.Length;i++) grid.Children.Add(SheetCell(SheetText(heads[i],11,true),SheetPale,i,0));
            for (int r=0;r<visible.Count;r++)
            {
                var item=visible[r]; grid.RowDefinitions.Add(new(GridLength.Auto));
                var articlePanel=new StackPanel{Spacing=3};
                var articleButton=new Button{Name="MaterialArticle",DataContext=item,Content=new TextBlock{Text=string.IsNullOrWhiteSpace(item.Code)?item.Description:item.Code,TextWrapping=TextWrapping.Wrap,FontWeight=FontWeight.SemiBold,FontSize=12},HorizontalAlignment=HorizontalAlignment.Left,Background=Brushes.Transparent,Foreground=SheetInk,BorderThickness=new(0),Padding=new(0)};
                articleButton.Click += (_,_)=>show(item); articlePanel.Children.Add(articleButton);
                if(item.Missing) articlePanel.Children.Add(new TextBlock{Text="Da completare",Foreground=Brushes.DarkOrange,FontSize=11});
                var qty=SheetText(item.Quantity is { } qx ? HarnessDocuments.Number(qx) + " " + item.Unit : "DA DEFINIRE",12,true); qty.HorizontalAlignment=HorizontalAlignment.Right; if(item.Quantity==null)qty.Foreground=Brushes.DarkOrange;
                // When there is no code, the first column already shows the description, so this
                // column shows the detail instead.
                var values=new Control[]{articlePanel,SheetText(item.Category),SheetText(string.IsNullOrWhiteSpace(item.Code)?item.Detail:item.Description),qty};
                // The row index is offset by one to leave room for the header, and row colours
                // alternate.
                for(int c=0;c<values.Length;c++){var cell=SheetCell(values[c],r%2==0?Brushes.White:SheetPale,c,r+1);cell.DataContext=item;grid.Children.Add(cell);}
            }
            // The two messages tell apart a project with no materials and filters that match
            // nothing.
            body.Child=visible.Count==0?new Border{Padding=new(24),Background=Brushes.White,Child=SheetText(all.Count==0?"Nessun materiale: inserisci i componenti e i fili del progetto.":"Nessun materiale corrispondente ai filtri.",12)}:grid;
        }
        search.TextChanged += (_,_)=>{_materialSearch=search.Text??"";refresh();};
        category.SelectionChanged += (_,_)=>{
            // A null selection falls back to showing every category.
            _materialCategory=category.SelectedItem?.ToString()??"Tutte le categorie";
            refresh();
        };
        missing.Click += (_,_)=>{_materialOnlyMissing=missing.IsChecked==true;refresh();};
        pdf.Click += async (_,_)=>await ExportHarnessPdf(null,true,false);
        csv.Click += async (_,_)=>
        {
            var data = new List<IEnumerable<string>>
            {
                new[] { "FC QUAMERIA", _project.Name, _project.ProjectCode, _project.Revision },
                new[] { "CATEGORIA", "CODICE", "DESCRIZIONE", "QUANTITA", "UNITA", "RIFERIMENTI", "STATO", "DETTAGLIO" }
            };
            // This reads the captured variable, so the export always contains the rows that the
            // last refresh left visible, not the full list.
            data.AddRange(visible.Select(m => new[] {
                m.Category,m.Code,m.Description,m.Quantity is { } q ? HarnessDocuments.Number(q) : "DA DEFINIRE",m.Unit,m.References,
                m.Missing?"DA COMPLETARE":"",m.Detail
            }));
            await ExportDocumentCsv("distinta-materiali.csv", data);
        };
        refresh();
    }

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
            // A comma is accepted as the decimal mark, so "1,5" parses as 1.5. Grouped input such
            // as "1.000,5" fails. Accepted values run from 0 to 100000, inclusive.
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
            // The new project has no file yet, so the previous path must not carry over.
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
