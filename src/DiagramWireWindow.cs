/*
 * Collects a new wire between two connector pins and returns it as a DiagramConnectionDraft when
 * closed, or null on cancel. Only connector nodes are offered, and each pin list holds only the
 * pins DiagramAuthoring reports as unoccupied, reloaded whenever its node changes. Save checks the
 * pins through DiagramAuthoring.ValidateConnection and requires a positive section before closing;
 * any failure is shown in the message line and the window stays open.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace ValmeLix;

public sealed class DiagramWireWindow:Window
{
 private readonly Models.HarnessProject _project;
 private readonly ComboBox _from,_to,_fromPin,_toPin,_color,_function,_material;private readonly NumericUpDown _section,_extra;private readonly TextBox _notes;private readonly TextBlock _message;
 /// <summary>
 /// Wraps a node so the combo box shows its name and connector part.
 /// </summary>
 private sealed record NodeChoice(Models.HarnessNode Node){public override string ToString()=>Node.Name+" · "+Node.ConnectorPart;}
 private static ComboBox Choice(string[] options){return new ComboBox{ItemsSource=options,SelectedIndex=0,MinWidth=170};}
 public DiagramWireWindow(Models.HarnessProject project,Models.HarnessNode? from=null,int fromPin=0,Models.HarnessNode? to=null,int toPin=0)
 {
  _project=project;Title="SOLTABEX | Collega pin — nuovo filo";Width=700;Height=640;MinWidth=620;MinHeight=480;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  _from=new ComboBox{MinWidth=200};_to=new ComboBox{MinWidth=200};_fromPin=new ComboBox{MinWidth=100};_toPin=new ComboBox{MinWidth=100};
  _color=Choice(new[]{"Bianco","Nero","Rosso","Blu","Verde","Giallo","Arancione","Grigio","Marrone","Viola","Rosa","Bianco/Nero","Bianco/Rosso"});
  _function=Choice(new[]{"SEGNALE","GND","SENSOR GND","+5V REF","+12V","CAN H","CAN L","INJ","IGN","SCHERMO","ALTRO"});
  _material=Choice(new[]{"Rame stagnato","Rame argentato","Rame nudo","Altro"});
  _section=new NumericUpDown{Minimum=.01m,Maximum=100,Increment=.05m,Value=.5m,FormatString="0.##"};
  // Starts from the project's working allowance, clamped so the initial value fits the control's 0
  // to 1000000 range.
  _extra=new NumericUpDown{Minimum=0,Maximum=1000000,Increment=10,FormatString="0.##",Value=(decimal)Math.Clamp(project.WorkingAllowanceMm,0,1000000)};
  _notes=new TextBox{Watermark="Descrizione / circuito"};_message=new TextBlock{Foreground=Brushes.DarkRed,TextWrapping=TextWrapping.Wrap};
  var nodes=project.Nodes.Where(n=>n.Kind==Models.NodeKind.Connector).Select(n=>new NodeChoice(n)).ToArray();_from.ItemsSource=nodes;_to.ItemsSource=nodes;
  // Pins are numbered 1 to PinCount; no node gives an empty list, and the selection is cleared on
  // every reload so a pin from the previous node never carries over.
  void LoadPins(ComboBox node,ComboBox pins){var plug=(node.SelectedItem as NodeChoice)?.Node;pins.ItemsSource=plug==null?Array.Empty<int>():Enumerable.Range(1,plug.PinCount).Where(pin=>DiagramAuthoring.OccupyingWire(project,plug,pin)==null).ToArray();pins.SelectedIndex=-1;}
  // Handlers are attached before the initial node selections below, so selecting a node already
  // fills its pin list.
  _from.SelectionChanged+=(_,_)=>LoadPins(_from,_fromPin);_to.SelectionChanged+=(_,_)=>LoadPins(_to,_toPin);
  _from.SelectedItem=nodes.FirstOrDefault(n=>ReferenceEquals(n.Node,from));_to.SelectedItem=nodes.FirstOrDefault(n=>ReferenceEquals(n.Node,to));
  // Zero means no pin was requested; a given pin is applied only after the node selection has
  // filled its list.
  if(fromPin>0)_fromPin.SelectedItem=fromPin;if(toPin>0)_toPin.SelectedItem=toPin;
  var root=new StackPanel{Margin=new Thickness(20),Spacing=12};
  // Adds a bold label followed by its controls in a wrapping row, each with a right margin of 10.
  void field(string label,params Control[] controls){var panel=new WrapPanel();foreach(var c in controls){c.Margin=new Thickness(0,0,10,0);panel.Children.Add(c);}root.Children.Add(new TextBlock{Text=label,FontWeight=FontWeight.SemiBold});root.Children.Add(panel);}
  root.Children.Add(new TextBlock{Text="COLLEGAMENTO ELETTRICO",FontSize=21,FontWeight=FontWeight.Bold});
  root.Children.Add(new TextBlock{Text="Scegli i due pin e i dati del filo. Il percorso dello schema viene tracciato automaticamente.",TextWrapping=TextWrapping.Wrap});
  field("Da spina / pin libero",_from,_fromPin);field("A spina / pin libero",_to,_toPin);field("Funzione e colore",_function,_color);field("Sezione (mm²) e materiale",_section,_material);field("Riserva di lavorazione (mm)",_extra);
  root.Children.Add(_notes);root.Children.Add(_message);root.Children.Add(new TextBlock{Text="La lunghezza fisica sarà calcolabile dopo aver collegato il fascio nella pagina 01.",Foreground=Brushes.DimGray,TextWrapping=TextWrapping.Wrap});
  var actions=new StackPanel{Orientation=Avalonia.Layout.Orientation.Horizontal,Spacing=10};var save=new Button{Name="CreateDiagramWire",Content="CREA FILO",Padding=new Thickness(18,8)};save.Click+=(_,_)=>Save();var cancel=new Button{Content="ANNULLA",Padding=new Thickness(18,8)};cancel.Click+=(_,_)=>Close(null);actions.Children.Add(save);actions.Children.Add(cancel);root.Children.Add(actions);
  Content=new ScrollViewer{Content=root};
 }
 private void Save()
 {
  // Missing selections become an empty id or pin 0 rather than null, and the text choices fall
  // back to each list's first option.
  var draft=new DiagramConnectionDraft{FromId=(_from.SelectedItem as NodeChoice)?.Node.Id??"",FromPin=_fromPin.SelectedItem is int a?a:0,ToId=(_to.SelectedItem as NodeChoice)?.Node.Id??"",ToPin=_toPin.SelectedItem is int b?b:0,Color=_color.SelectedItem?.ToString()??"Bianco",Function=_function.SelectedItem?.ToString()??"SEGNALE",Material=_material.SelectedItem?.ToString()??"Rame stagnato",SectionMm2=(double)(_section.Value??0),ExtraLengthMm=(double)(_extra.Value??0),Notes=_notes.Text??""};
  var error=DiagramAuthoring.ValidateConnection(_project,draft.FromId,draft.FromPin,draft.ToId,draft.ToPin);if(error!=null){_message.Text=error;return;}
  if(draft.SectionMm2<=0){_message.Text="Imposta la sezione del filo.";return;}Close(draft);
 }
}
