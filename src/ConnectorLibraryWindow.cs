/*
 * Builds and maintains an on-disk library of connector images, one folder per entry under Root,
 * named by a key whose prefix (STL_, STEP_ or IMG_) marks where it came from. Import copies a
 * STEP, STL or ZIP into a temporary folder and renders six side views, plus technical views for
 * STEP. Save hashes the source to form the key, then writes the views, an oriented SIDE.png,
 * PINOUT.png and an info.json holding part data and orientation. Selecting a saved entry reads
 * info.json back into the controls and restores missing views in the background, while ApplyViews
 * rewrites the chosen images and info.json in place. Closing with a key hands it to the caller;
 * the temporary folder is deleted when the window closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System.IO.Compression;
using System.Text.Json;
using System.Security.Cryptography;

namespace ValmeLix;

public sealed class ConnectorLibraryWindow : Window
{
	private readonly TextBlock _info;
	private readonly TextBox _part;
	private readonly NumericUpDown _unitFactor;
	private readonly TextBlock _dimensions;
	private readonly NumericUpDown _pins;
	/// <summary>
	/// _layout and _pinout list the same six axis directions, and their SelectedIndex (0 to 5)
	/// indexes straight into the six-entry view arrays; _saved holds SavedConnector items.
	/// </summary>
	private readonly ComboBox _layout, _pinout, _saved;
	private readonly Button _deleteSaved;
	/// <summary>
	/// True while LoadSaved fills the controls, so the combo handlers still preview but do not
	/// enable APPLICA for changes the user did not make.
	/// </summary>
	private bool _loadingSaved;
	private readonly Button _turnLeft, _turnRight, _flipHorizontal, _flipVertical;
	private readonly Image _preview;
	private readonly TextBlock _orientationInfo;
	/// <summary>
	/// Wiring-view orientation: quarter turns kept in 0..3 by ChangeOrientation, plus mirror flags,
	/// applied by TransformPng when building SIDE.png and by RenderColor for COLOR.png.
	/// </summary>
	private int _layoutQuarterTurns;
	private bool _layoutFlipH, _layoutFlipV;
	/// <summary>
	/// Pinout orientation, kept the same way and applied to PINOUT.png.
	/// </summary>
	private int _pinQuarterTurns;
	private bool _pinFlipH, _pinFlipV;
	/// <summary>
	/// Decides which orientation set the rotate and flip buttons edit; every Preview call sets it,
	/// so the last image previewed wins.
	/// </summary>
	private bool _previewingPinout;
	private readonly Button _import, _store, _insert, _apply, _refreshStyle, _materials;
	private readonly TextBox _manufacturer, _family;
	/// <summary>
	/// _renders holds six view PNG paths, in the temp folder after an import or the library folder
	/// after a load, and is null when no full set exists; _technical is the STEP-only technical
	/// set, null for STL or when any file is missing.
	/// </summary>
	private string[]? _renders, _technical;
	private bool _step;
	/// <summary>
	/// _source is the model file: the copy in _temp after an import, or original.step/original.stl
	/// in the library after a load. _temp is deleted at the next import and when the window closes.
	/// </summary>
	private string? _source, _temp;
	/// <summary>
	/// Null while an import is unsaved. The background restore methods compare against it so
	/// results for a connector no longer selected do not touch the UI.
	/// </summary>
	private string? _selectedKey;
	internal static string Root => Path.Combine(AppPaths.DataRoot, "ConnectorLibrary");
	public static string AssetPath(string key) => Path.Combine(Root, key, "SIDE.png");
	public static string ColorAssetPath(string key) => Path.Combine(Root, key, "COLOR.png");
	/// <summary>
	/// Ordinal prefix check, so it is case-sensitive: "step_..." is not a local asset.
	/// </summary>
	public static bool IsLocalAsset(string key) => key.StartsWith("STL_", StringComparison.Ordinal) || key.StartsWith("STEP_", StringComparison.Ordinal) || key.StartsWith("IMG_", StringComparison.Ordinal);

	/// <summary>
	/// Missing info.json, missing properties and any read or parse error all give (-0.5, 0). A
	/// non-numeric value makes GetDouble throw and lands in the same catch. Each coordinate is
	/// clamped to [-0.5, 0.5], so an exitX of 0.8 comes back as 0.5.
	/// </summary>
	public static (double X, double Y) GetAnchorDefaults(string key)
	{
		try
		{
			var file = Path.Combine(Root, key, "info.json");
			if (!File.Exists(file)) return (-.5, 0);
			using var doc = JsonDocument.Parse(File.ReadAllText(file));
			var r = doc.RootElement;
			var x = r.TryGetProperty("exitX", out var vx) ? vx.GetDouble() : -.5;
			var y = r.TryGetProperty("exitY", out var vy) ? vy.GetDouble() : 0;
			return (Math.Clamp(x, -.5, .5), Math.Clamp(y, -.5, .5));
		}
		catch { return (-.5, 0); }
	}

	/// <summary>
	/// Acts only on local-asset keys whose info.json already exists. Parsing as a JsonNode keeps
	/// every other property and rewrites only exitX/exitY, clamped like GetAnchorDefaults. Parse or
	/// IO errors are not caught here and reach the caller.
	/// </summary>
	public static void SaveAnchorDefaults(string key, double x, double y)
	{
		if (string.IsNullOrWhiteSpace(key) || !IsLocalAsset(key)) return;
		var file = Path.Combine(Root, key, "info.json");
		if (!File.Exists(file)) return;
		var node = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(file))?.AsObject();
		if (node is null) return;
		node["exitX"] = Math.Clamp(x, -.5, .5);
		node["exitY"] = Math.Clamp(y, -.5, .5);
		File.WriteAllText(file, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
	}
	public ConnectorLibraryWindow()
	{
		// Starting values for the controls: a scale of 1 STL unit to 1 mm and two pins.
		var unitMm = 1d;
		var pinCount = 2;
		Title = "FC QUAMERIA | Libreria connettori e immagini a colori"; Width = 1060; Height = 780; MinWidth = 960; MinHeight = 640; WindowStartupLocation = WindowStartupLocation.CenterOwner;
		var main = new StackPanel { Margin = new Thickness(20), Spacing = 12 };
		main.Children.Add(new TextBlock { Text = "LIBRERIA SPINE — CAD E COLORI", FontSize = 23, FontWeight = Avalonia.Media.FontWeight.Bold });
		main.Children.Add(new TextBlock { Text = "Importa modelli STEP/STL oppure immagini a colori PNG, JPG e WebP. Puoi aggiungere una foto anche a una spina CAD già presente.", TextWrapping = Avalonia.Media.TextWrapping.Wrap });
		_part = new TextBox { Watermark = "Codice prodotto", Width = 210 };_saved = new ComboBox { Width = 440 };_deleteSaved = new Button { Content = "ELIMINA SPINA", IsEnabled = false };
		// The STL unit factor is bounded to 0.001..1000. It is stored as modelUnitScale and locked
		// to 1 for STEP imports.
		_unitFactor = new NumericUpDown { Value = (decimal)unitMm, Minimum = .001m, Maximum = 1000, Width = 125, FormatString = "0.###", Increment = .1m };
		_dimensions = new TextBlock { Text = "STL: unità da verificare.", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
		_info = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
		main.Children.Add(new TextBlock { Text = "Connettori già importati" });
		// LoadSaved also runs when the selection is cleared; it then only disables delete and
		// returns.
		_saved.SelectionChanged += (_, _) => LoadSaved(); _deleteSaved.Click += async (_, _) => await DeleteSavedAsync();
		var savedRow=new StackPanel { Orientation=Orientation.Horizontal, Spacing=10, Children={_saved,_deleteSaved} };
		main.Children.Add(savedRow);
		// Import and LoadSaved default the wiring view to index 2 and the pinout view to index 4.
		_pins=new NumericUpDown{Value=pinCount,Minimum=1,Maximum=256,Width=125,MinWidth=125,HorizontalAlignment=HorizontalAlignment.Left,FormatString="0",Increment=1};_layout=new ComboBox{ItemsSource=new[]{"+X","-X","+Y","-Y","+Z","-Z"},Width=90};_pinout=new ComboBox{ItemsSource=new[]{"+X","-X","+Y","-Y","+Z","-Z"},Width=90};
		_manufacturer=new TextBox{Watermark="Costruttore (es. TE)",Width=155};
		_family=new TextBox{Watermark="Famiglia (es. JPT)",Width=135};
		_turnLeft=new Button{Content="↶ 90°"};_turnRight=new Button{Content="↷ 90°"};_flipHorizontal=new Button{Content="Ribalta ↔"};_flipVertical=new Button{Content="Ribalta ↕"};
		_orientationInfo=new TextBlock{Text="Orientamento vista cablaggio"};
		_import = new Button { Content = "IMPORTA STEP / STL" }; _store = new Button { Content = "SALVA IN LIBRERIA", IsEnabled = false }; _insert = new Button { Content = "INSERISCI NEL DISEGNO", IsEnabled = false };_apply=new Button{Content="APPLICA VISTE ALLA SPINA",IsEnabled=false};_refreshStyle=new Button{Content="RIGENERA IN NERO",IsEnabled=false};_materials=new Button{Content="COLORI DEL MODELLO",Name="EditCadMaterials",IsEnabled=false};
		var buttons = new WrapPanel { Orientation = Orientation.Horizontal }; _import.Click += async (_, _) => await Import(); _store.Click += (_, _) => Save(); _apply.Click += (_, _) => ApplyViews();_refreshStyle.Click+=async(_,_)=>await RegenerateStyle();
		// Closing with the key makes it the dialog result. The button stays disabled until a
		// library entry is saved or selected.
		_insert.Click += (_, _) => { if (_selectedKey != null) Close(_selectedKey); };
		// Null as the result tells the caller nothing was chosen.
		buttons.Children.Add(_import); buttons.Children.Add(_store); buttons.Children.Add(_apply);buttons.Children.Add(_insert); var close = new Button { Content = "Chiudi" }; close.Click += (_, _) => Close(null); buttons.Children.Add(close); main.Children.Add(buttons);
		foreach(var c in buttons.Children)c.Margin=new Thickness(0,0,8,8);
		var colorArea=new StackPanel{Orientation=Orientation.Horizontal,Spacing=10};
		var addColor=new Button{Content="+ SPINA A COLORI"};addColor.Click+=async(_,_)=>await OpenColorImage(false);
		var editColor=new Button{Content="GRAFICA A COLORI DELLA SPINA"};editColor.Click+=async(_,_)=>await OpenColorImage(true);
		colorArea.Children.Add(addColor);colorArea.Children.Add(editColor);main.Children.Add(colorArea);
		var cadTools=new StackPanel{Orientation=Orientation.Horizontal,Spacing=10};cadTools.Children.Add(_refreshStyle);cadTools.Children.Add(_materials);main.Children.Add(cadTools);
		_materials.Click+=async(_,_)=>await EditCadMaterials();
		main.Children.Add(_info);

		var codeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
		codeRow.Children.Add(new TextBlock { Text = "Codice", VerticalAlignment = VerticalAlignment.Center }); codeRow.Children.Add(_part);
		codeRow.Children.Add(new TextBlock { Text = "Vie", VerticalAlignment = VerticalAlignment.Center }); codeRow.Children.Add(_pins); main.Children.Add(codeRow);
		var makerRow=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};
		makerRow.Children.Add(new TextBlock{Text="Costruttore",VerticalAlignment=VerticalAlignment.Center});makerRow.Children.Add(_manufacturer);makerRow.Children.Add(new TextBlock{Text="Famiglia",VerticalAlignment=VerticalAlignment.Center});makerRow.Children.Add(_family);main.Children.Add(makerRow);
		var unitRow=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};
		unitRow.Children.Add(new TextBlock{Text="Unità STL → mm",VerticalAlignment=VerticalAlignment.Center});unitRow.Children.Add(_unitFactor);main.Children.Add(unitRow);
		main.Children.Add(_dimensions);

		var layoutRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
		// A wiring change previews the wiring image and a pinout change previews the pinout, which
		// also moves the orientation buttons to that set. APPLICA is enabled only for a saved
		// entry, never during LoadSaved.
		layoutRow.Children.Add(new TextBlock { Text = "Vista cablaggio", VerticalAlignment = VerticalAlignment.Center }); layoutRow.Children.Add(_layout);_layout.SelectionChanged+=(_,_)=>{Preview();if(!_loadingSaved&&_selectedKey!=null)_apply.IsEnabled=true;};_pinout.SelectionChanged+=(_,_)=>{Preview(true);if(!_loadingSaved&&_selectedKey!=null)_apply.IsEnabled=true;}; main.Children.Add(layoutRow);
		// The pinout view sits beside the wiring view; choosing it previews the pinout, whose orientation the buttons then edit.
		layoutRow.Children.Add(new TextBlock { Text = "Vista pinout", VerticalAlignment = VerticalAlignment.Center }); layoutRow.Children.Add(_pinout);
		var orientationRow=new StackPanel{Orientation=Orientation.Horizontal,Spacing=7};
		orientationRow.Children.Add(_orientationInfo);orientationRow.Children.Add(_turnLeft);orientationRow.Children.Add(_turnRight);orientationRow.Children.Add(_flipHorizontal);orientationRow.Children.Add(_flipVertical);
		// Turns of -1 or +1 with a null flip rotate; 0 with true or false toggles the horizontal
		// or the vertical mirror.
		_turnLeft.Click+=(_,_)=>ChangeOrientation(-1,null);_turnRight.Click+=(_,_)=>ChangeOrientation(1,null);_flipHorizontal.Click+=(_,_)=>ChangeOrientation(0,true);_flipVertical.Click+=(_,_)=>ChangeOrientation(0,false);
		main.Children.Add(orientationRow);
		main.Children.Add(new TextBlock { Text = "IMPORTANTE: conferma orientamento, numero di vie e numerazione dei pin sulla documentazione ufficiale. La numerazione si modifica nel Pinout Editor.", TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Avalonia.Media.Brushes.DimGray });
		// The scrolling form takes the remaining width and the preview gets a fixed 370 column.
		var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,370") };
		layout.Children.Add(new ScrollViewer { Content = main } );
		var preview = new StackPanel { Margin = new Thickness(0, 22, 20, 20), Spacing = 12 };
		preview.Children.Add(new TextBlock { Text = "ANTEPRIMA DEL MODELLO", FontSize = 19, FontWeight = Avalonia.Media.FontWeight.Bold });
		_preview = new Image { Name="CadModelPreview", Stretch = Avalonia.Media.Stretch.Uniform, Height = 350 };
		preview.Children.Add(new Border { Padding = new Thickness(12), Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#EEF1F4"), 1), Child = _preview });
		preview.Children.Add(new TextBlock { Text = "La vista resta visibile mentre scegli orientamento, colori e dati della spina. Il PNG trasparente viene creato e salvato dal programma.", TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Avalonia.Media.Brushes.DimGray });
		Grid.SetColumn(preview, 1); layout.Children.Add(preview);
		Content = layout;
		// The temp import folder is deleted on close; errors such as files still in use are
		// ignored.
		RefreshSaved(); Closed += (_, _) => { try { if (_temp != null) Directory.Delete(_temp, true); } catch { } };
	}

	/// <summary>
	/// Editing needs a selected entry. Any non-null key returned by the image window closes this
	/// window with it, the same as INSERISCI.
	/// </summary>
	private async Task OpenColorImage(bool edit)
	{
		if(edit && _selectedKey==null){_info.Text="Seleziona prima una spina dalla libreria.";return;}
		var result=await new ConnectorImageWindow(edit?_selectedKey:null).ShowDialog<string>(this);
		if(result!=null)Close(result);
	}
	/// <summary>
	/// Lists only folders that contain SIDE.png. If info.json is missing or unreadable the label
	/// falls back to the key; otherwise it joins manufacturer, family, part and pin count. The list
	/// is sorted by label.
	/// </summary>
	private void RefreshSaved()
	{
		Directory.CreateDirectory(Root);
		var items = new List<SavedConnector>();
		foreach (var dir in Directory.GetDirectories(Root))
		{
			var key = Path.GetFileName(dir);
			if (key != null && File.Exists(AssetPath(key)))
			{
				var label = key;
				try
				{
					using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "info.json")));
					// This continue skips items.Add, so Boot, Backshell and Cover entries never
					// appear in this list.
					if (doc.RootElement.TryGetProperty("category", out var category) && category.GetString() is "Boot" or "Backshell" or "Cover") continue;
					var part = doc.RootElement.TryGetProperty("part", out var p) ? p.GetString() ?? key : key;
					var family=doc.RootElement.TryGetProperty("family",out var f)?f.GetString()??"":"";
					var maker=doc.RootElement.TryGetProperty("manufacturer",out var m)?m.GetString()??"":"";
					var pins = doc.RootElement.TryGetProperty("pins", out var pi) ? pi.GetInt32() : 0;
					// Empty maker and family give "  | P1 | 4 vie", which Trim turns into "| P1 |
					// 4 vie".
					label = $"{maker} {family} | {part} | {pins} vie".Trim();
				}
				catch { }
				items.Add(new SavedConnector(key, label));
			}
		}
		// The ComboBox shows each item through SavedConnector.ToString, which returns Label.
		_saved.ItemsSource = items.OrderBy(x => x.Label).ToArray();
	}

	/// <summary>
	/// Asks for confirmation, then moves the entry folder into ConnectorLibrary_Deleted beside Root
	/// instead of deleting it. The millisecond timestamp prefix keeps repeated deletions of the
	/// same key from colliding.
	/// </summary>
	private async Task DeleteSavedAsync()
	{
		if(_saved.SelectedItem is not SavedConnector saved)return;
		var confirm=new Window{Title="FC QUAMERIA | Conferma eliminazione",Width=510,Height=245,CanResize=false,WindowStartupLocation=WindowStartupLocation.CenterOwner};
		var panel=new StackPanel{Margin=new Thickness(22),Spacing=16};
		panel.Children.Add(new TextBlock{Text="Eliminare dalla libreria il connettore?\n\n"+saved.Label,TextWrapping=Avalonia.Media.TextWrapping.Wrap,FontWeight=Avalonia.Media.FontWeight.SemiBold});
		panel.Children.Add(new TextBlock{Text="Attenzione: i progetti gia' salvati che utilizzano questa spina potrebbero perdere le immagini. I dati saranno conservati in un archivio di recupero.",TextWrapping=Avalonia.Media.TextWrapping.Wrap,Foreground=Avalonia.Media.Brushes.DarkOrange});
		var buttons=new StackPanel{Orientation=Orientation.Horizontal,Spacing=12,HorizontalAlignment=HorizontalAlignment.Right};
		var cancel=new Button{Content="ANNULLA"};var delete=new Button{Content="ELIMINA DALLA LIBRERIA"};
		cancel.Click+=(_,_)=>confirm.Close(false);delete.Click+=(_,_)=>confirm.Close(true);
		buttons.Children.Add(cancel);buttons.Children.Add(delete);panel.Children.Add(buttons);confirm.Content=panel;
		// Only the delete button returns true; cancelling, or closing the dialog without a result,
		// leaves the library untouched.
		if(!await confirm.ShowDialog<bool>(this))return;
		try
		{
			var source=Path.Combine(Root,saved.Key);
			// A folder that is already gone ends the method without a message.
			if(!Directory.Exists(source))return;
			var archive=Path.Combine(Path.GetDirectoryName(Root)!,"ConnectorLibrary_Deleted");
			Directory.CreateDirectory(archive);
			var destination=Path.Combine(archive,DateTime.Now.ToString("yyyyMMdd_HHmmss_fff")+"_"+saved.Key);
			Directory.Move(source,destination);
			// Every reference to the moved folder is cleared so Insert, Apply or a later preview
			// cannot reach it.
			_selectedKey=null;_source=null;_renders=null;_technical=null;_preview.Source=null;
			_deleteSaved.IsEnabled=false;_insert.IsEnabled=false;_store.IsEnabled=false;_apply.IsEnabled=false;_refreshStyle.IsEnabled=false;_materials.IsEnabled=false;
			RefreshSaved();_saved.SelectedIndex=-1;
			_info.Text="Spina rimossa dalla libreria. Copia di recupero: "+destination;
		}
		catch(Exception ex){_info.Text="Eliminazione non riuscita: "+ex.Message;Program.LogCrash("Connector library delete",ex);}
	}
	/// <summary>
	/// IMG_ entries are colour images only, so orientation and unit controls are disabled and the
	/// preview shows COLOR.png, or SIDE.png if it is missing. CAD entries locate their original
	/// model, collect views, start a background restore when the set is incomplete, then load
	/// info.json into the fields and orientation state.
	/// </summary>
	private void LoadSaved()
	{
		// Disabled first so every early return leaves the materials button off.
		_materials.IsEnabled=false;
		_deleteSaved.IsEnabled=_saved.SelectedItem is SavedConnector;
		if(_saved.SelectedItem is not SavedConnector selected)return;
		var key=selected.Key;
		var image=AssetPath(key);if(!File.Exists(image))return;
		var imported=key.StartsWith("IMG_",StringComparison.Ordinal);
		_layout.IsEnabled=_pinout.IsEnabled=!imported;_turnLeft.IsEnabled=_turnRight.IsEnabled=_flipHorizontal.IsEnabled=_flipVertical.IsEnabled=!imported;_unitFactor.IsEnabled=!imported;
		if(imported)
		{
			_selectedKey=key;_source=null;_renders=_technical=null;_insert.IsEnabled=true;_store.IsEnabled=_apply.IsEnabled=_refreshStyle.IsEnabled=false;
			try
			{
				using var doc=JsonDocument.Parse(File.ReadAllText(Path.Combine(Root,key,"info.json")));var r=doc.RootElement;
				_part.Text=r.GetProperty("part").GetString();_pins.Value=r.GetProperty("pins").GetInt32();
				_manufacturer.Text=r.TryGetProperty("manufacturer",out var mk)?mk.GetString():"";_family.Text=r.TryGetProperty("family",out var fm)?fm.GetString():"";
				_preview.Source=new Avalonia.Media.Imaging.Bitmap(File.Exists(ColorAssetPath(key))?ColorAssetPath(key):image);
				_dimensions.Text="Immagine a colori. Dimensioni e orientamento in GRAFICA A COLORI DELLA SPINA.";_info.Text="Premi INSERISCI NEL DISEGNO oppure GRAFICA A COLORI DELLA SPINA per modificarla.";
			}
			catch(Exception ex){_info.Text="Immagine non disponibile: "+ex.Message;}
			return;
		}
		_loadingSaved=true;
		try
		{
			_preview.Source=null;_selectedKey=key;_insert.IsEnabled=true;_store.IsEnabled=_apply.IsEnabled=false;var folder=Path.Combine(Root,key);_materials.IsEnabled=File.Exists(Path.Combine(folder,"ColorMesh.fcm"))&&File.Exists(Path.Combine(folder,"cad_materials.json"));
			// An entry counts as STEP by its key prefix, compared case-insensitively, or by the
			// presence of original.step.
			_step=key.StartsWith("STEP_",StringComparison.OrdinalIgnoreCase)||File.Exists(Path.Combine(folder,"original.step"));
			_source=Path.Combine(folder,_step?"original.step":"original.stl");
			_materials.IsEnabled=File.Exists(Path.Combine(folder,"ColorMesh.fcm"))||(_step&&File.Exists(_source));
			_refreshStyle.IsEnabled=!_step&&File.Exists(_source);
			// Technical views are used only when all six exist. Otherwise a STEP pinout preview
			// falls back to the saved PINOUT.png.
			_technical=_step?Enumerable.Range(0,6).Select(i=>Path.Combine(folder,$"TECH_VIEW_{i}.png")).ToArray():null;if(_technical!=null&&!_technical.All(File.Exists))_technical=null;
			var rendered=Enumerable.Range(0,6).Select(i=>Path.Combine(folder,$"VIEW_{i}.png")).ToArray();
			// A partial set counts as no views at all and triggers a restore below.
			if(rendered.All(File.Exists))_renders=rendered;
			else
			{
				_renders=null;
				if(File.Exists(_source))
				{
					_info.Text=_step?"Recupero delle sei viste STEP in corso...":"Recupero delle sei viste STL in corso...";
					// Fire-and-forget restore; its results reach the UI only if this key is still
					// selected when it finishes.
					if(_step)_ = RestoreStepViewsAsync(key,_source);
					else _ = RestoreStlViewsAsync(key,_source);
				}
			}
			using var doc=JsonDocument.Parse(File.ReadAllText(Path.Combine(folder,"info.json"))); var root=doc.RootElement;
			_part.Text=root.GetProperty("part").GetString();
			_manufacturer.Text=root.TryGetProperty("manufacturer",out var setManufacturer)?setManufacturer.GetString():"";
			_family.Text=root.TryGetProperty("family",out var setFamily)?setFamily.GetString():"";
			// Missing orientation properties mean no turns and no flips.
			_layoutQuarterTurns=root.TryGetProperty("layoutTurns",out var lt)?lt.GetInt32():0;_layoutFlipH=root.TryGetProperty("layoutFlipH",out var lh)&&lh.GetBoolean();_layoutFlipV=root.TryGetProperty("layoutFlipV",out var lv)&&lv.GetBoolean();
			_pinQuarterTurns=root.TryGetProperty("pinTurns",out var pt)?pt.GetInt32():0;_pinFlipH=root.TryGetProperty("pinFlipH",out var ph)&&ph.GetBoolean();_pinFlipV=root.TryGetProperty("pinFlipV",out var pv)&&pv.GetBoolean();_previewingPinout=false;
			_unitFactor.Value=(decimal)(root.TryGetProperty("modelUnitScale",out var unit)?unit.GetDouble():1);
			// Dimensions are shown only when all three are stored: millimetres for STEP, raw model
			// units for STL.
			if(root.TryGetProperty("modelWidthMm",out var mw)&&root.TryGetProperty("modelHeightMm",out var mh)&&root.TryGetProperty("modelDepthMm",out var md))_dimensions.Text=_step?$"STEP: {mw.GetDouble():0.##} × {mh.GetDouble():0.##} × {md.GetDouble():0.##} mm":$"Dimensioni STL: {mw.GetDouble():0.##} × {mh.GetDouble():0.##} × {md.GetDouble():0.##} unità.";
			// Stored view indices are clamped to 0..5 and default to 2 and 4. Setting
			// SelectedIndex fires the preview handlers under _loadingSaved, and the explicit
			// Preview() runs last, so the wiring image is shown and the buttons edit the wiring
			// orientation.
			_pins.Value = root.GetProperty("pins").GetInt32(); _layout.SelectedIndex = root.TryGetProperty("view", out var v) ? Math.Clamp(v.GetInt32(), 0, 5) : 2; _pinout.SelectedIndex = root.TryGetProperty("pinoutView", out var pov) ? Math.Clamp(pov.GetInt32(), 0, 5) : 4; Preview(); _info.Text = _renders!=null ? "Modello: " + key + ". Cambia vista cablaggio e premi APPLICA VISTE ALLA SPINA." : "Vista salvata caricata. Le sei viste non sono ancora disponibili: " + (File.Exists(_source)?"recupero automatico in corso.":"per cambiarle reimporta il file STEP/STL originale.");
		}
		catch (Exception ex) { _preview.Source = new Avalonia.Media.Imaging.Bitmap(image); _info.Text = "Errore lettura scheda: " + ex.Message; }
		finally { _loadingSaved=false; }
	}
	/// <summary>
	/// Regenerates into a fresh temp folder and overwrites the six side and technical PNGs, the SVG
	/// vectors that exist and model_info.json. Colour mesh and material files are copied only when
	/// the library lacks them, so existing material edits stay. Files are written even if the
	/// selection has changed; only the UI update checks the key. The temp folder is removed in
	/// every case.
	/// </summary>
	private async Task RestoreStepViewsAsync(string key,string original)
	{
		var folder=Path.Combine(Root,key);var generated=Path.Combine(Path.GetTempPath(),"FCMH_STEP_RESTORE_"+Guid.NewGuid().ToString("N"));
		try
		{
			await StepEngineBridge.Generate(original,generated);
			var sides=StepEngineBridge.Sides(generated);var technical=StepEngineBridge.Technical(generated);var vectors=StepEngineBridge.Vectors(generated);
			// Expects the bridge to return six entries in each array.
			for(int i=0;i<6;i++){File.Copy(sides[i],Path.Combine(folder,$"VIEW_{i}.png"),true);File.Copy(technical[i],Path.Combine(folder,$"TECH_VIEW_{i}.png"),true);if(File.Exists(vectors[i]))File.Copy(vectors[i],Path.Combine(folder,$"TECH_VECTOR_{i}.svg"),true);}
			File.Copy(Path.Combine(generated,"model_info.json"),Path.Combine(folder,"model_info.json"),true);
			foreach(var f in new[]{"ColorMesh.fcm","ColorMesh.stl","cad_materials.json"})if(File.Exists(Path.Combine(generated,f))&&!File.Exists(Path.Combine(folder,f)))File.Copy(Path.Combine(generated,f),Path.Combine(folder,f));
			if(_selectedKey!=key)return;
			_renders=Enumerable.Range(0,6).Select(i=>Path.Combine(folder,$"VIEW_{i}.png")).ToArray();
			_technical=Enumerable.Range(0,6).Select(i=>Path.Combine(folder,$"TECH_VIEW_{i}.png")).ToArray();
			_apply.IsEnabled=true;Preview(_previewingPinout);_info.Text="Sei viste STEP recuperate. Puoi selezionare e applicare le viste.";
		}
		catch(Exception ex){if(_selectedKey==key)_info.Text="Vista salvata disponibile. Recupero STEP non riuscito: "+ex.Message;Program.LogCrash("STEP restore views",ex);}
		finally{try{if(Directory.Exists(generated))Directory.Delete(generated,true);}catch{}}
	}
	/// <summary>
	/// Renders on the thread pool straight into the library folder, which leaves the VIEW files
	/// there, and uses the returned paths as the new view set.
	/// </summary>
	private async Task RestoreStlViewsAsync(string key,string original)
	{
		try
		{
			var renders=await Task.Run(()=>Stl2DRenderer.Render(original,Path.Combine(Root,key)));
			if(_selectedKey!=key)return;
			_renders=renders;_apply.IsEnabled=true;Preview();
			_info.Text="Viste recuperate. Scegli la vista desiderata e premi APPLICA VISTE ALLA SPINA.";
		}
		catch(Exception ex){_info.Text="Impossibile rigenerare le viste: "+ex.Message;Program.LogCrash("STL restore views",ex);}
	}
	/// <summary>
	/// ((t + turns) % 4 + 4) % 4 keeps turns in 0..3 even for negative steps: 0 turned left gives
	/// -1 % 4 = -1, plus 4 is 3, mod 4 is 3. The pinout set or the wiring set changes depending on
	/// what was last previewed.
	/// </summary>
	private void ChangeOrientation(int turns, bool? horizontal)
	{
		if(_previewingPinout){_pinQuarterTurns=((_pinQuarterTurns+turns)%4+4)%4;if(horizontal==true)_pinFlipH=!_pinFlipH;if(horizontal==false)_pinFlipV=!_pinFlipV;}
		else{_layoutQuarterTurns=((_layoutQuarterTurns+turns)%4+4)%4;if(horizontal==true)_layoutFlipH=!_layoutFlipH;if(horizontal==false)_layoutFlipV=!_layoutFlipV;}
		if(_selectedKey!=null)_apply.IsEnabled=true;
		Preview(_previewingPinout);
	}
	/// <summary>
	/// Returns PNG bytes with a transparent background. Odd turn counts swap width and height, so a
	/// 200×100 image turned once yields a 100×200 output.
	/// </summary>
	private static byte[] TransformPng(string source,int turns,bool flipH,bool flipV)
	{
		using var input=SkiaSharp.SKBitmap.Decode(source)?? throw new InvalidOperationException("PNG non valido: "+source);
		turns=(turns%4+4)%4;
		int w=turns%2==0?input.Width:input.Height,h=turns%2==0?input.Height:input.Width;
		using var output=new SkiaSharp.SKBitmap(w,h,SkiaSharp.SKColorType.Rgba8888,SkiaSharp.SKAlphaType.Premul);
		using(var canvas=new SkiaSharp.SKCanvas(output))
		{
			canvas.Clear(SkiaSharp.SKColors.Transparent);
			// Skia applies canvas transforms to the drawn bitmap in reverse order, so the image is
			// rotated about its centre first, then mirrored, then moved to the centre of the
			// output.
			canvas.Translate(w/2f,h/2f);canvas.Scale(flipH?-1:1,flipV?-1:1);canvas.RotateDegrees(turns*90);
			canvas.DrawBitmap(input,-input.Width/2f,-input.Height/2f);canvas.Flush();
		}
		using var image=SkiaSharp.SKImage.FromBitmap(output);using var data=image.Encode(SkiaSharp.SKEncodedImageFormat.Png,100);return data.ToArray();
	}

	/// <summary>
	/// Picks the preview image in three steps. COLOR.png is used for the wiring view of a saved
	/// entry when no edits are pending and info.json's view and orientation match the current
	/// state. Saved files are used when no usable view set exists. Otherwise the current view is
	/// transformed on the fly.
	/// </summary>
	private void Preview(bool pinout = false)
	{
		_previewingPinout=pinout;
		_orientationInfo.Text = pinout ? "Orientamento PINOUT" : "Orientamento CABLAGGIO";
		var index = pinout ? _pinout.SelectedIndex : _layout.SelectedIndex;
		try
		{
			// A disabled APPLICA button means no unapplied edits. Stored values are compared with
			// the current index and orientation, and a missing turn or flip counts as 0 or false.
			if(!pinout&&!_apply.IsEnabled&&_selectedKey!=null&&File.Exists(ColorAssetPath(_selectedKey))&&System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(Root,_selectedKey,"info.json")))!["view"]?.GetValue<int>()==index&&(System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(Root,_selectedKey,"info.json")))!["layoutTurns"]?.GetValue<int>()??0)==_layoutQuarterTurns&&(System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(Root,_selectedKey,"info.json")))!["layoutFlipH"]?.GetValue<bool>()??false)==_layoutFlipH&&(System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(Root,_selectedKey,"info.json")))!["layoutFlipV"]?.GetValue<bool>()??false)==_layoutFlipV)
			{
				_preview.Source=new Avalonia.Media.Imaging.Bitmap(ColorAssetPath(_selectedKey));return;
			}
			// Also covers index -1, which the combos report when nothing is selected.
			if (_renders == null || index < 0 || index >= _renders.Length || (pinout&&_step&&_technical==null))
			{
				if(_selectedKey==null){_preview.Source=null;return;}
				var folder=Path.Combine(Root,_selectedKey);
				// For the pinout the fallback is PINOUT.png, then FRONT_TECH_STEP.png; for the
				// wiring view it is SIDE.png. A missing file leaves the preview empty.
				var fallback=pinout?(File.Exists(Path.Combine(folder,"PINOUT.png"))?Path.Combine(folder,"PINOUT.png"):Path.Combine(folder,"FRONT_TECH_STEP.png")):AssetPath(_selectedKey);
				_preview.Source = File.Exists(fallback)?new Avalonia.Media.Imaging.Bitmap(fallback):null;return;
			}
			// The pinout uses the technical view when one exists, otherwise the rendered view,
			// each with the orientation set that matches the image.
			using var ms=new MemoryStream(TransformPng((pinout&&_technical!=null?_technical:_renders)[index],pinout?_pinQuarterTurns:_layoutQuarterTurns,pinout?_pinFlipH:_layoutFlipH,pinout?_pinFlipV:_layoutFlipV)); _preview.Source = new Avalonia.Media.Imaging.Bitmap(ms);
		}
		catch (Exception ex) { _preview.Source = null; _info.Text = "Anteprima non disponibile: " + ex.Message; }
	}

/// <summary>
/// Reached only for STL entries with an original file, since the button is enabled only then. It
/// re-renders the views into the library folder, and the button comes back only if the same key is
/// still selected.
/// </summary>
private async Task RegenerateStyle()
{
if(_selectedKey==null||_source==null||!File.Exists(_source))return;
var key=_selectedKey;_refreshStyle.IsEnabled=false;_info.Text="Rigenerazione viste nero antracite in corso...";
try
{
var renders=await Task.Run(()=>Stl2DRenderer.Render(_source,Path.Combine(Root,key)));
if(_selectedKey!=key)return;
_renders=renders;_apply.IsEnabled=true;Preview();_info.Text="Viste nere rigenerate. Scegli la vista e premi APPLICA VISTE ALLA SPINA.";
}
catch(Exception ex){_info.Text="Errore rigenerazione: "+ex.Message;Program.LogCrash("STL regenerate",ex);}
finally{if(_selectedKey==key)_refreshStyle.IsEnabled=true;}
}
/// <summary>
/// Rewrites SIDE.png from the chosen wiring view and PINOUT.png from the pinout view, plus
/// FRONT_TECH_STEP.png for STEP, each with its orientation. The changes are merged into the
/// existing info.json, so properties such as exitX/exitY survive.
/// </summary>
private void ApplyViews()
{
if (_selectedKey == null || _renders == null) return;
try
{
// Clamping turns an unselected combo (-1) into view 0.
var folder = Path.Combine(Root, _selectedKey);var view=Math.Clamp(_layout.SelectedIndex,0,5);var pin=Math.Clamp(_pinout.SelectedIndex,0,5);
var transformedLayout=TransformPng(_renders[view],_layoutQuarterTurns,_layoutFlipH,_layoutFlipV);
var transformed=TransformPng(_technical!=null?_technical[pin]:_renders[pin],_pinQuarterTurns,_pinFlipH,_pinFlipV);
File.WriteAllBytes(AssetPath(_selectedKey),transformedLayout);
File.WriteAllBytes(Path.Combine(folder,"PINOUT.png"),transformed);
if(_step)File.WriteAllBytes(Path.Combine(folder,"FRONT_TECH_STEP.png"),transformed);
var infoPath=Path.Combine(folder,"info.json");var root=System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(infoPath))!.AsObject();
// Only entries that already have a colour render of version 1 or 2 get COLOR.png re-rendered for
// the new view and orientation. The version is raised to 2 only when ColorMesh.fcm exists.
if(root["colorRenderVersion"]?.GetValue<int>() is 1 or 2){RenderColor(folder,view);if(File.Exists(Path.Combine(folder,"ColorMesh.fcm"))){root["colorRenderVersion"]=2;root["colorSource"]=CadMaterials.Load(folder).Description;}}
root["view"]=view;root["pinoutView"]=pin;
// An empty pin box is stored as 2 pins.
root["part"]=_part.Text?.Trim()??"";root["pins"]=(int)(_pins.Value??2);
root["manufacturer"]=_manufacturer.Text?.Trim()??"";root["family"]=_family.Text?.Trim()??"";
root["layoutTurns"]=_layoutQuarterTurns;root["layoutFlipH"]=_layoutFlipH;root["layoutFlipV"]=_layoutFlipV;root["pinTurns"]=_pinQuarterTurns;root["pinFlipH"]=_pinFlipH;root["pinFlipV"]=_pinFlipV;
root["modelUnitScale"]=(double)(_unitFactor.Value??1);
// Dimensions are refreshed only when the original model is present; for STEP they come from the
// model_info.json in the library folder.
if(File.Exists(_source)){var d=_step?StepEngineBridge.Dimensions(Path.Combine(folder,"model_info.json")):Stl2DRenderer.GetDimensions(_source);root["modelWidthMm"]=d.X;root["modelHeightMm"]=d.Y;root["modelDepthMm"]=d.Z;}
File.WriteAllText(infoPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
ValmeLix.Controls.HarnessCanvas.InvalidateConnectorImage(_selectedKey);
// Picking the rebuilt item with the same key reloads the entry from the files just written.
// APPLICA is disabled first, so Preview can again use COLOR.png.
_apply.IsEnabled = false; RefreshSaved(); _saved.SelectedItem = _saved.Items.OfType<SavedConnector>().FirstOrDefault(x => x.Key == _selectedKey);
_info.Text = "Viste aggiornate nella libreria. Reinserisci la spina o riapri il progetto per vedere la nuova vista nel Layout Drawing.";
Preview();
}
catch (Exception ex) { _info.Text = "Errore applicazione viste: " + ex.Message; Program.LogCrash("STL apply views",ex); }
}

	/// <summary>
	/// Resets every piece of per-model state before copying the picked file into a fresh temp
	/// folder. Both the file and any ZIP entry are limited to 120,000,000 bytes. The part code
	/// defaults to the model's file name without extension. Import stays disabled until the attempt
	/// finishes, whether it succeeds or fails.
	/// </summary>
	private async Task Import()
	{
		var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions { Title = "Seleziona STEP oppure STL", AllowMultiple = false, FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Modelli 3D") { Patterns = new[] { "*.step", "*.stp", "*.stl", "*.zip" } } }});
		if (files.Count == 0) return;
		// The saved list drops its selection too: left selected, the refresh after SALVA would
		// reload that connector in place of the new model.
		_saved.SelectedIndex = -1;
		_layout.IsEnabled = _pinout.IsEnabled = _unitFactor.IsEnabled = _turnLeft.IsEnabled = _turnRight.IsEnabled = _flipHorizontal.IsEnabled = _flipVertical.IsEnabled = true; _import.IsEnabled = false; _store.IsEnabled = false; _insert.IsEnabled = false; _selectedKey = null; _renders = null;_technical=null;_step=false; _preview.Source = null;_apply.IsEnabled=false;_layoutQuarterTurns=_pinQuarterTurns=0;_layoutFlipH=_layoutFlipV=_pinFlipH=_pinFlipV=false;_previewingPinout=false;_refreshStyle.IsEnabled=false;_materials.IsEnabled=false; _info.Text = "Rendering in corso (potrebbe richiedere qualche secondo)...";
		try
		{
			// The previous import's folder is no longer used once a new import starts.
			try { if (_temp != null) Directory.Delete(_temp, true); } catch { }
			_temp = Path.Combine(Path.GetTempPath(), "FCMH_STL_" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(_temp);
			var path = Path.Combine(_temp, "input" + Path.GetExtension(files[0].Name));
			await using (var input = await files[0].OpenReadAsync()) await using (var output = File.Create(path)) await input.CopyToAsync(output);
			// The size is checked on the copy already written to disk.
			if (new FileInfo(path).Length > 120_000_000) throw new InvalidOperationException("File oltre 120 MB.");
			if (files[0].Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
			{
				using var zip=ZipFile.OpenRead(path);
				// In a ZIP the first .step or .stp entry wins; the first .stl is used only when
				// there is no STEP entry.
				var entry=zip.Entries.FirstOrDefault(e=>e.FullName.EndsWith(".step",StringComparison.OrdinalIgnoreCase)||e.FullName.EndsWith(".stp",StringComparison.OrdinalIgnoreCase))
					??zip.Entries.FirstOrDefault(e=>e.FullName.EndsWith(".stl",StringComparison.OrdinalIgnoreCase))
					??throw new InvalidOperationException("ZIP senza STEP/STL.");
				if (entry.Length>120_000_000) throw new InvalidOperationException("Modello oltre 120 MB.");
				_source = Path.Combine(_temp, "input" + Path.GetExtension(entry.Name));
				entry.ExtractToFile(_source,true);
				_part.Text=Path.GetFileNameWithoutExtension(entry.Name);
			}
			else
			{
				_source = path;
				_part.Text = Path.GetFileNameWithoutExtension(files[0].Name);
			}
			// STEP or STL is decided by the extension of the file actually processed, so a ZIP is
			// classified by its entry.
			_step = _source.EndsWith(".step", StringComparison.OrdinalIgnoreCase) || _source.EndsWith(".stp", StringComparison.OrdinalIgnoreCase);
			// STEP models come out in millimetres, so the unit factor is forced to 1 and locked.
			if (_step) { await StepEngineBridge.Generate(_source, _temp); _renders = StepEngineBridge.Sides(_temp); _technical = StepEngineBridge.Technical(_temp); var d=StepEngineBridge.Dimensions(Path.Combine(_temp,"model_info.json"));_dimensions.Text=$"STEP: {d.X:0.##} × {d.Y:0.##} × {d.Z:0.##} mm";_unitFactor.Value=1m;_unitFactor.IsEnabled=false; }
			else _renders = await Task.Run(() => Stl2DRenderer.Render(_source, _temp));
			// Save becomes available here. The materials button needs a STEP import that produced
			// ColorMesh.fcm.
			_layout.SelectedIndex = 2; _pinout.SelectedIndex = 4; Preview(); _store.IsEnabled = true;_materials.IsEnabled=_step&&File.Exists(Path.Combine(_temp,"ColorMesh.fcm"));_info.Text = (_step?"STEP elaborato automaticamente. "+CadMaterials.Load(_temp).Description:"STL elaborato.")+" Seleziona la vista cablaggio, conferma le vie e salva.";
		}
		catch (Exception ex) { _info.Text = "IMPORTAZIONE NON RIUSCITA: " + ex.Message; Program.LogCrash("STL import", ex); }
		finally { _import.IsEnabled = true; }
	}
	/// <summary>
	/// The key is the type prefix, the first 12 hex characters of the source's SHA-256 and the
	/// wiring view index. For example, a STEP hashing to A1B2C3D4E5F6… saved with view 2 gets
	/// STEP_A1B2C3D4E5F6_2. The same file saved with another view gets its own folder; the same
	/// file and view overwrites.
	/// </summary>
	private void Save()
	{
		if (_renders == null || _source == null) return;
		var part = _part.Text?.Trim(); if (string.IsNullOrWhiteSpace(part)) { _info.Text = "Inserisci il codice connettore."; return; }
		try
		{
			// Math.Max maps an unselected combo (-1) to view 0.
			var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(_source)))[..12]; var view = Math.Max(0, _layout.SelectedIndex); var pinview = Math.Max(0, _pinout.SelectedIndex); var key = (_step ? "STEP_" : "STL_") + hash + "_" + view; var folder = Path.Combine(Root, key); Directory.CreateDirectory(folder);
			var updatingColorRender = false;
			var infoPath=Path.Combine(folder,"info.json");
			// An existing entry whose colour render is version 1 or 2 gets COLOR.png re-rendered
			// below even though the file exists.
			if(File.Exists(infoPath))updatingColorRender=System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(infoPath))?["colorRenderVersion"]?.GetValue<int>() is 1 or 2;
			// The cable exit stored for this key is written back after the rewrite.
			var anchors=File.Exists(infoPath)?GetAnchorDefaults(key):((double X,double Y)?)null;
			for (var i = 0; i < _renders.Length; i++) File.Copy(_renders[i], Path.Combine(folder, $"VIEW_{i}.png"), true);
			File.WriteAllBytes(AssetPath(key),TransformPng(_renders[view],_layoutQuarterTurns,_layoutFlipH,_layoutFlipV));
			var transformedPinout=TransformPng(_technical!=null?_technical[pinview]:_renders[pinview],_pinQuarterTurns,_pinFlipH,_pinFlipV);
			File.WriteAllBytes(Path.Combine(folder,"PINOUT.png"),transformedPinout);
			if(_step)
			{
				File.WriteAllBytes(Path.Combine(folder,"FRONT_TECH_STEP.png"),transformedPinout);
				// For STEP the technical views, the SVG vectors that exist, model_info.json and
				// the colour and material files are all copied, overwriting earlier ones.
				for(int i=0;i<6;i++){File.Copy(_technical![i],Path.Combine(folder,$"TECH_VIEW_{i}.png"),true);var svg=StepEngineBridge.Vectors(_temp!)[i];if(File.Exists(svg))File.Copy(svg,Path.Combine(folder,$"TECH_VECTOR_{i}.svg"),true);}
				File.Copy(Path.Combine(_temp!,"model_info.json"),Path.Combine(folder,"model_info.json"),true);
				foreach(var f in new[]{"ColorMesh.fcm","ColorMesh.stl","cad_materials.json"})if(File.Exists(Path.Combine(_temp!,f)))File.Copy(Path.Combine(_temp!,f),Path.Combine(folder,f),true);
			}
			// The original model is kept so LoadSaved can later restore or regenerate the views.
			File.Copy(_source, Path.Combine(folder, _step ? "original.step" : "original.stl"), true);
			var dim=_step?StepEngineBridge.Dimensions(Path.Combine(_temp!,"model_info.json")):Stl2DRenderer.GetDimensions(_source);
			// The property names match the ones LoadSaved, Preview and ApplyViews read back.
			var json = JsonSerializer.Serialize(new { part, pins = (int)(_pins.Value ?? 2), view, pinoutView = pinview, key, modelWidthMm=dim.X,modelHeightMm=dim.Y,modelDepthMm=dim.Z,modelUnitScale=(double)(_unitFactor.Value ?? 1),manufacturer=_manufacturer.Text?.Trim()??"",family=_family.Text?.Trim()??"",layoutTurns=_layoutQuarterTurns,layoutFlipH=_layoutFlipH,layoutFlipV=_layoutFlipV,pinTurns=_pinQuarterTurns,pinFlipH=_pinFlipH,pinFlipV=_pinFlipV }, new JsonSerializerOptions { WriteIndented = true });
			// A colour render runs for STL, or for STEP with ColorMesh.stl, when COLOR.png is
			// missing or already versioned; info.json is then rewritten with version 2 for STEP
			// with ColorMesh.fcm, else 1. Captured anchors are restored afterwards and the entry
			// becomes the selected key.
			File.WriteAllText(Path.Combine(folder, "info.json"), json); if((!_step||File.Exists(Path.Combine(folder,"ColorMesh.stl")))&&(!File.Exists(ColorAssetPath(key))||updatingColorRender)){RenderColor(folder,view);var colorInfo=System.Text.Json.Nodes.JsonNode.Parse(json)!.AsObject();colorInfo["colorRenderVersion"]=_step&&File.Exists(Path.Combine(folder,"ColorMesh.fcm"))?2:1;if(_step&&File.Exists(Path.Combine(folder,"cad_materials.json")))colorInfo["colorSource"]=CadMaterials.Load(folder).Description;File.WriteAllText(Path.Combine(folder,"info.json"),colorInfo.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));} if(anchors is { } a)SaveAnchorDefaults(key,a.X,a.Y); _selectedKey = key; _store.IsEnabled = false; _insert.IsEnabled=true;_materials.IsEnabled=File.Exists(Path.Combine(folder,"ColorMesh.fcm")); RefreshSaved(); _info.Text = "Salvato con tutte e sei le viste. Premi INSERISCI NEL DISEGNO.";
		}
		catch (Exception ex) { _info.Text = "Errore salvataggio: " + ex.Message; Program.LogCrash("STL save",ex); }
	}
	/// <summary>
	/// The mesh source is ColorMesh.fcm, then original.stl, then ColorMesh.stl; with none it does
	/// nothing. Rendering goes to a temp file that File.Move then puts over COLOR.png, so a failed
	/// render leaves the old image in place. It uses the current wiring orientation fields, so
	/// callers must set them first.
	/// </summary>
	private void RenderColor(string folder,int view)
	{
		var source=Path.Combine(folder,"ColorMesh.fcm");if(!File.Exists(source))source=Path.Combine(folder,"original.stl");if(!File.Exists(source))source=Path.Combine(folder,"ColorMesh.stl");if(!File.Exists(source))return;var temp=Path.Combine(folder,"COLOR.render.tmp.png");
		CadColorRenderer.Render(source,temp,view,new SkiaSharp.SKColor(40,43,47),_layoutQuarterTurns,_layoutFlipH,_layoutFlipV);
		File.Move(temp,Path.Combine(folder,"COLOR.png"),true);
	}
	/// <summary>
	/// Works on the library folder when an entry is selected, otherwise on the temp import folder.
	/// Without ColorMesh.fcm the parts are first generated from the original STEP; STL models
	/// return silently. A null dialog result means cancel.
	/// </summary>
	private async Task EditCadMaterials()
	{
		var folder=_selectedKey!=null?Path.Combine(Root,_selectedKey):_temp;if(folder==null)return;
		if(!File.Exists(Path.Combine(folder,"ColorMesh.fcm")))
		{
			if(!_step||_source==null||!File.Exists(_source))return;
			_materials.IsEnabled=false;_import.IsEnabled=false;
			_info.Text="Preparazione automatica delle parti e dei colori dallo STEP originale...";
			try{await StepCadService.Generate(_source,folder);}
			catch(Exception ex){_info.Text="Preparazione colori STEP non riuscita: "+ex.Message;return;}
			finally{_materials.IsEnabled=true;_import.IsEnabled=true;}
		}
		// The dialog starts from the wiring view, clamped to 0..5.
		var result=await new CadMaterialsWindow(folder,Math.Clamp(_layout.SelectedIndex,0,5)).ShowDialog<CadMaterials>(this);if(result==null)return;
		_materials.IsEnabled=false;_import.IsEnabled=false;_store.IsEnabled=false;
		try
		{
			result.Save(folder);
			_info.Text="Aggiornamento automatico delle sei viste a colori...";
			await StepCadService.RenderViews(folder);
			// A saved entry gets the new renders copied onto its VIEW files and needs APPLICA. An
			// unsaved import uses the renders directly and needs SALVA.
			if(_selectedKey!=null)
			{
				for(int i=0;i<6;i++)File.Copy(StepEngineBridge.Sides(folder)[i],Path.Combine(folder,$"VIEW_{i}.png"),true);
				_renders=Enumerable.Range(0,6).Select(i=>Path.Combine(folder,$"VIEW_{i}.png")).ToArray();
				_apply.IsEnabled=true;
			}
			else
			{
				_renders=StepEngineBridge.Sides(folder);
				_store.IsEnabled=true;
			}
			Preview();
			_info.Text=result.Description+" Premi "+(_selectedKey==null?"SALVA IN LIBRERIA.":"APPLICA VISTE ALLA SPINA.");
		}
		catch(Exception ex){_info.Text="Aggiornamento colori non riuscito: "+ex.Message;Program.LogCrash("CAD materials",ex);_store.IsEnabled=_selectedKey==null;}
		finally{_materials.IsEnabled=true;_import.IsEnabled=true;}
	}
	/// <summary>
	/// ToString returns Label so the combo box displays it, while Key identifies the folder.
	/// </summary>
	private sealed record SavedConnector(string Key, string Label) { public override string ToString() => Label; }
}
