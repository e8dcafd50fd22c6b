using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using ValmeLix.Models;

namespace ValmeLix
{
    public sealed partial class MainWindow
    {
        private Control BuildSheetPage()
        {
            var page=new Grid();page.RowDefinitions=new("Auto,Auto,Auto,Auto,*,Auto");
            var controls=new Grid();controls.ColumnDefinitions=new("260,220,300,300,*,Auto");
            // The master connector sorts first. OrderBy is stable, so the others keep their
            // project order.
            var connectors=Connectors.OrderBy(n=>n.Id==_project.MasterConnectorId?0:1).ToList();
            // Cut lengths are computed once per page build and reused by every UpdateSheetTable
            // call. A null value means the length cannot be determined yet and is shown as DA
            // DEFINIRE.
            var cuts=_project.Wires.ToDictionary(w=>w,w=>HarnessDocuments.CutLength(_project,w));
            var visible=new List<HarnessSheetRow>();
            Func<HarnessSheetRow,string[]> exportRow=r=>new[]{
                r.Depth>0?"RAMO":r.Pin.ToString(),r.Function,r.Notes,
                r.DestinationPin>0?r.DestinationPin.ToString():"",r.Destination,
                r.Wire!=null&&cuts[r.Wire] is double mm?HarnessDocuments.Number(mm/(_sheetCentimeters?10:1)):r.Wire!=null?"DA DEFINIRE":"",
                r.Wire==null?"":HarnessDocuments.Awg(_project,r.Wire,r.MetadataPin),
                r.Wire==null?"":HarnessDocuments.Number(r.Wire.SectionMm2),
                r.Wire?.Color??"",r.Wire?.Id??"",r.Via};
            // FindIndex returns -1 when the remembered id no longer exists, and Math.Max then
            // falls back to the first entry.
            var selector=new ComboBox(){ItemsSource=connectors,SelectedIndex=Math.Max(0,connectors.FindIndex(node=>node.Id==_wiringSelectedConnectorId)),VerticalAlignment=VerticalAlignment.Center};
            // Clamping covers SelectedIndex -1. With no connectors Math.Clamp throws, because the
            // maximum falls below the minimum, so the page needs at least one node.
            HarnessNode SelectedWiringNode()=>connectors[Math.Clamp(selector.SelectedIndex,0,connectors.Count-1)];
            ToolTip.SetTip(selector,"Seleziona un connettore o una giunzione del cablaggio.");
            controls.Children.Add(Label("Connettore o giunzione",selector,0));
            var units=new ComboBox(){ItemsSource=new[]{"Centimetri","Millimetri"},SelectedIndex=_sheetCentimeters?0:1,VerticalAlignment=VerticalAlignment.Center};
            ToolTip.SetTip(units,"Gestisce l'unità di misura della scheda di cablaggio.");controls.Children.Add(Label("Unità misura",units,1));
            var used=new CheckBox(){Content=" Solo pin utilizzati",IsChecked=_wiringOnlyUsed,VerticalAlignment=VerticalAlignment.Center};
            ToolTip.SetTip(used,"Mostra solo i pin collegati.");controls.Children.Add(Label("Filtro",used,2));
            var search=new TextBox(){Text=_sheetSearch,VerticalAlignment=VerticalAlignment.Center};ToolTip.SetTip(search,"Cerca uno o più campi. Campi separati da virgola sono condizioni AND.");
            controls.Children.Add(Label("Ricerca mista",search,3));
            var actions=new StackPanel(){Orientation=Orientation.Horizontal,Spacing=8,HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Center};
            var pinout=new Button(){Content="Apri pinout",Width=150};ToolTip.SetTip(pinout,"Apre il pinout del connettore selezionato.");
            pinout.Click+=(_,_)=>OpenPinout(SelectedWiringNode());
            var pdf=new Button(){Content="PDF cablaggio",Width=150};ToolTip.SetTip(pdf,"Salva PDF 3D del cablaggio selezionato.");pdf.Click+=async(_,_)=>{var node=SelectedWiringNode();await ExportHarnessPdf(node.Id,false,false);};
            var matrix=new Button(){Content="PDF matrice",Width=150};ToolTip.SetTip(matrix,"Salva matrice e pinout di tutti i connettori.");matrix.Click+=async(_,_)=>await ExportHarnessPdf(SelectedWiringNode().Id,true,true);
            actions.Children.Add(pinout);actions.Children.Add(pdf);actions.Children.Add(matrix);Grid.SetColumn(actions,5);controls.Children.Add(actions);
            var titleBox=new Border(){BorderBrush=SheetLine,BorderThickness=new(1),Background=Brushes.White,Padding=new(14),
                Margin=new(0,0,2,2),Child=TitleBlock(SelectedWiringNode())};
            var count=new TextBlock{Foreground=SheetMuted,VerticalAlignment=VerticalAlignment.Center,Margin=new(0,0,0,-8)};
            var tableHost=new Border{Background=new SolidColorBrush(Color.Parse("#f2f2f1")),BorderBrush=SheetLine,BorderThickness=new(1),CornerRadius=new(4),Padding=new(1),ClipToBounds=true,
                Child=new ScrollViewer{HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,VerticalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,Content=new TextBlock{Text="Seleziona un connettore.",TextAlignment=TextAlignment.Center}}};
            var legend=new WrapPanel();
            // Collega filtri e preferenze.
            search.TextChanged+=(_,_)=>{_sheetSearch=search.Text??"";UpdateSheetTable();};
            void UpdateSheetTable()
            {
                var node=SelectedWiringNode();
                // The chosen id is kept, so a rebuilt page reopens the same connector.
                _wiringSelectedConnectorId=node.Id;
                // Mantiene l'intestazione coerente con il connettore scelto.
                var sheetWindow=new Grid(){ColumnDefinitions=new ColumnDefinitions("2*,1*")};
                var main=new StackPanel(){Spacing=4};main.Children.Add(new TextBlock{Text="SCHEDA DI CABLAGGIO · CONNETTORE",FontSize=11,Foreground=SheetMuted});
                main.Children.Add(SheetText(node.Name,23,true));main.Children.Add(SheetText($"Codice: {(string.IsNullOrWhiteSpace(node.ConnectorPart)?"DA COMPILARE":node.ConnectorPart)} · {node.PinCount} vie",13));
                sheetWindow.Children.Add(main);
                var project=new StackPanel(){Spacing=3,Margin=new(14,0,0,0)};
                project.Children.Add(SheetText("FC QUAMERIA",13,true));project.Children.Add(SheetText(_project.Name,12));
                // Trim drops the separator left by an empty part, so an empty code with revision B
                // gives " · B", which is shown as "B".
                project.Children.Add(SheetText((_project.ProjectCode+" · "+_project.Revision).Trim(' ','·'),12));
                Grid.SetColumn(project,1);sheetWindow.Children.Add(project);titleBox.Child=sheetWindow;
                var rows=HarnessDocuments.Sheet(_project,node,_wiringOnlyUsed);
                // The search is a case-insensitive substring match on SearchText over the whole
                // typed text. A blank search keeps every row.
                visible=rows.Where(r=>string.IsNullOrWhiteSpace(_sheetSearch)||r.SearchText.Contains(_sheetSearch,StringComparison.OrdinalIgnoreCase)).ToList();
                // Both counts cover visible rows only. Branch rows are the rows with Depth above
                // zero.
                count.Text=visible.Count(r=>r.Wire!=null)+" collegamenti · "+visible.Count(r=>r.Depth>0)+" rami da giunzioni";
                // Row 0 holds the header, so data rows start at index 1.
                var grid=new Grid(){Name="SheetTable",ColumnDefinitions=new("52,125,2*,105,155,110,135,135"),MinWidth=1090};grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var names=new[]{"PIN","FUNZIONE","NOTE","PIN DEST.","SPINA / GIUNZIONE",_sheetCentimeters?"Taglio cm":"Taglio mm","AWG / mm²","COLORE FILO"};
                for(var i=0;i<names.Length;i++)grid.Children.Add(SheetCell(SheetText(names[i],11,true),SheetYellow,i,0));
                void Route(HarnessWire w)
                {
                    EditWireRoute(w);
                }
                var rowIndex=1;foreach(var row in visible)
                {
                    grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                    var bg=SheetGroupBrush(row.Group);
                    // Apre il connettore della riga o del suo ramo.
                    var functionStack=new StackPanel{Spacing=2};
                    if(row.Wire!=null)
                    {
                        var functionButton=new Button{Name="SheetFunction",DataContext=row,Content=row.Function,FontSize=12,FontWeight=FontWeight.SemiBold,Foreground=SheetInk,
                            Background=Brushes.Transparent,BorderThickness=new(0),Padding=new(0),HorizontalAlignment=HorizontalAlignment.Left};
                        // The pinout opens the row's metadata node when it is a connector, and
                        // otherwise the connector shown on the sheet.
                        var source=row.MetadataNode?.Kind==NodeKind.Connector?row.MetadataNode:node;
                        ToolTip.SetTip(functionButton,$"{row.Wire.Id} · {row.Group} · Apri il pinout di {source.Name}");
                        functionButton.Click+=(_,_)=>OpenPinout(source);
                        functionStack.Children.Add(functionButton);
                        functionStack.Children.Add(new TextBlock{Text=row.Depth>0?"↳ "+row.Via+" · "+row.Wire.Id:row.Wire.Id,FontSize=11,Foreground=SheetMuted,TextWrapping=TextWrapping.Wrap});
                    }
                    else functionStack.Children.Add(SheetText(row.Function,12));
                    Control cutControl=SheetText("—",12);
                    var w=row.Wire;if(w!=null)
                    {
                        // The indexer requires every row wire to be one of the wires in
                        // _project.Wires, because cuts is keyed on those instances.
                        var cut=cuts[w];
                        // Lengths are held in millimetres and divided by 10 for centimetres, so
                        // 1250 mm shows as 125.
                        var cutButton=new Button{Name="SheetWireLength",DataContext=row,
                            Content=cut is double mm?HarnessDocuments.Number(mm/(_sheetCentimeters?10:1)):"DA DEFINIRE",
                            Background=Brushes.Transparent,BorderThickness=new(0),Padding=new(0),FontSize=12,FontWeight=FontWeight.SemiBold,
                            Foreground=cut is null?Brushes.DarkOrange:SheetInk,HorizontalAlignment=HorizontalAlignment.Right};
                        ToolTip.SetTip(cutButton,w.Id+" · Scorta "+HarnessDocuments.Number(w.ExtraLengthMm)+" mm. Clicca per controllare il percorso fisico.");
                        cutButton.Click+=(_,_)=>Route(w);cutControl=cutButton;
                    }
                    var gaugeWireColor=row.Wire==null?"—":HarnessDocuments.Awg(_project,row.Wire,row.MetadataPin)+" / "+HarnessDocuments.Number(row.Wire.SectionMm2);
                    // The destination column shows a pin number when there is one, GIUNZIONE when
                    // the destination is a node id, and otherwise MASSA / TERM.
                    Control[] cells={SheetText(row.Depth>0?"↳":row.Pin.ToString(),12,true),functionStack,
                        SheetText(row.Notes,12),SheetText(row.Wire==null?"—":row.DestinationPin>0?$"PIN {row.DestinationPin}":_project.Nodes.Any(n=>n.Id==row.Destination)?"GIUNZIONE":"MASSA / TERM.",12),
                        SheetText(row.Destination,12),cutControl,SheetText(gaugeWireColor,12),row.Wire==null?SheetText("—",12):ColorCell(row.Wire.Color)};
                    for(var c=0;c<cells.Length;c++){var cell=SheetCell(cells[c],bg,c,rowIndex);cell.DataContext=row;grid.Children.Add(cell);}
                    rowIndex++;
                }
                // With no matching rows a message replaces the table instead of showing a header
                // with no rows.
                if(visible.Count==0)tableHost.Child=new Border{Padding=new(22),Background=Brushes.White,Child=SheetText("Nessun pin corrispondente. Cambia ricerca o disattiva Solo pin utilizzati.",12)};
                else tableHost.Child=grid;
                legend.Children.Clear();
                // The legend is built from all rows, not only the visible ones, so searching does
                // not change it. Distinct keeps the order in which groups first appear.
                foreach(var group in rows.Where(r=>r.Wire!=null).Select(r=>r.Group).Distinct())
                    legend.Children.Add(new Border{Background=SheetGroupBrush(group),BorderBrush=SheetLine,BorderThickness=new(1),Padding=new(7,3),Margin=new(0,0,9,5),
                        Child=SheetText(group,11)});
                legend.Children.Add(new TextBlock{Text="↳ Ramo dalla giunzione indicata · colori delle righe per funzione",FontSize=11,Foreground=SheetMuted,Margin=new(0,3,0,0)});
            }
            // Changing connector clears the search, so a filter typed for one connector does not
            // hide the pins of the next one. An index of -1 is ignored.
            selector.SelectionChanged+=(_,_)=>{if(selector.SelectedIndex>=0){_sheetSearch="";search.Text="";UpdateSheetTable();}};
            units.SelectionChanged+=(_,_)=>{_sheetCentimeters=units.SelectedIndex==0;UpdateSheetTable();};
            used.Click+=(_,_)=>{_wiringOnlyUsed=used.IsChecked==true;UpdateSheetTable();};
            // Offre il controllo indipendente del noman prima della scheda cablaggio.
            var allowance=new Button{Content="PDF noman",Width=150};
            ToolTip.SetTip(allowance,"Controlla l'extra potenza del noman e salva lo storico applicato.");
            allowance.Click+=async(_,_)=>await ShowDocumentAllowance();
            // Insert at position 0 places this button before Apri pinout.
            actions.Children.Insert(0,allowance);
            page.Children.Add(HeaderPanel("Scheda cablaggio",
                "Seleziona un connettore e controlla i collegamenti riportati sulla scheda.",Name+" · "+_projectPath));
            var controlsSection=new Border(){Classes={"section"},Child=controls};Grid.SetRow(controlsSection,1);
            page.Children.Add(controlsSection);
            Grid.SetRow(titleBox,2);page.Children.Add(titleBox);
            Grid.SetRow(count,3);page.Children.Add(count);
            Grid.SetRow(tableHost,4);page.Children.Add(tableHost);
            var bottom=new Grid();bottom.Children.Add(new Border(){Classes={"section"},Child=legend});
            Grid.SetRow(bottom,5);page.Children.Add(bottom);
            // The first build runs after every handler is attached, so the table, count and legend
            // reflect the stored preferences.
            UpdateSheetTable();
            return page;
        }
    }
}
