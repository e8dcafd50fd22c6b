/*
 * Edits one connector node of a harness project in an Avalonia window: the name, part and way
 * count at the top, and below them one row of combo boxes per pin. Build creates those rows from
 * the node's stored pins and from the project wires that touch this connector by name. Each row's
 * controls are kept in fields in pin order. Build reuses the previous rows' values by position
 * when the way count changes or a new terminal or splice is added. Save validates every row, calls
 * before, clears links that other connectors hold to this one, rewrites the node and its wires,
 * mirrors each connector link on the far pin, then calls refresh and closes.
 */
using Avalonia; using Avalonia.Collections; using Avalonia.Controls; using Avalonia.Interactivity; using Avalonia.Layout; using Avalonia.Media; using ValmeLix.Models; using System.Globalization;
namespace ValmeLix;
public sealed class PinoutWindow:Window{readonly HarnessProject project;readonly HarnessNode node;readonly Action before,refresh;readonly TextBox name,model,count;
/// <summary>
/// Candidate destinations are every electrical node except this one, sorted by name when the window
/// opens. CreatePoint appends new points at the end without resorting, and Save resolves each pin's
/// destination name through this list.
/// </summary>
readonly List<HarnessNode>destinations;
/// <summary>
/// Choice falls back to the first entry, so "NON ASSEGNATO" is the default for a pin with no
/// function. Picking "PERSONALIZZA…" opens the custom-name dialog instead of being kept.
/// </summary>
static readonly string[]funcs=["NON ASSEGNATO","GND","SENSOR GND","+5V REF","+12V","SEGNALE","CAN H","CAN L","INJ","IGN","SCHERMO","NON UTILIZZATO","ALTRO","PERSONALIZZA…"];
static readonly string[]colors=["Bianco","Nero","Rosso","Blu","Verde","Giallo","Arancione","Grigio","Marrone","Viola","Rosa","Bianco/Nero","Bianco/Rosso"];
static readonly string[]awgs=["12","14","16","18","20","22","24","26"];
static readonly string[]materials=["Rame stagnato","Rame argentato","Rame nudo","Altro"];
/// <summary>
/// Item of the destination combo. Its ToString is the shown text: it tags terminals and splices,
/// and shows part and way count for connectors.
/// </summary>
sealed class DestinationOption{public HarnessNode Node{get;}public DestinationOption(HarnessNode n){Node=n;}public override string ToString()=>Node.Kind==NodeKind.Terminal?$"{Node.Name} — TERMINALE / MASSA":Node.Kind==NodeKind.Splice?$"{Node.Name} — GIUNZIONE / SPLICE":$"{Node.Name} — {Node.ConnectorPart} ({Node.PinCount} vie)";}
/// <summary>
/// Returns the lowest W-number not in reserved and reserves it, so repeated calls in one save never
/// hand out the same id. With W001 and W002 taken it yields W003.
/// </summary>
static string NewWireId(HarnessProject p,HashSet<string>reserved){int i=1;while(reserved.Contains($"W{i:000}"))i++;string id=$"W{i:000}";reserved.Add(id);return id;}
/// <summary>
/// A non-blank value missing from options is appended, so a stored custom label stays visible and
/// selected; for example "IGN1" gives the function list plus "IGN1", with "IGN1" selected. A blank
/// value selects the first option.
/// </summary>
static ComboBox Choice(string[]options,string value,int width){string[]items=!string.IsNullOrWhiteSpace(value)&&!options.Contains(value)?options.Concat([value]).ToArray():options;return new(){Width=width,ItemsSource=items,SelectedItem=items.Contains(value)?value:items[0]};}
/// <summary>
/// Only the part before the first slash sets the swatch, so "Bianco/Nero" shows white. Unknown or
/// custom colours also show white.
/// </summary>
static IBrush PinColor(string? value){var first=(value??"").Split('/')[0].Trim();return first switch{"Bianco"=>Brushes.White,"Nero"=>Brushes.Black,"Rosso"=>Brushes.Red,"Blu"=>Brushes.Blue,"Verde"=>Brushes.Green,"Giallo"=>Brushes.Yellow,"Arancione"=>Brushes.Orange,"Grigio"=>Brushes.Gray,"Marrone"=>Brushes.SaddleBrown,"Viola"=>Brushes.Purple,"Rosa"=>Brushes.Pink,_=>Brushes.White};}
static TextBox Box(string value,int width)=>new(){Text=value,Width=width};
static void Labeled(Panel panel,string title,Control control){var box=new StackPanel{Spacing=3,Margin=new Thickness(0,0,12,6)};box.Children.Add(new TextBlock{Text=title,FontWeight=FontWeight.SemiBold});box.Children.Add(control);panel.Children.Add(box);}
/// <summary>
/// Builds the header, the action buttons and the scrolling row area, then calls Build once to fill
/// the rows. rows and message come from field initializers, which run before this body, so they can
/// already be placed here.
/// </summary>
public PinoutWindow(HarnessProject p,HarnessNode n,Action b,Action r){project=p;node=n;before=b;refresh=r;destinations=p.Nodes.Where(x=>x.IsElectrical&&x.Id!=n.Id).OrderBy(x=>x.Name).ToList();Title=$"FC QUAMERIA | PINOUT EDITOR - {n.Name}";Width=1190;Height=740;MinWidth=850;MinHeight=450;var root=new DockPanel{Margin=new Thickness(16)};var top=new StackPanel{Spacing=8};top.Children.Add(new TextBlock{Text="CONNECTOR PINOUT EDITOR",FontSize=22,FontWeight=FontWeight.Bold});var meta=new WrapPanel();name=Box(n.Name,155);model=Box(n.ConnectorPart,230);count=Box(n.PinCount.ToString(),75);Labeled(meta,"Identificativo",name);Labeled(meta,"Modello / codice",model);Labeled(meta,"Numero vie",count);var build=new Button{Content="Aggiorna vie",Margin=new Thickness(0,22,0,0)};build.Click+=(_,_)=>Build();meta.Children.Add(build);top.Children.Add(meta);top.Children.Add(new TextBlock{Text="Per ogni PIN scegli CONNETTORE, MASSA/TERMINALE o SPLICE. Se scegli una SPLICE, imposta DIST. SPLICE (mm) misurata dalla spina lungo il cavo. La SPLICE non compare nel Layout Drawing.", TextWrapping=TextWrapping.Wrap}); var pointButtons=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};var t=new Button{Content="+ MASSA / TERMINALE",Padding=new Thickness(12,6)};t.Click+=async(_,_)=>await CreatePoint(NodeKind.Terminal);var s=new Button{Content="+ GIUNZIONE SPLICE",Padding=new Thickness(12,6)};s.Click+=async(_,_)=>await CreatePoint(NodeKind.Splice);pointButtons.Children.Add(t);pointButtons.Children.Add(s);top.Children.Add(pointButtons);DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);var bottom=new StackPanel{Spacing=8,Margin=new Thickness(0,8,0,0)};bottom.Children.Add(message);var actions=new StackPanel{Orientation=Orientation.Horizontal,Spacing=10};var save=new Button{Content="SALVA PINOUT",Background=new SolidColorBrush(Color.Parse("#FF7900")),Padding=new Thickness(20,10)};save.Click+=(_,_)=>Save();actions.Children.Add(save);var close=new Button{Content="Chiudi",Padding=new Thickness(20,10)};close.Click+=(_,_)=>Close();actions.Children.Add(close);bottom.Children.Add(actions);DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(bottom);root.Children.Add(new ScrollViewer{Content=rows,HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Auto});Content=root;Build();}
readonly StackPanel rows=new(){Spacing=3};readonly TextBlock message=new(){Foreground=Brushes.DarkRed};
/// <summary>
/// One entry per pin row, with index 0 holding pin 1. Build reads the previous entries to carry
/// edits over, and Save reads them to make the pins.
/// </summary>
readonly List<(ComboBox f,ComboBox c,ComboBox a,ComboBox m,ComboBox d,ComboBox pin,TextBox note,TextBox spliceDistance)>fields=[];
/// <summary>
/// Holds the AWG shown when each pin's row was first built; TryAdd keeps that first value over
/// later rebuilds. Save keeps the previous wire's cross-section only while the pin's AWG still
/// equals it.
/// </summary>
readonly Dictionary<int,string>initialAwgs=[];
/// <summary>
/// A way count that is not a number or lies outside 1..256 leaves the current rows untouched and
/// only shows the message. The old entries are copied before clearing so that each new row can take
/// over the matching old row's edits.
/// </summary>
void Build(){if(!int.TryParse(count.Text,out int pins)||pins<1||pins>256){message.Text="Numero vie: da 1 a 256.";return;}var old=fields.ToArray();fields.Clear();rows.Children.Clear();rows.Children.Add(new TextBlock{Text="PIN    FUNZIONE                   COLORE                    AWG     MATERIALE                         DESTINAZIONE (SPINA / MASSA / SPLICE)                          PIN DEST.       DIST. SPLICE (mm)       NOTE / STATO",FontWeight=FontWeight.Bold});
for(int i=1;i<=pins;i++){var pin=node.Pins.FirstOrDefault(x=>x.Number==i)??new ConnectorPin{Number=i};var wire=project.Wires.FirstOrDefault(w=>w.FromConnector.Equals(node.Name,StringComparison.OrdinalIgnoreCase)&&w.FromPin==i||w.ToConnector.Equals(node.Name,StringComparison.OrdinalIgnoreCase)&&w.ToPin==i);var dest=pin.Destination;var destPin=pin.DestinationPin;if(wire is not null){dest=wire.FromConnector.Equals(node.Name,StringComparison.OrdinalIgnoreCase)&&wire.FromPin==i?wire.ToConnector:wire.FromConnector;destPin=wire.FromConnector.Equals(node.Name,StringComparison.OrdinalIgnoreCase)&&wire.FromPin==i?wire.ToPin:wire.FromPin;}var f=Choice(funcs,wire is not null&&pin.Function is "NON ASSEGNATO" or "NON UTILIZZATO"?"SEGNALE":pin.Function,150);var c=Choice(colors,wire?.Color??pin.Color,130);var swatch=new Border{Width=24,Height=23,BorderBrush=Brushes.DimGray,BorderThickness=new Thickness(1),VerticalAlignment=VerticalAlignment.Center};void UpdateSwatch()=>swatch.Background=PinColor(c.SelectedItem?.ToString());c.SelectionChanged+=(_,_)=>UpdateSwatch();UpdateSwatch();var a=Choice(awgs,pin.Awg,70);initialAwgs.TryAdd(i,a.SelectedItem?.ToString()??"20");var m=Choice(materials,pin.Material,155);var d=new ComboBox{Width=290,ItemsSource=destinations.Select(n=>new DestinationOption(n)).ToArray()};var dp=new ComboBox{Width=100};var note=Box(wire?.Notes??pin.Notes,150);var spliceDistance=Box(pin.SpliceDistanceMm is {}?pin.SpliceDistanceMm.Value.ToString("0.##",CultureInfo.InvariantCulture):"",110);spliceDistance.Watermark="mm";void SetDestinationOptions(){var selected=d.SelectedItem as DestinationOption;dp.ItemsSource=selected is null?Array.Empty<int>():selected.Node.Kind==NodeKind.Connector?Enumerable.Range(1,Math.Clamp(selected.Node.PinCount,1,256)).ToArray():[0];dp.SelectedItem=selected is not null&&selected.Node.Kind!=NodeKind.Connector?0:null;}
// Selects the destination by name, ignoring case, and offers its pins. A stored pin number outside
// 1..PinCount of the connector is left unselected, so Save asks for it, while terminals and
// splices always get pin 0. An unknown name clears both combos.
void SelectDestination(string destName,int destPinValue){var option=(d.ItemsSource as DestinationOption[])?.FirstOrDefault(x=>x.Node.Name.Equals(destName,StringComparison.OrdinalIgnoreCase));d.SelectedItem=option;dp.ItemsSource=option is null?Array.Empty<int>():option.Node.Kind==NodeKind.Connector?Enumerable.Range(1,Math.Clamp(option.Node.PinCount,1,256)).ToArray():[0];dp.SelectedItem=option is null?null:option.Node.Kind!=NodeKind.Connector?0:(destPinValue>=1&&destPinValue<=option.Node.PinCount?destPinValue:null);}
// The handler is attached before SelectDestination runs. Setting d.SelectedItem first resets the
// pin list through the handler, and SelectDestination then sets the pin choice itself. Rows that
// existed before keep their unsaved edits by position, custom functions included (so the old
// function list is carried over). New rows load from the model.
d.SelectionChanged+=(_,_)=>SetDestinationOptions();if(i<=old.Length){var o=old[i-1];f.ItemsSource=o.f.ItemsSource;f.SelectedItem=o.f.SelectedItem;c.SelectedItem=o.c.SelectedItem;a.SelectedItem=o.a.SelectedItem;m.SelectedItem=o.m.SelectedItem;SelectDestination((o.d.SelectedItem as DestinationOption)?.Node.Name??"",o.pin.SelectedItem is int destValue?destValue:0);note.Text=o.note.Text;spliceDistance.Text=o.spliceDistance.Text;}else{SelectDestination(dest,destPin);spliceDistance.Text=(wire?.SpliceDistanceMm??pin.SpliceDistanceMm)?.ToString("0.##",CultureInfo.InvariantCulture)??"";}
// The distance box is only editable when the destination is a splice. Its text is kept otherwise,
// but Save ignores it.
void UpdateSpliceEnabled(){bool enabled=(d.SelectedItem as DestinationOption)?.Node.Kind==NodeKind.Splice;spliceDistance.IsEnabled=enabled;spliceDistance.Watermark=enabled?"mm obblig.":"solo SPLICE";}
d.SelectionChanged+=(_,_)=>UpdateSpliceEnabled();UpdateSpliceEnabled();
// Switching a row to "NON ASSEGNATO" wipes colour, AWG, material, destination, pin and note,
// because Save rejects an unassigned pin that still has a destination. previousFunction starts
// from the row's shown function.
f.SelectionChanged+=(_,_)=>{if(f.SelectedItem?.ToString()!="NON ASSEGNATO")return;c.SelectedIndex=-1;a.SelectedIndex=-1;m.SelectedIndex=-1;d.SelectedItem=null;dp.ItemsSource=Array.Empty<int>();dp.SelectedItem=null;note.Text="";};string previousFunction=f.SelectedItem?.ToString()??"NON ASSEGNATO";
// Every other selection is recorded as previousFunction, so cancelling the dialog can return to
// it. A null selection keeps the recorded value.
f.SelectionChanged+=async(_,_)=>{if(f.SelectedItem?.ToString()!="PERSONALIZZA…"){previousFunction=f.SelectedItem?.ToString()??previousFunction;return;}
var dialog=new Window{Title=$"Funzione pin {pin.Number}",Width=420,Height=220,WindowStartupLocation=WindowStartupLocation.CenterOwner};
// Prefills the last real function, leaving the box blank when that was "NON ASSEGNATO" or "ALTRO".
var text=new TextBox{Text=previousFunction is "NON ASSEGNATO" or "ALTRO"?"":previousFunction,Watermark="Es. IGN1, S.GND, VREF, CLT…",MaxLength=60};
var panel=new StackPanel{Margin=new Thickness(18)};panel.Spacing=12;panel.Children.Add(new TextBlock{Text=$"Nome funzione · pin {pin.Number}",FontWeight=FontWeight.SemiBold});panel.Children.Add(text);
// Confirm only closes the dialog with non-blank text, which it trims. Annulla and closing the
// window both give null.
var buttons=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};var confirm=new Button{Content="Conferma"};var cancel=new Button{Content="Annulla"};confirm.Click+=(_,_)=>{if(!string.IsNullOrWhiteSpace(text.Text))dialog.Close(text.Text.Trim());};cancel.Click+=(_,_)=>dialog.Close(null);buttons.Children.Add(confirm);buttons.Children.Add(cancel);panel.Children.Add(buttons);dialog.Content=panel;
var result=await dialog.ShowDialog<string?>(this);
// Null, blank or the literal "PERSONALIZZA…" restore previousFunction, so the row never stays on
// the menu entry.
var final=string.IsNullOrWhiteSpace(result)||result=="PERSONALIZZA…"?previousFunction:result;
// Aggiunge alla lista solo le etichette personalizzate, nell’ordine della combo. The selection is
// cleared first: a new list that still holds the selected "PERSONALIZZA…" selects it again and
// opened this dialog a second time.
var items=(f.ItemsSource as IEnumerable<string>??funcs).ToList();if(!items.Contains(final))items.Add(final);f.SelectedItem=null;f.ItemsSource=items;f.SelectedItem=final;};
// Controls are added in the same order as the header text, and even rows get a tinted background.
fields.Add((f,c,a,m,d,dp,note,spliceDistance));var line=new StackPanel{Orientation=Orientation.Horizontal,Spacing=6};line.Children.Add(new TextBlock{Text=i.ToString(),Width=38,VerticalAlignment=VerticalAlignment.Center,FontWeight=FontWeight.Bold});foreach(Control control in new Control[]{f,c,swatch,a,m,d,dp,spliceDistance,note})line.Children.Add(control);rows.Children.Add(new Border{Padding=new Thickness(5,3),Background=i%2==0?new SolidColorBrush(Color.Parse("#E9EEF3")):Brushes.White,Child=line});}message.Text=$"{pins} cavità. I pin non collegati possono restare vuoti.";}
/// <summary>
/// Proposes the lowest free SPL### or TERM### name, ignoring case; for a terminal, "GND_ENGINE" is
/// proposed first while no node has that name. The point is only created when CREA closes the
/// dialog and the entered name is non-blank and unused.
/// </summary>
async Task CreatePoint(NodeKind kind){string prefix=kind==NodeKind.Splice?"SPL":"TERM";int index=1;while(project.Nodes.Any(x=>x.Name.Equals($"{prefix}{index:000}",StringComparison.OrdinalIgnoreCase)))index++;var form=new StackPanel{Margin=new Thickness(16),Spacing=8};var dlg=new Window{Title=kind==NodeKind.Splice?"Crea SPLICE":"Crea massa / terminale",Width=460,Height=335,WindowStartupLocation=WindowStartupLocation.CenterOwner};var id=new TextBox{Text=kind==NodeKind.Splice?$"SPL{index:000}":project.Nodes.Any(x=>x.Name.Equals("GND_ENGINE",StringComparison.OrdinalIgnoreCase))?$"TERM{index:000}":"GND_ENGINE"};var description=new TextBox{Text=kind==NodeKind.Splice?"Giunzione elettrica":"Massa motore"};var hardware=new TextBox{Text=kind==NodeKind.Splice?"Giunzione crimpata (da definire)":"Capocorda M6 (da verificare)"};void Row(string title,Control field){form.Children.Add(new TextBlock{Text=title});form.Children.Add(field);}Row("Identificativo univoco",id);Row("Descrizione",description);Row("Terminazione / materiale",hardware);var actions=new StackPanel{Orientation=Orientation.Horizontal,Spacing=10};var ok=new Button{Content="CREA",Padding=new Thickness(16,7)};ok.Click+=(_,_)=>dlg.Close(true);var cancel=new Button{Content="ANNULLA",Padding=new Thickness(16,7)};cancel.Click+=(_,_)=>dlg.Close(false);actions.Children.Add(ok);actions.Children.Add(cancel);form.Children.Add(actions);dlg.Content=form;if(!await dlg.ShowDialog<bool>(this))return;string pointName=(id.Text??"").Trim();if(string.IsNullOrWhiteSpace(pointName)||project.Nodes.Any(x=>x.Name.Equals(pointName,StringComparison.OrdinalIgnoreCase)))
{message.Text="Nome vuoto o gia' utilizzato: punto non creato.";return;}
// before runs before the project changes. The point has no pins and is placed to the right of this
// node, 30 units further along per existing node of the same kind, above for a splice and below
// for a terminal; for example, with two splices and this node at (100, 200), the new one goes to
// (330, 100). Adding it to destinations and rebuilding puts it into every row's destination list
// while keeping the rows' edits.
before();var point=new HarnessNode{Name=pointName,Kind=kind,ElectricalDescription=description.Text??"",HardwareSpec=hardware.Text??"",PinCount=0,X=node.X+170+30*project.Nodes.Count(x=>x.Kind==kind),Y=node.Y+(kind==NodeKind.Splice?-100:100)};project.Nodes.Add(point);destinations.Add(point);Build();message.Text=$"{pointName} creato: ora selezionalo in DESTINAZIONE sul pin desiderato (PIN 0 automatico). Per una SPLICE indica la distanza in mm direttamente sul PIN collegato. La SPLICE non appare nel Layout Drawing.";}
/// <summary>
/// The new name must be non-blank and unused by any other node, ignoring case. Every check returns
/// with a message before anything is changed.
/// </summary>
void Save(){string id=(name.Text??"").Trim();if(id.Length==0||project.Nodes.Any(x=>x.Id!=node.Id&&string.Equals(x.Name,id,StringComparison.OrdinalIgnoreCase))){message.Text="Identificativo obbligatorio e univoco.";return;}var pins=new List<ConnectorPin>();var usedDestinations=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
// Each row is checked in turn: an unassigned function cannot have a destination, and a connector
// destination needs a pin from 1 up, while terminals and splices get pin 0. Each far connector pin
// may serve only one pin of this connector, checked by node id and pin number.
for(int i=0;i<fields.Count;i++){var item=fields[i];bool unassigned=item.f.SelectedItem?.ToString()=="NON ASSEGNATO";if(unassigned&&item.d.SelectedItem is DestinationOption){message.Text=$"Pin {i+1}: scegli una FUNZIONE prima di assegnare la destinazione.";return;}HarnessNode? dest=unassigned?null:(item.d.SelectedItem as DestinationOption)?.Node;int destPin=unassigned?0:item.pin.SelectedItem is int destPinValue?destPinValue:0;if(dest is not null&&dest.Kind==NodeKind.Connector&&destPin==0){message.Text=$"Pin {i+1}: scegli anche il pin di destinazione.";return;}if(dest is not null&&dest.Kind!=NodeKind.Connector)destPin=0;if(dest is null&&destPin!=0){message.Text=$"Pin {i+1}: scegli la destinazione.";return;}if(dest is not null&&dest.Kind==NodeKind.Connector&&!usedDestinations.Add($"{dest.Id}:{destPin}")){message.Text=$"Pin {i+1}: la destinazione {dest.Name}/{destPin} è già usata in questa spina.";return;}
 // Splice rows need a distance. A comma is accepted as the decimal mark, so "12,5" reads as 12.5,
 // and the value must be finite and between 0 and 1000000.
 double? spliceDistance=null;if(dest?.Kind==NodeKind.Splice){if(!double.TryParse((item.spliceDistance.Text??"").Trim().Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out var distance)||!double.IsFinite(distance)||distance<0||distance>1000000){message.Text=$"Pin {i+1}: inserisci la DISTANZA SPLICE in mm (>= 0).";return;}spliceDistance=distance;}
 // Unassigned pins are saved with empty colour, AWG, material and notes. For the others, a missing
 // selection falls back to "Bianco", "20" or "Rame stagnato".
 pins.Add(new ConnectorPin{Number=i+1,Function=item.f.SelectedItem?.ToString()??"NON ASSEGNATO",Color=unassigned?"":item.c.SelectedItem?.ToString()??"Bianco",Awg=unassigned?"":item.a.SelectedItem?.ToString()??"20",Material=unassigned?"":item.m.SelectedItem?.ToString()??"Rame stagnato",Destination=dest?.Name??"",DestinationPin=destPin,Notes=unassigned?"":item.note.Text??"",SpliceDistanceMm=spliceDistance});}
// Ricostruisce i fili partendo dalla versione originale, senza creare duplicati dopo più salvataggi.
string oldName=node.Name;
// Keeps only wires that touch neither end of this connector under its old name; this connector's
// wires are rebuilt from the rows below.
var wires=project.Wires.Where(w=>!w.FromConnector.Equals(oldName,StringComparison.OrdinalIgnoreCase)&&!w.ToConnector.Equals(oldName,StringComparison.OrdinalIgnoreCase)).ToList();
// Only connector destinations (pin above 0) are checked, and saving stops if a kept wire already
// uses that far pin. Terminals and splices use pin 0, so they can take many wires.
foreach(var pin in pins.Where(x=>!string.IsNullOrWhiteSpace(x.Destination)&&x.DestinationPin>0)){var collision=wires.FirstOrDefault(w=>w.FromConnector.Equals(pin.Destination,StringComparison.OrdinalIgnoreCase)&&w.FromPin==pin.DestinationPin||w.ToConnector.Equals(pin.Destination,StringComparison.OrdinalIgnoreCase)&&w.ToPin==pin.DestinationPin);if(collision is not null){message.Text=$"CONFLITTO: {pin.Destination}/{pin.DestinationPin} è già occupato dal filo {collision.Id}. Per una giunzione multipla servirà una funzione dedicata.";return;}}
before();
// Gli errori di validazione tornano PRIMA della push nello storico, così un tentativo fallito non impegna l'undo.
// A far pin that stays linked to this connector keeps its function.
foreach(var old in destinations.Where(n=>n.Kind==NodeKind.Connector))foreach(var pin in old.Pins)if(pin.Destination.Equals(oldName,StringComparison.OrdinalIgnoreCase)){pin.Destination="";pin.DestinationPin=0;if(!pins.Any(x=>x.Destination.Equals(old.Name,StringComparison.OrdinalIgnoreCase)&&x.DestinationPin==pin.Number))pin.Function="NON ASSEGNATO";pin.Color="";pin.Awg="";pin.Material="";pin.Notes="";}
// The project's wire list is replaced by the kept wires. oldWires keeps the full list so the ids,
// routes and cross-sections of this connector's former wires can be reused.
node.Name=id;node.ConnectorPart=model.Text??"";node.PinCount=pins.Count;node.Pins=pins;var oldWires=project.Wires.ToList();project.Wires=wires;
// Starts with the ids taken by kept wires, and each id assigned below is added, so reused and new
// ids never clash.
var used=project.Wires.Select(w=>w.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
// Terminal and splice pins have a destination but pin 0, so they also get a wire here.
foreach(var pin in pins.Where(x=>!string.IsNullOrWhiteSpace(x.Destination))){var dest=destinations.First(n=>n.Name.Equals(pin.Destination,StringComparison.OrdinalIgnoreCase));
// A former wire with the same two ends and pins, in either direction, gives back its id,
// direction, extra length, route mode and route segments.
var oldWire=oldWires.FirstOrDefault(w=>w.FromConnector.Equals(oldName,StringComparison.OrdinalIgnoreCase)&&w.FromPin==pin.Number&&w.ToConnector.Equals(dest.Name,StringComparison.OrdinalIgnoreCase)&&w.ToPin==pin.DestinationPin||w.ToConnector.Equals(oldName,StringComparison.OrdinalIgnoreCase)&&w.ToPin==pin.Number&&w.FromConnector.Equals(dest.Name,StringComparison.OrdinalIgnoreCase)&&w.FromPin==pin.DestinationPin);
// Any former wire on this pin counts here, even one to another destination; only its cross-section
// is reused.
var previousWire=oldWires.FirstOrDefault(w=>w.FromConnector.Equals(oldName,StringComparison.OrdinalIgnoreCase)&&w.FromPin==pin.Number||w.ToConnector.Equals(oldName,StringComparison.OrdinalIgnoreCase)&&w.ToPin==pin.Number);
// A reused wire that ended at this connector keeps that direction, with the far end as From.
bool wasToEnd=oldWire is not null&&oldWire.ToConnector.Equals(oldName,StringComparison.OrdinalIgnoreCase)&&oldWire.ToPin==pin.Number;
// The id is reused unless already taken. The cross-section stays the previous wire's while the AWG
// equals the one first shown; otherwise it follows 0.012668·92^((36−n)/19.5) mm², so AWG 20 gives
// about 0.5176 and AWG 18 about 0.8231, and a non-numeric AWG gives 0.5. New wires take the
// project's working allowance as extra length.
var created=new HarnessWire{Id=oldWire is not null&&!used.Contains(oldWire.Id)?oldWire.Id:NewWireId(project,used),FromConnector=wasToEnd?dest.Name:id,FromPin=wasToEnd?pin.DestinationPin:pin.Number,ToConnector=wasToEnd?id:dest.Name,ToPin=wasToEnd?pin.Number:pin.DestinationPin,Color=pin.Color,Notes=pin.Notes,ExtraLengthMm=oldWire?.ExtraLengthMm??project.WorkingAllowanceMm,RouteMode=oldWire?.RouteMode??"Automatico",RouteSegmentIds=oldWire?.RouteSegmentIds?.ToList()??[],SpliceDistanceMm=dest.Kind==NodeKind.Splice?pin.SpliceDistanceMm:null,SectionMm2=previousWire is not null&&initialAwgs.GetValueOrDefault(pin.Number)==pin.Awg?previousWire.SectionMm2:(int.TryParse(pin.Awg,out int awgValue)?Math.Round(0.012668*Math.Pow(92,(36-awgValue)/19.5),4):0.5)};used.Add(created.Id);project.Wires.Add(created);
// For a connector destination, the far pin is created if missing and set to point back here, with
// this pin's colour, AWG, material and notes. Its function is only filled in when it was
// unassigned. refresh then runs and the window closes.
if(dest.Kind==NodeKind.Connector){var destinationPin=dest.Pins.FirstOrDefault(x=>x.Number==pin.DestinationPin);if(destinationPin is null){destinationPin=new ConnectorPin{Number=pin.DestinationPin};dest.Pins.Add(destinationPin);}destinationPin.Destination=id;destinationPin.DestinationPin=pin.Number;destinationPin.Color=pin.Color;destinationPin.Awg=pin.Awg;destinationPin.Material=pin.Material;destinationPin.Notes=pin.Notes;if(destinationPin.Function=="NON ASSEGNATO")destinationPin.Function=pin.Function;}}refresh();Close();
}}
