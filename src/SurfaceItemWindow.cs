/*
 * A modal Avalonia dialog edits a copy of a harness surface item, in label mode when Kind is
 * "Label" and in heat-shrink mode otherwise. The constructor builds every control. Text, font,
 * style, color and height changes all call RefreshPreview. Color and height changes also call
 * UpdateLabelArticle to re-match a bundled catalog part. Picking from the catalog runs
 * ApplyCatalog under the _updating flag, and Apply closes with a copy of the draft while Cancel
 * closes with null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ValmeLix.Controls;
using ValmeLix.Models;

namespace ValmeLix;

public sealed class SurfaceItemWindow : Window
{
    private readonly HarnessSurfaceItem _draft;
    private readonly TextBox _text;
    private readonly ComboBox _color;
    private readonly LabelFontPicker _font;
    private readonly ComboBox _fontStyle;
    private readonly List<string> _fontNames;
    private readonly NumericUpDown _length;
    private readonly NumericUpDown _height;
    private readonly TextBlock _part;
    private readonly Border _preview;
    private readonly Button _apply;
    /// <summary>
    /// Set while catalog values are pushed into the color and height controls, so their change
    /// handlers skip UpdateLabelArticle and keep the part just chosen.
    /// </summary>
    private bool _updating;

    public SurfaceItemWindow(HarnessSurfaceItem draft)
    {
        // Working on a copy means the caller's item stays untouched unless Apply returns the
        // edited copy. Label mode is taller because it adds text and font rows.
        _draft=draft.Copy(); bool label=draft.Kind=="Label"; Title=label?"Etichetta del cavo":"Spezzone termorestringente"; Width=510; Height=label?700:480; CanResize=false; WindowStartupLocation=WindowStartupLocation.CenterOwner;
        _text=new TextBox { Name="SurfaceText", Watermark="Testo da stampare, es. IAT / BOOST", MaxLength=64, Text=draft.Text };
        _color=new ComboBox { Name="SurfaceColor", ItemsSource=label?new[]{"Bianco","Giallo"}:new[]{"Nero","Bianco","Giallo","Blu","Verde","Rosso","Marrone","Viola","Grigio","Arancione"}, SelectedItem=draft.Color };
        _font=new LabelFontPicker { Name="LabelFontFamily", HorizontalAlignment=HorizontalAlignment.Stretch };
        _fontStyle=new ComboBox { Name="LabelFontStyle" };
        _fontNames=new List<string>();
        if(label)
        {
            var current=string.IsNullOrWhiteSpace(draft.FontFamily)?"Segoe UI":draft.FontFamily;
            // System font names, minus those starting with '@', plus "Segoe UI" and the current
            // font so the saved choice is always listed. Duplicates are dropped case-insensitively
            // before sorting, so a saved "Arial" already among system fonts appears once.
            _fontNames.AddRange(FontManager.Current.SystemFonts
                .Select(f => f.Name)
                .Where(n => !n.StartsWith('@')).Append("Segoe UI").Append(current).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase));
            _font.SetFonts(_fontNames, current);
            _fontStyle.ItemsSource=new[]{"Normale","Grassetto","Corsivo","Grassetto corsivo"};
            // Maps the two flags to one of four entries, e.g. bold and italic gives "Grassetto
            // corsivo".
            _fontStyle.SelectedItem=draft.FontBold?(draft.FontItalic?"Grassetto corsivo":"Grassetto"):draft.FontItalic?"Corsivo":"Normale";
        }
        _length=new NumericUpDown { Name="SurfaceLength", Minimum=1, Maximum=100000, Increment=5, Value=(decimal)draft.LengthMm };
        _height=new NumericUpDown { Name="SurfaceHeight", Minimum=6, Maximum=30, Increment=1, Value=(decimal)draft.HeightMm };
        _part=new TextBlock { TextWrapping=TextWrapping.Wrap };
        _preview=new Border { Padding=new Thickness(14,8), CornerRadius=new CornerRadius(3), HorizontalAlignment=HorizontalAlignment.Left };
        _apply=new Button { Content="Applica", IsDefault=true };
        var panel=new StackPanel { Margin=new Thickness(22), Spacing=10 };
        var choose=new Button { Content=label?"Scegli etichetta dal catalogo":"Cambia termorestringente" };
        choose.Click += async (_,_) =>
        {
            // The catalog window is limited to the category matching this mode. A null result
            // means it was dismissed, and the draft is left as it was.
            var item=await new ComponentCatalogWindow(label?new[]{"Label"}:new[]{"Heat Shrink"}).ShowDialog<ComponentCatalogItem?>(this);
            if(item is null) return;
            _updating=true;
            ApplyCatalog(_draft,item);
            _color.SelectedItem=_draft.Color;
            _height.Value=(decimal)_draft.HeightMm;
            _updating=false;
            RefreshPreview();
        };
        panel.Children.Add(choose);panel.Children.Add(_part);
        if(label) { panel.Children.Add(new TextBlock { Text="Testo dell'etichetta" }); panel.Children.Add(_text); }
        if(label)
        {
            panel.Children.Add(new TextBlock { Text="Carattere dell'etichetta" });
            panel.Children.Add(_font);
            panel.Children.Add(new TextBlock { Text="Stile del carattere" });
            panel.Children.Add(_fontStyle);
        }
        panel.Children.Add(new TextBlock { Text="Colore" });panel.Children.Add(_color);
        panel.Children.Add(new TextBlock{Text=label?"Altezza etichetta [mm]":"Lunghezza spezzone [mm]"});
        panel.Children.Add(label?_height:_length);panel.Children.Add(_preview);
        panel.Children.Add(new TextBlock { Text="Dopo l'applicazione puoi trascinarlo lungo il cavo.", TextWrapping=TextWrapping.Wrap });
        var buttons=new StackPanel { Orientation=Orientation.Horizontal, Spacing=10 };
        var cancel=new Button { Content="Annulla", IsCancel=true };
        _apply.Click += (_,_) =>
        {
            // Fallbacks apply when nothing is selected: "Giallo" for labels, "Nero" otherwise, 9
            // mm height and 30 mm length. Both height and length are written in either mode.
            _draft.Text=(_text.Text??"").Trim();_draft.Color=_color.SelectedItem?.ToString()??(label?"Giallo":"Nero");_draft.HeightMm=(double)(_height.Value??9);
            _draft.LengthMm=(double)(_length.Value??30);
            if(label)
            {
                // Blank label text or no selected font keeps the dialog open without closing.
                // RefreshPreview normally disables the button in that case.
                if(_draft.Text.Length==0||!FontValid()) return;
                _draft.FontFamily=SelectedFont();
                (_draft.FontBold,_draft.FontItalic)=SelectedStyle();
            }
            // Returns another copy so the caller never shares the dialog's working instance.
            Close(_draft.Copy());
        };
        cancel.Click += (_,_) => Close(null);
        buttons.Children.Add(_apply);buttons.Children.Add(cancel);panel.Children.Add(buttons);Content=new ScrollViewer { Content=panel };
        _text.TextChanged += (_,_) => RefreshPreview();
        _font.PreviewChanged += (_,_) => RefreshPreview();
        _fontStyle.SelectionChanged += (_,_) => RefreshPreview();
        // Handlers for user changes re-derive the catalog part from the new color or height, but
        // not during a catalog pick.
        _color.SelectionChanged+=(_,_) => { if(_updating)return; UpdateLabelArticle(); RefreshPreview(); };
        _height.ValueChanged+=(_,_) => { if(_updating)return; UpdateLabelArticle(); RefreshPreview(); };
        RefreshPreview();
    }

    private bool FontValid() => _font.SelectedFont is not null;

    private string SelectedFont() => _font.SelectedFont ?? "Segoe UI";

    /// <summary>
    /// Any other or missing selection, including "Grassetto", yields bold without italic.
    /// </summary>
    private (bool Bold,bool Italic) SelectedStyle()=>
        _fontStyle.SelectedItem?.ToString() switch { "Normale"=>(false,false), "Corsivo"=>(false,true), "Grassetto corsivo"=>(true,true), _=>(true,false) };

    /// <summary>
    /// Copies the part identity, then derives the color by searching the lowercased description for
    /// English color words in a fixed order. The first hit wins, so "white/yellow" becomes
    /// "Giallo". With no color word, the default is "Giallo" for labels and "Nero" otherwise.
    /// </summary>
    public static void ApplyCatalog(HarnessSurfaceItem draft,ComponentCatalogItem item)
    {
        draft.Kind=item.Category=="Label"?"Label":"Heat Shrink";draft.Part=item.Part;draft.CatalogKey=item.Key;draft.Manufacturer=item.Manufacturer;
        var text=item.Description.ToLowerInvariant();
        draft.Color=text.Contains("yellow")?"Giallo":text.Contains("white")?"Bianco":text.Contains("blue")?"Blu":text.Contains("green")?"Verde":text.Contains("red")?"Rosso":text.Contains("brown")?"Marrone":text.Contains("violet")?"Viola":text.Contains("gray")?"Grigio":text.Contains("orange")?"Arancione":draft.Kind=="Label"?"Giallo":"Nero";
        // For labels, the first "<digits> mm" sets the height, e.g. "yellow label 12 mm" gives 12.
        if(draft.Kind=="Label"){var match=Regex.Match(text,@"(\d+)\s*mm");if(match.Success)draft.HeightMm=double.Parse(match.Groups[1].Value);}
    }
    /// <summary>
    /// Runs only for labels already tied to a part. It picks the first bundled Label whose
    /// description holds the color word ("white" for Bianco, "yellow" for anything else) and the
    /// height, formatted without decimals, followed by mm. For example, 9 tests "\b9\s*mm\b". With
    /// no match, part, key and manufacturer are cleared, so the preview then reads as a custom
    /// label.
    /// </summary>
    private void UpdateLabelArticle()
    {
        if(_draft.Kind!="Label"||String.IsNullOrWhiteSpace(_draft.Part)) return;
        var color=_color.SelectedItem?.ToString()=="Bianco"?"white":"yellow";
        var height=(double)(_height.Value??9);
        var match=ComponentCatalog.ReadBundled(null).FirstOrDefault(x=>x.Category=="Label"&&x.Description.Contains(color,StringComparison.OrdinalIgnoreCase)&&Regex.IsMatch(x.Description,$@"\b{height:0}\s*mm\b",RegexOptions.IgnoreCase));
        _draft.Part=match?.Part??"";_draft.CatalogKey=match?.Key??"";_draft.Manufacturer=match?.Manufacturer??"";
    }
    private void RefreshPreview()
    {
        bool label=_draft.Kind=="Label";var color=_color.SelectedItem?.ToString()??_draft.Color;
        // An empty part means no catalog article, shown as a custom label.
        _part.Text=_draft.Part.Length>0?"Articolo: "+_draft.Part+" · "+_draft.Manufacturer:"Etichetta personalizzata";
        // White and yellow get light backgrounds with black text below. Every other color gets a
        // dark grey background with white text.
        _preview.Background=new SolidColorBrush(color=="Bianco"?Color.Parse("#FAFAF6"):color=="Giallo"?Color.Parse("#FFE15C"):Color.Parse("#303030"));
        _preview.BorderBrush=Brushes.Gray;_preview.BorderThickness=new Thickness(1);
        var style=SelectedStyle();
        // Labels show the typed text, or a placeholder, in the picked font and style. Heat-shrink
        // shows the part number in semibold Segoe UI.
        _preview.Child=new TextBlock { Name="LabelFontPreview",Text=label?String.IsNullOrWhiteSpace(_text.Text)?"ANTEPRIMA":_text.Text:_draft.Part,Foreground=color=="Bianco"||color=="Giallo"?Brushes.Black:Brushes.White,FontSize=16,FontFamily=new FontFamily(label?_font.PreviewFont:"Segoe UI"),FontWeight=label?(style.Bold?FontWeight.Bold:FontWeight.Normal):FontWeight.SemiBold,FontStyle=label&&style.Italic?FontStyle.Italic:FontStyle.Normal };
        // Heat-shrink can always be applied. Labels need non-blank text and a selected font.
        _apply.IsEnabled=!label||(!String.IsNullOrWhiteSpace(_text.Text)&&FontValid());
    }
}
