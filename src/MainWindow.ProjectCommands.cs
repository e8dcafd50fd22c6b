/*
 * Handles the main window's project commands: placing connectors and wires on the wiring diagram,
 * creating and managing splice and terminal points, adding physical wires, refreshing every view,
 * and saving, opening and exporting the project. Most edits follow one order: check the input,
 * call BeforeEdit, change _project, then call RefreshViews to redraw the canvas, tabs, header and
 * status. Diagram edits also build a DiagramScene and save it into the project, both before and
 * after the change. _diagramDialogOpening and _savingProject stop a second dialog or a second save
 * from starting while one is still awaited.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using ValmeLix.Controls;
using ValmeLix.Models;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ValmeLix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Rejects non-connector items, and pin counts outside 1 to 256, before BeforeEdit runs, so a
    /// failed call records no history. After inserting, it selects the connector on the canvas and
    /// focuses it in the diagram view. The status message is set after RefreshViews, because
    /// RefreshViews overwrites the status text.
    /// </summary>
    private HarnessNode InsertDiagramConnector(ComponentCatalogItem item)
    {
        if (item.Category != "Connector" || item.Pins < 1 || item.Pins > 256)
            throw new InvalidOperationException("Numero di vie non definito per questa spina.");
        BeforeEdit();
        // Snapshot dello schema corrente prima di mostrare tutti i pin e inserire la spina.
        DiagramScene.Build(_project,_project.DiagramShowAllPins).Save(_project);
        // Turned on only after the snapshot, so the saved scene still uses the previous
        // pin-visibility setting.
        _project.DiagramShowAllPins=true;
        var node=DiagramAuthoring.AddConnector(_project,item);
        _canvas.SelectConnector(node);WiringDiagramView.FocusConnector(_project,node.Id);
        RefreshViews();
        _status.Text=node.Name+" · "+node.ConnectorPart+" inserita nelle pagine 01 e 02. Doppio clic per configurare il pinout.";
        return node;
    }
    /// <summary>
    /// Because this is async void, every exception is caught here and shown in the status bar. The
    /// flag stops a second dialog from opening while one is awaited. At least two connectors must
    /// exist. The optional endpoints prefill the dialog, and a null draft (the dialog was
    /// cancelled) commits nothing.
    /// </summary>
    private async void OpenDiagramWire(HarnessNode? from=null,int fromPin=0,HarnessNode? to=null,int toPin=0)
    {
        if(_diagramDialogOpening)return;
        if(_project.Nodes.Count(n=>n.Kind==NodeKind.Connector)<2){_status.Text="Inserisci almeno due spine con + SPINA.";return;}
        _diagramDialogOpening=true;
        try
        {
            var draft=await new DiagramWireWindow(_project,from,fromPin,to,toPin).ShowDialog<DiagramConnectionDraft?>(this);
            if(draft is not null)CommitDiagramConnection(draft);
        }
        catch(Exception ex){_status.Text="Collegamento: "+ex.Message;}
        finally{_diagramDialogOpening=false;}
    }
    /// <summary>
    /// The connection is validated before BeforeEdit, so a rejected draft leaves no history entry.
    /// The error text becomes the exception message, which OpenDiagramWire shows in the status bar.
    /// </summary>
    private HarnessWire CommitDiagramConnection(DiagramConnectionDraft draft)
    {
        var error=DiagramAuthoring.ValidateConnection(_project,draft.FromId,draft.FromPin,draft.ToId,draft.ToPin);
        if(error!=null)throw new InvalidOperationException(error);
        BeforeEdit();
        // Snapshot prima del nuovo filo; poi il comando aggiunge la connessione e lo schema viene ricostruito.
        DiagramScene.Build(_project,_project.DiagramShowAllPins).Save(_project);
        var wire=DiagramAuthoring.AddConnection(_project,draft);
        var scene=DiagramScene.Build(_project,_project.DiagramShowAllPins);
        // If the normal build leaves wires unrouted, a second build with the extra true flag is
        // tried. It is kept only when it leaves strictly fewer unrouted: 3 against 1 keeps the
        // second build, while 2 against 2 keeps the normal one.
        if(scene.Unrouted>0)
        {
            var spread=DiagramScene.Build(_project,_project.DiagramShowAllPins,null,true);
            if(spread.Unrouted<scene.Unrouted)scene=spread;
        }
        scene.Save(_project);
        WiringDiagramView.SelectWire(_project,wire.Id);
        RefreshViews();
        _status.Text=$"{wire.Id}: {wire.FromConnector}/{wire.FromPin} → {wire.ToConnector}/{wire.ToPin}. "+
            (scene.Unrouted==0?"Schema tracciato. Per la lunghezza fisica collega il fascio nella pagina 01.":"Sposta le spine per liberare le corsie mancanti.");
        return wire;
    }
    private static Avalonia.Media.IBrush WireBrush(string? name)
    {
        // Only the first token counts: the name is trimmed, lowercased and split on '/', '-' and
        // '+'. For example, "Rosso/Nero" gives "rosso", which is red. A null name gives an empty
        // key, and it falls to light grey like any name not listed.
        string key=(name ?? "").Trim().ToLowerInvariant().Split(['/','-','+'])[0].Trim();
        return key switch
        {
            "nero" or "black" => Brushes.Black,
            "white" or "bianco" => Brushes.White,
            "rosso" or "red" => Brushes.Red,
            "verde" or "green" => Brushes.Green,
            "blue" or "blu" => Brushes.Blue,
            "giallo" or "yellow" => Brushes.Yellow,
            "orange" or "arancione" => Brushes.Orange,
            "brown" or "marrone" => Brushes.SaddleBrown,
            "grey" or "gray" or "grigio" => Brushes.Gray,
            "viola" or "purple" => Brushes.Purple,
            "rosa" or "pink" => Brushes.Pink,
            "cyan" or "azzurro" => Brushes.Cyan,
            _ => Brushes.LightGray
        };
    }
    /// <summary>
    /// Shows a small swatch next to the colour name. A null colour shows a dash and the light grey
    /// fallback swatch.
    /// </summary>
    private static Control ColorCell(string? color)
    {
        var row=new StackPanel { Orientation=Avalonia.Layout.Orientation.Horizontal, Spacing=8, VerticalAlignment=VerticalAlignment.Center };
        row.Children.Add(new Border { Width=24, Height=16, Background=WireBrush(color), BorderBrush=Brushes.DimGray, BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(2) });
        row.Children.Add(new TextBlock { Text=color??"—", VerticalAlignment=VerticalAlignment.Center });
        return row;
    }
    private void ShowValidation()
    {
        var issues = HarnessAnalysis.Validate(_project);
        // The report replaces the content of tab 1. A later RefreshViews with four tabs puts the
        // wiring diagram back there.
        _tabs.SelectedIndex = 1;
        ((TabItem)_tabs.Items[1]!).Content = new ScrollViewer { Content=new StackPanel { Margin=new Thickness(24), Spacing=10, Children={ new TextBlock { Text="VERIFICA COLLEGAMENTI", FontWeight=FontWeight.Bold, FontSize=22}, new TextBlock{Text=issues.Count==0?"Nessuna anomalia rilevata dai controlli di base. Non sostituisce il collaudo del cablaggio.":string.Join("\n", issues.Select(x=>"⚠  "+x)), TextWrapping=TextWrapping.Wrap } } } };
        _status.Text = $"Verifica completata · anomalie: {issues.Count}";
    }
    /// <summary>
    /// Opens a modal dialog to create a splice or an external terminal. The project changes only if
    /// the dialog returns true and the name is accepted.
    /// </summary>
    private async Task AddElectricalPoint(NodeKind kind,ComponentCatalogItem? catalogItem=null)
    {
        string prefix=kind==NodeKind.Splice ? "SPL" : "TERM";
        // Counts up from 1 until no node matches MatchesNumberedName. That number becomes the
        // default splice name, padded to three digits.
        var state=new PointDialogState{prefix=prefix,number=1};while(_project.Nodes.Any(state.MatchesNumberedName)) state.number++;
        var dialog=state.dialog=new Window { Title=kind==NodeKind.Splice ? "Nuova giunzione SPLICE" : "Nuovo terminale esterno", Width=480, Height=360, WindowStartupLocation=WindowStartupLocation.CenterOwner };var name=new TextBox { Text=kind==NodeKind.Splice ? $"SPL{state.number:000}" : "GND_ENGINE" };var description=new TextBox { Text=kind==NodeKind.Splice ? "Distribuzione massa / alimentazione" : "Massa motore" };var hardware=new TextBox { Text=catalogItem?.Part??(kind==NodeKind.Splice ? "Giunzione crimpata (da specificare)" : "Capocorda M6 (da verificare)") };
        var stack=state.stack=new StackPanel { Margin=new Thickness(20), Spacing=9 };state.AddField("Identificativo UNIVOCO (es. GND_ENGINE, SPL001)",name);state.AddField("Descrizione",description);state.AddField("Hardware / metodo di terminazione",hardware);
        stack.Children.Add(new TextBlock { Text=kind==NodeKind.Splice ? "La SPLICE non appare nel Layout Drawing: assegna i fili e la distanza spina-giunzione dal CONNECTOR PINOUT EDITOR." : "Il terminale appare sul Layout Drawing. Collegalo con Disegna fascio per ottenere la lunghezza fisica del filo.", TextWrapping=TextWrapping.Wrap, Foreground=Brushes.DimGray });
        var buttons=new StackPanel { Orientation=Avalonia.Layout.Orientation.Horizontal, Spacing=12 };var create=new Button { Content="CREA PUNTO" };var cancel=new Button { Content="ANNULLA" };buttons.Children.Add(create);buttons.Children.Add(cancel);stack.Children.Add(buttons);
        dialog.Content=new ScrollViewer { Content=stack };cancel.Click += state.OnCancel;create.Click += state.OnConfirm;
        if(!await dialog.ShowDialog<bool>(this))return;
        // Rejects an empty name or one already used by a node, before any edit is recorded.
        var id=state.id=(name.Text??"").Trim();if(id.Length==0 || _project.Nodes.Any(state.MatchesId)){_status.Text="Nome vuoto o gia' utilizzato: punto NON creato.";return;}
        BeforeEdit();
        // Uses the selected node as the anchor, or else the first connector. With neither, the new
        // point goes at 320+130, 280+80, which is 450, 360.
        var anchor=_canvas.Selected as HarnessNode ?? _project.Nodes.FirstOrDefault(n=>n.Kind==NodeKind.Connector);
        var node=new HarnessNode { Name=id,Kind=kind,ElectricalDescription=description.Text??"",HardwareSpec=hardware.Text??"",PinCount=0,X=(anchor?.X??320)+130,Y=(anchor?.Y??280)+80 };
        // Only terminals are selected on the canvas; splices are added without selecting them.
        _project.Nodes.Add(node);if(kind!=NodeKind.Splice) _canvas.SelectConnector(node);
        RefreshViews();
        _status.Text=kind==NodeKind.Splice ? "Creata "+node.Name+". Assegna i pin e le distanze in mm dal PINOUT EDITOR." : "Creato "+node.Name+". Nella pagina 03 usa il nome e PIN 0. Controlla il percorso fisico.";
    }
    /// <summary>
    /// The list and the delete and close buttons are wired to PointListDialogState. Views are
    /// refreshed once after the dialog closes, whether or not anything was deleted.
    /// </summary>
    private async Task ManageElectricalPoints()
    {
        var dialog=new Window{Title="Terminali esterni e giunzioni",Width=620,Height=470,WindowStartupLocation=WindowStartupLocation.CenterOwner};
        var list=new ListBox{Height=270};
        var state=new PointListDialogState{list=list,owner=this,dialog=dialog};
        state.RefreshList();
        var panel=new StackPanel{Margin=new Thickness(18),Spacing=12};
        panel.Children.Add(new TextBlock{Text="PUNTI ELETTRICI / SPLICE",FontWeight=FontWeight.Bold,FontSize=18});
        panel.Children.Add(new TextBlock{Text="Le SPLICE sono giunzioni interne: non appaiono nel Layout Drawing. Distanza spina-giunzione nel PINOUT EDITOR.",TextWrapping=TextWrapping.Wrap});
        panel.Children.Add(list);
        var actions=new StackPanel{Orientation=Avalonia.Layout.Orientation.Horizontal,Spacing=8};
        var delete=new Button{Content="ELIMINA SELEZIONATO"};
        delete.Click += state.OnDelete;
        var close=new Button{Content="CHIUDI"};close.Click += state.OnClose;
        actions.Children.Add(delete);actions.Children.Add(close);panel.Children.Add(actions);
        dialog.Content=panel;await dialog.ShowDialog(this);RefreshViews();
    }
    private void AddWire()
    {
        // Finds the first free id from W001 upward, ignoring case. If W001 and w002 exist, the new
        // wire is W003.
        int i = 1; while (_project.Wires.Any(w => w.Id.Equals($"W{i:000}", StringComparison.OrdinalIgnoreCase))) i++;
        // The new wire's extra length starts at the project's working allowance. Its ends are left
        // unset.
        BeforeEdit();_project.Wires.Add(new HarnessWire { Id = $"W{i:000}", ExtraLengthMm = _project.WorkingAllowanceMm });_tabs.SelectedIndex = 2; RefreshViews();
        // A wire with no ends has no row in tab 03; the full wire list gives it its ends.
        _ = ShowPhysicalWires();
    }
    private void RefreshViews()
    {
        _canvas.InvalidateVisual();RefreshHarnessTabs();UpdateProjectHeader();
        // The selected tab is remembered because replacing tab content can move the selection. It
        // is set back afterwards.
        var selectedTab=_tabs.SelectedIndex;
        // The diagram tab and the document tab are rebuilt only when exactly four tabs exist.
        if(_tabs.Items.Count==4)
        {
            ((TabItem)_tabs.Items[1]!).Content=MakeWiringDiagram();RefreshDocumentTab();_tabs.SelectedIndex=selectedTab;
        }
        // Status always ends as the summary of counts, so callers that want their own message set
        // it after this call.
        _status.Text = $"{_project.Name} | {_project.HarnessName} | nodi: {_project.Nodes.Count} | tratti: {_project.Segments.Count} | fili: {_project.Wires.Count}";
    }
    private Task Save()=>SaveProject(false);private Task SaveAs()=>SaveProject(true);
    private async Task SaveProject(bool choosePath)
    {
        // A second save request is ignored while one is running. The finally block clears the flag
        // on every path, including a cancelled picker.
        if(_savingProject)return;
        _savingProject=true;string? temporaryPath=null;
        try
        {
            var targetPath=_filePath;
            // The picker appears for Save As or when the project has never been saved. It starts
            // in the current file's folder when that folder exists, and a failed folder lookup is
            // ignored.
            if(choosePath || targetPath==null)
            {
                IStorageFolder? folder=null;
                if(targetPath!=null)
                {
                    var parent=Path.GetDirectoryName(targetPath);
                    if(parent!=null && Directory.Exists(parent))
                    {
                        try{folder=await StorageProvider.TryGetFolderFromPathAsync(new Uri(parent));}catch{}
                    }
                }
                var file=await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title=choosePath?"Salva cablaggio con nome":"Salva cablaggio",
                    SuggestedFileName=ProjectFiles.SuggestedName(targetPath),
                    SuggestedStartLocation=folder,
                    DefaultExtension="fcmh",
                    FileTypeChoices=new[]{new FilePickerFileType("Progetto WELNEVIK Harness (*.fcmh)"){Patterns=new[]{"*.fcmh"}}},
                    ShowOverwritePrompt=true
                });
                if(file==null)return;
                targetPath=file.TryGetLocalPath();
            }
            // A picked file with no local path cannot be written, so the save stops here.
            if(targetPath==null){_status.Text="Seleziona un percorso locale.";return;}
            // The viewport and the active harness id are copied into the model so they are
            // serialized with it.
            _project.LayoutViewport=_canvas.GetViewport();Document.ActiveHarnessId=_project.HarnessId;
            temporaryPath=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(targetPath))!,
                ".welnevik-project-"+Guid.NewGuid().ToString("N")+".tmp");
            // Writes to a temporary file in the target's own folder, then moves it over the
            // target. If the write fails, the existing file is left untouched.
            await File.WriteAllTextAsync(temporaryPath,
                JsonSerializer.Serialize(Document,new JsonSerializerOptions{WriteIndented=true}));
            // Clearing temporaryPath after the move means the finally block deletes only a
            // leftover file from a failed save.
            File.Move(temporaryPath,targetPath,overwrite:true);temporaryPath=null;
            _filePath=targetPath;_status.Text="Salvato: "+targetPath;
        }
        catch(Exception ex){_status.Text="Errore salvataggio: "+ex.Message;}
        finally
        {
            if(temporaryPath!=null)try{File.Delete(temporaryPath);}catch{}
            _savingProject=false;
        }
    }
    private async Task Load()
    {
        try
        {
            // Lets the user pick one .fcmh or .json file. Cancelling or choosing a non-local file
            // returns without a message.
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title="Apri cablaggio",AllowMultiple=false,
                FileTypeFilter=new[]
                {
                    new FilePickerFileType("Progetti WELNEVIK (*.fcmh, *.json)"){Patterns=new[]{"*.fcmh","*.json"}},
                    new FilePickerFileType("Progetto WELNEVIK Harness (*.fcmh)"){Patterns=new[]{"*.fcmh"}},
                    new FilePickerFileType("Progetti precedenti (*.json)"){Patterns=new[]{"*.json"}}
                }
            });
            if (files.Count==0) return;
            var path = files[0].TryGetLocalPath();if (path==null) return;await OpenProjectFile(path);
        }
        catch (Exception ex) { _status.Text = "Errore apertura: " + ex.Message; }
    }
    private async Task OpenProjectFile(string path)
    {
        try
        {
            // A null result from deserializing is turned into an exception. Any error only updates
            // the status text and leaves the current document loaded.
            var loaded=JsonSerializer.Deserialize<HarnessProject>(await File.ReadAllTextAsync(path)) ?? throw new InvalidDataException("File non valido");
            // History is reset after SetDocument, so undo cannot go back to the previous project.
            SetDocument(loaded);_filePath=Path.GetFullPath(path);ResetHistory();HideStartupPage();RefreshViews();
        }
        catch(Exception ex){_status.Text="Errore apertura: "+ex.Message;}
    }
    private async Task ExportCsv()
    {
        try{
        var f = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { Title="Esporta Wiring List", SuggestedFileName="wiring-list.csv", DefaultExtension="csv" });
        var path = f?.TryGetLocalPath();if (path==null) return;
        // Writes one semicolon-separated row per wire after the header. Length is formatted with
        // up to two decimals, or N/D when Length returns null. Segment ids are joined with " > ",
        // and null fields become empty.
        var lines=new List<string>{"ID;FROM;FROM_PIN;TO;TO_PIN;COLORE;SEZIONE_MM2;EXTRA_MM;LUNGHEZZA_TOTALE_MM;MODALITA_PERCORSO;TRATTI_ID;STATO_PERCORSO"};lines.AddRange(_project.Wires.Select(w=>{var route=HarnessRouting.Resolve(_project,w);return string.Join(";",new object?[]{w.Id,w.FromConnector,w.FromPin,w.ToConnector,w.ToPin,w.Color,w.SectionMm2,w.ExtraLengthMm,HarnessAnalysis.Length(_project,w)?.ToString("0.##")??"N/D",w.RouteMode,string.Join(" > ",route.SegmentIds),route.Message}.Select(x=>x?.ToString()));}));
        await File.WriteAllLinesAsync(path, lines);_status.Text="Esportato: "+path;}catch(Exception ex){_status.Text="Errore esportazione: "+ex.Message;}
    }

    /// <summary>
    /// Keeps the cached workbook only while it still contains _project among its sections.
    /// Otherwise _project itself becomes the document, and only that project is serialized on save.
    /// </summary>
    private HarnessProject Document{get{if(_document==null||!ValmeLix.Models.HarnessWorkbook.Sections(_document).Contains(_project)) _document=_project;return _document;}}
}
