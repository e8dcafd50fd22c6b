/*
 * Shows a dialog that collects PDF export choices for a harness project and closes with a
 * HarnessPdfOptions, or with null on cancel. The connector list is built once and shared by the
 * selector, the summary and the confirm handler. Selector index 0 means all connectors and index i
 * means connectors[i-1]. A local update function recomputes which controls are enabled and the
 * summary text whenever a checkbox or the connector choice changes.
 */
using Avalonia.Controls;
using ValmeLix.Models;
using Avalonia.Layout;
namespace ValmeLix;
public sealed class PdfExportWindow:Window{
 /// <summary>
 /// The master connector sorts first (key 0 against 1) and the rest sort by name, so it sits right
 /// after "Tutte le spine".
 /// </summary>
 public PdfExportWindow(HarnessProject project,string? selectedConnectorId=null,bool materialsOnly=false,bool centimeters=true){Title="FC QUAMERIA | Esporta PDF";Width=570;Height=650;MinWidth=480;MinHeight=500;WindowStartupLocation=WindowStartupLocation.CenterOwner;var connectors=project.Nodes.Where(n=>n.Kind==NodeKind.Connector).OrderBy(n=>n.Id==project.MasterConnectorId?0:1).ThenBy(n=>n.Name).ToList();
var root=new StackPanel{Margin=new Avalonia.Thickness(22),Spacing=12};
root.Children.Add(new TextBlock{Text="ESPORTA PDF",FontSize=23,FontWeight=Avalonia.Media.FontWeight.Bold});
root.Children.Add(new TextBlock{Text=project.Name,TextWrapping=Avalonia.Media.TextWrapping.Wrap,Foreground=Avalonia.Media.Brushes.DimGray});
root.Children.Add(new TextBlock{Text="Cartiglio FCM · disegno a colori · pinout · pagine numerate",TextWrapping=Avalonia.Media.TextWrapping.Wrap,FontSize=12});
var paper=new ComboBox{Name="PdfPaper",ItemsSource=new[]{"A4 orizzontale (stampante normale)","A3 orizzontale"},SelectedIndex=0,HorizontalAlignment=HorizontalAlignment.Stretch};root.Children.Add(paper);
var drawing=new CheckBox{Name="PdfIncludeLayout",Content="Disegno del cablaggio con pinout accanto alle spine",IsChecked=!materialsOnly};
var sheets=new CheckBox{Name="PdfIncludeSheets",Content="Aggiungi anche le schede separate delle spine",IsChecked=false,IsEnabled=connectors.Count>0};
// FindIndex returns -1 when the id is null or not found, so the selection falls back to 0. A match
// at position 2 selects item 3.
var selector=new ComboBox{Name="PdfConnector",ItemsSource=new[]{"Tutte le spine"}.Concat(connectors.Select(n=>n.Name+" · "+n.ConnectorPart)).ToArray(),SelectedIndex=Math.Max(0,connectors.FindIndex(n=>n.Id==selectedConnectorId)+1),HorizontalAlignment=HorizontalAlignment.Stretch};
// Materials start checked when only materials were requested, when no connector was preselected,
// or when there are no connectors.
var materials=new CheckBox{Name="PdfIncludeMaterials",Content="Distinta materiali",IsChecked=materialsOnly||selectedConnectorId==null||connectors.Count==0};
var used=new CheckBox{Name="PdfOnlyUsed",Content="Solo pin utilizzati nelle schede",IsChecked=true};
var units=new ComboBox{Name="PdfUnits",ItemsSource=new[]{"Centimetri","Millimetri"},SelectedIndex=centimeters?0:1,Width=180,HorizontalAlignment=HorizontalAlignment.Left};
root.Children.Add(drawing);root.Children.Add(sheets);root.Children.Add(selector);root.Children.Add(materials);root.Children.Add(used);root.Children.Add(new TextBlock{Text="Unità delle lunghezze di taglio",FontSize=12});root.Children.Add(units);var summary=new TextBlock{Name="PdfPendingSummary",FontSize=12,Foreground=Avalonia.Media.Brushes.DimGray,TextWrapping=Avalonia.Media.TextWrapping.Wrap};root.Children.Add(summary);
var buttons=new StackPanel{Orientation=Avalonia.Layout.Orientation.Horizontal,Spacing=10,Margin=new Avalonia.Thickness(0,3,0,0)};
var export=new Button{Name="PdfConfirm",Content="Salva PDF…",Padding=new Avalonia.Thickness(17,9),Background=new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF7900")),Foreground=Avalonia.Media.Brushes.White};
var cancel=new Button{Content="Annulla",Padding=new Avalonia.Thickness(17,9)};
// ToDictionary throws if a wire appears twice, and update relies on every wire being a key here.
var cuts=project.Wires.ToDictionary(w=>w,w=>HarnessDocuments.CutLength(project,w));int pending=HarnessDocuments.Materials(project).Count(m=>m.Missing);
// Connector options matter only for the drawing or the sheets, but materials alone still allow
// export. With one connector selected, only the distinct wires in its sheet rows are counted, so
// three rows sharing one wire that has no cut length add 1.
void update(){bool any=drawing.IsChecked==true||sheets.IsChecked==true;selector.IsEnabled=any;used.IsEnabled=any;units.IsEnabled=any;export.IsEnabled=any||materials.IsChecked==true;int undefinedCuts=(selector.SelectedIndex<=0?project.Wires:HarnessDocuments.Sheet(project,connectors[selector.SelectedIndex-1],used.IsChecked==true).Where(r=>r.Wire!=null).Select(r=>r.Wire!).Distinct()).Count(w=>!cuts[w].HasValue);var notes=new List<string>();if(any&&undefinedCuts>0)notes.Add($"{undefinedCuts} fili con lunghezza DA DEFINIRE");if(materials.IsChecked==true&&pending>0)notes.Add($"{pending} articoli da completare");summary.Text=notes.Count>0?string.Join(" · ",notes)+". Queste voci restano indicate nel PDF.":"Esporta le sezioni selezionate. Su A4 i pinout sono distribuiti in tavole di dettaglio leggibili.";}
drawing.IsCheckedChanged+=(_,_)=>update();sheets.IsCheckedChanged+=(_,_)=>update();materials.IsCheckedChanged+=(_,_)=>update();selector.SelectionChanged+=(_,_)=>update();used.IsCheckedChanged+=(_,_)=>update();
// Units index 0 means centimetres. Paper index 1 gives A3 and any other index gives A4.
export.Click+=(_,_)=>Close(new HarnessPdfOptions(sheets.IsChecked==true,materials.IsChecked==true,selector.SelectedIndex>0?connectors[selector.SelectedIndex-1].Id:null,used.IsChecked==true,units.SelectedIndex==0,drawing.IsChecked==true,paper.SelectedIndex==1?"A3":"A4"));cancel.Click+=(_,_)=>Close(null);
buttons.Children.Add(export);buttons.Children.Add(cancel);
// Docking the buttons to the bottom keeps them visible while the options scroll. Running update
// once makes the initial state match the defaults.
buttons.Margin=new Avalonia.Thickness(22,0,22,18);var outer=new DockPanel();DockPanel.SetDock(buttons,Dock.Bottom);outer.Children.Add(buttons);outer.Children.Add(new ScrollViewer{Content=root});update();Content=outer;}
}
