/*
 * Lays out and paints a pinout table for each selected connector onto PDF-sized SkiaSharp pages.
 * The constructor computes page geometry and column widths. Plan then turns each connector's rows
 * from HarnessDocuments into wrapped cell lines and places them in cards on sheets, splitting long
 * tables or tall rows across pages. Draw repaints one planned sheet at a time from that stored
 * layout, so PageCount is fixed once construction finishes. All drawing and text measuring share
 * one SKPaint, and each helper resets the paint state it needs before using it.
 */
namespace ValmeLix;
using ValmeLix.Models;
using SkiaSharp;
using System.Text.RegularExpressions; using System.Runtime.CompilerServices;

internal sealed class HarnessPinoutPdf : IHarnessPrintSection, IDisposable
{
    /// <summary>
    /// Coordinates are in points. Top is where the first card starts below the page header, and
    /// Heading plus ColumnHeading (36) is the shortest card header above the rows.
    /// </summary>
    private const float Margin=22,Top=100,Heading=21,ColumnHeading=15;
    /// <summary>
    /// Set, Fill, Stroke, DrawImage and Swatch all change this one paint, so measuring text in Wrap
    /// or Short also leaves it set to that font.
    /// </summary>
    private readonly HarnessProject project; private readonly HarnessPrintPage settings; private readonly DateTimeOffset date; private readonly SKTypeface regular=SKTypeface.FromFamilyName("Segoe UI"),bold=SKTypeface.FromFamilyName("Segoe UI",SKFontStyle.Bold); private readonly SKPaint paint=new() { IsAntialias=true };
    private static readonly SKColor Ink=SKColor.Parse("#172630"),Muted=SKColor.Parse("#596B78"),Navy=SKColor.Parse("#1B2631"),Orange=SKColor.Parse("#F47B13"),Border=SKColor.Parse("#CBD4DD");
private readonly float font,lineHeight,pad,bottom,tableWidth; private readonly float[] widths;
    /// <summary>
    /// Holds decoded connector images keyed by node id. A null value means loading failed, and Draw
    /// shows a placeholder instead.
    /// </summary>
    private readonly List<Sheet> sheets=new(); private readonly Dictionary<string,SKImage> images=new();
    public float Width{get;}
    public float Height{get;}
    public int PageCount=>sheets.Count;
    /// <summary>
    /// Lines holds the wrapped lines of one table row, one array per column. Color is the wire
    /// colour used for the swatch and is empty when the row has no wire.
    /// </summary>
    private sealed record Row(string[][] Lines,string Group,string Color);
    /// <summary>
    /// Stores a row, or a slice of a tall row, as it sits on a card, with only the lines shown
    /// there and their drawn height.
    /// </summary>
    private sealed record Placed(Row Source,string[][] Lines,float Height);
    /// <summary>
    /// Part numbers the cards of one connector, starting at 1. Y is the card's top on its sheet.
    /// </summary>
    private sealed class Card{public required HarnessNode Node; public int Part; public float Y; public float Header=Heading; public List<Placed> Rows=[];}
    /// <summary>
    /// Y is the next free vertical position, which Plan moves down as it adds cards.
    /// </summary>
    private sealed class Sheet{public float Y=Top; public List<Card> Cards=[];}
    /// <summary>
    /// Page sizes are A3 or A4 in points, swapped for landscape. The fixed columns take 355 points
    /// and the notes column gets the rest, so the widths always add up to tableWidth. On A4
    /// portrait that is 551.28 in total, with 196.28 for notes. At font size 10, pad is 1.2 and the
    /// line height is 11.5. Images are loaded after Plan, and only for connectors that received a
    /// card.
    /// </summary>
    public HarnessPinoutPdf(HarnessProject p,HarnessPrintPage page,DateTimeOffset d){project=p;settings=page;date=d;float a=page.PaperFormat=="A3"?841.89f:595.28f,b=page.PaperFormat=="A3"?1190.55f:841.89f;Width=page.Portrait?a:b;Height=page.Portrait?b:a;tableWidth=Width-44;bottom=Height-42;font=Math.Clamp(page.FontSize,8,10);lineHeight=font*1.15f;pad=.8f+(font-8)*.2f;widths=[20,83,tableWidth-355,90,55,67,40];Plan();if(settings.ShowConnectorImage){foreach(var n in sheets.SelectMany(s=>s.Cards).Select(c=>c.Node).DistinctBy(n=>n.Id))images[n.Id]=LoadImage(n.ConnectorVisualKey);}}
    /// <summary>
    /// With images on, every card after the first on a sheet gets a 68-point header to hold its
    /// picture. The first card keeps the short header because Draw places its image up in the page
    /// info band.
    /// </summary>
    private Sheet NewSheet(){var s=new Sheet();sheets.Add(s);return s;}private float CardHeader(Sheet sheet)=>settings.ShowConnectorImage&&sheet.Cards.Count>0?68:Heading;
    /// <summary>
    /// Cut lengths are computed once per wire and divided by 10 for centimetres, and a missing
    /// length prints as DA DEFINIRE. If a whole table would fit on an empty sheet but not in the
    /// space left, it moves to a new sheet. A row that doesn't fit goes to the next card, unless it
    /// is taller than a blank sheet can hold. Only then is it split, with at least two lines per
    /// slice, resuming from lineOffset. A card left empty on a blank sheet throws. Otherwise the
    /// sheet is replaced and the part number reused.
    /// </summary>
    private void Plan(){if(settings.ConnectorIds.Count==0)throw new InvalidOperationException("Seleziona almeno una spina per questa pagina.");var connectors=settings.ConnectorIds.Distinct().Select(id=>project.Nodes.SingleOrDefault(n=>n.Id==id&&n.Kind==NodeKind.Connector)??throw new InvalidOperationException("Una spina scelta per la stampa non è più presente: seleziona le spine della pagina.")).ToList();var cuts=project.Wires.ToDictionary(w=>w,w=>HarnessDocuments.CutLength(project,w));var sheet=NewSheet();foreach(var node in connectors){var src=HarnessDocuments.Sheet(project,node,settings.OnlyUsedPins).Select(r=>{var connections=r.Depth>0?"Da "+r.Via+(r.Notes.Length>0?" - "+r.Notes:""):r.Notes;string[] raw=[r.Depth>0?">":r.Pin.ToString(),r.Function+(r.Wire==null?"":" ["+r.Wire.Id+"]"),connections,r.Destination+(r.DestinationPin>0?" / "+r.DestinationPin:""),r.Wire==null?"-":HarnessDocuments.Awg(project,r.Wire,r.MetadataPin)+" / "+HarnessDocuments.Number(r.Wire.SectionMm2),r.Wire?.Color??"-",r.Wire==null?"-":(cuts[r.Wire] is double v?HarnessDocuments.Number(v/(settings.Centimeters?10.0:1)):"DA DEFINIRE")];return new Row(raw.Select((value,i)=>Wrap(value,widths[i]-2*pad-(i==5&&r.Wire!=null?11:0),i<2)).ToArray(),r.Group,r.Wire?.Color??"");}).ToList();if(src.Count==0)src.Add(new Row([["-"],["Nessun pin utilizzato"],[""],[""],[""],[""],[""]],"",""));int offset=0,lineOffset=0,part=0;float rowHeight(Row r)=>r.Lines.Max(c=>c.Length)*lineHeight+2*pad;float total=src.Sum(rowHeight);if(36+total<=bottom-Top&&CardHeader(sheet)+ColumnHeading+total>bottom-sheet.Y)sheet=NewSheet();while(offset<src.Count){if(bottom-sheet.Y<CardHeader(sheet)+ColumnHeading+2*pad+lineHeight)sheet=NewSheet();var card=new Card{Node=node,Part=++part,Y=sheet.Y,Header=CardHeader(sheet)};float y=card.Y+card.Header+ColumnHeading;while(offset<src.Count){var row=src[offset];string[][] visible(int count)=>row.Lines.Select(c=>lineOffset<c.Length?c.Skip(lineOffset).Take(count).ToArray():c.Take(count).ToArray()).ToArray();int take=Math.Max(1,row.Lines.Max(c=>c.Length))-lineOffset;var lines=visible(take);float rh=lines.Max(c=>c.Length)*lineHeight+2*pad;if(rh<=bottom-y+.01f){card.Rows.Add(new Placed(row,lines,rh));y+=rh;offset++;lineOffset=0;continue;}if(rh<=bottom-Top-Heading-ColumnHeading)break;int visibleLines=(int)Math.Floor((bottom-y-2*pad)/lineHeight);if(visibleLines<2)break;lines=visible(visibleLines);rh=lines.Max(c=>c.Length)*lineHeight+2*pad;card.Rows.Add(new Placed(row,lines,rh));y+=rh;lineOffset+=visibleLines;break;}if(card.Rows.Count==0)if(sheet.Y==Top)throw new InvalidOperationException("La riga non entra nel foglio selezionato.");else{sheet=NewSheet();part--;continue;}sheet.Cards.Add(card);sheet.Y=y+4;if(offset<src.Count)sheet=NewSheet();}}}
    /// <summary>
    /// Paints the sheet at index as page number of total. The frame, title band and info band come
    /// first, then each card at the position Plan gave it.
    /// </summary>
    public void Draw(SKCanvas c,int index,int number,int total)
    {c.Clear(SKColors.White);paint.Style=SKPaintStyle.Stroke;paint.Color=Border;paint.StrokeWidth=.5f;c.DrawRect(new(16,16,Width-16,Height-10),paint);paint.Style=SKPaintStyle.Fill;
        Fill(c,new(Margin,18,Width-Margin,45),Navy);Text(c,"FC QUAMERIA",30,36,11,Orange,true);Text(c,Short(settings.Title,Width-44-160,11,true),182,36,11,SKColors.White,true);
        // With images on, the info band is taller (53 to 98) and its text is narrowed by 149
        // points. This leaves room for the first card's picture on the right.
        bool image=settings.ShowConnectorImage;Fill(c,new(Margin,53,Width-Margin,image?98:82),SKColor.Parse("#F1F4F7"));Text(c,Short(project.Name,image?tableWidth-149:tableWidth-125,10,true),29,image?64:65,10,Ink,true);Text(c,Short(project.ProjectCode+" | "+project.Revision+" | "+project.HarnessName,image?tableWidth-149:tableWidth-120,8,false),29,image?76:77,8,Muted);
        // The date uses the invariant culture, so its day/month/year layout doesn't depend on
        // machine settings.
        if(image)Text(c,Short(date.ToString("dd/MM/yyyy",System.Globalization.CultureInfo.InvariantCulture)+" | "+settings.PaperFormat+(project.DrawingAuthor.Length>0?" | Autore: "+project.DrawingAuthor:""),tableWidth-149,7,false),29,86,7,Muted);else Text(c,date.ToString("dd/MM/yyyy",System.Globalization.CultureInfo.InvariantCulture)+" | "+settings.PaperFormat,Width-Margin-108,71,8,Muted);
        Text(c,"Pinout | Tagli in "+(settings.Centimeters?"cm":"mm")+" | "+(settings.OnlyUsedPins?"Pin utilizzati":"Tutti i pin"),Margin,94,8,Muted);if(!image&&project.DrawingAuthor.Length>0)Text(c,Short("Autore: "+project.DrawingAuthor,160,7,false),Width-Margin-160,94,7,Muted);
        // Later parts of a split connector table get a continuation marker after the name.
        foreach(var card in sheets[index].Cards){Fill(c,new(Margin,card.Y,Width-Margin,card.Y+card.Header),SKColor.Parse("#EEF2F5"));Text(c,Short(card.Node.Name+(card.Part>1?" (segue)":""),image?tableWidth-149:tableWidth-12,9,true),27,card.Y+9,9,Ink,true);Text(c,Short(card.Node.ConnectorPart+" | "+card.Node.PinCount+" vie",image?tableWidth-149:tableWidth-12,7),27,card.Y+19,7,Muted);
            // The first card's image box starts at 53, inside the info band, because that card's
            // header is only Heading tall.
            if(image){bool first=card==sheets[index].Cards[0];DrawImage(c,card.Node,new(Width-Margin-135,first?53:card.Y+3,Width-Margin-4,card.Y+card.Header-3));}
            // Column headers are drawn on every card, so continued tables repeat them.
            float x=Margin,y=card.Y+card.Header;string[] headers=["PIN","FUNZIONE / FILO","NOTE","SPINA / PIN DEST.","AWG / mm²","COLORE",settings.Centimeters?"TAGLIO cm":"TAGLIO mm"];for(int i=0;i<widths.Length;i++){Fill(c,new(x,y,x+widths[i],y+ColumnHeading),SKColor.Parse("#FFC323"));Text(c,headers[i],x+pad,y+10,6.7f,Ink,true);x+=widths[i];}y+=ColumnHeading;int alt=0;
            // Rows alternate white and grey. A group tint fills the strip between x 20 and the
            // margin, and is skipped when the tint is white. In the colour column, text starts 11
            // points right to make room for the swatch, matching the 11 points Plan subtracted
            // when wrapping. Lines containing DA DEFINIRE are drawn in a warning colour.
            foreach(var value in card.Rows){Fill(c,new(Margin,y,Width-Margin,y+value.Height),alt++%2==0?SKColors.White:SKColor.Parse("#EEF1F4"));var g=GroupColor(value.Source.Group);if(g!=SKColors.White)Fill(c,new(20,y,Margin,y+value.Height),g);Stroke(c,new(Margin,y),new(Width-Margin,y),Border,.4f);x=Margin;for(int col=0;col<widths.Length;col++){float tx=x+pad;if(col==5&&value.Source.Color.Length>0){Swatch(c,value.Source.Color,tx,y+2);tx+=11;}for(int line=0;line<value.Lines[col].Length;line++)Text(c,value.Lines[col][line],tx,y+pad+font*.925f+line*lineHeight,font,value.Lines[col][line].Contains("DA DEFINIRE")?SKColor.Parse("#A54E00"):Ink,col<2);Stroke(c,new(x,y),new(x,y+value.Height),Border,.35f);x+=widths[col];}Stroke(c,new(Width-Margin,y),new(Width-Margin,y+value.Height),Border,.35f);y+=value.Height;Stroke(c,new(Margin,y),new(Width-Margin,y),Border,.4f);}}
        // The paint is set to the footer size before measuring, so the page label ends flush with
        // the right margin.
        Stroke(c,new(Margin,Height-30),new(Width-Margin,Height-30),Orange,1);Text(c,"> Ramo splice | Tagli con scorta, arrotondati a 10 mm | ≈ AWG stimato",Margin,Height-17,6.5f,Muted);string page=$"Pagina {number} / {total}";Set(7,Muted);Text(c,page,Width-Margin-paint.MeasureText(page),Height-17,7,Muted);
    }
    /// <summary>
    /// Always returns at least one line. An empty value gives a single empty string, so every cell
    /// adds to row height.
    /// </summary>
    private string[] Wrap(string value,float width,bool strong)
    {
        // Words are added while the measured line stays within width. Measuring uses the same size
        // and weight the cell is drawn with.
        Set(font,Ink,strong); List<string> output=[];foreach(string paragraph in value.Replace("\r\n","\n").Replace('\r','\n').Split('\n')){string line="";foreach(string word in Regex.Split(paragraph.Trim(),@"\s+").Where(w=>w.Length>0)){var test=line.Length==0?word:line+" "+word;if(paint.MeasureText(test)<=width)line=test;else
            {
                if(line.Length>0){output.Add(line);line="";}
                // A word wider than a whole line is broken rune by rune, so surrogate pairs stay
                // whole. Each line keeps at least one rune, even if that rune alone is too wide.
                foreach(var rune in word.EnumerateRunes()){string letter=rune.ToString();
                if(line.Length>0&&paint.MeasureText(line+letter)>width){output.Add(line);line="";}
                line+=letter;
                }
            }}output.Add(line);}return [.. output];
    }
    /// <summary>
    /// Returns the text unchanged when it fits. Otherwise it adds runes while the text plus "..."
    /// still fits, so if even one rune is too wide, only "..." is returned.
    /// </summary>
    private string Short(string text,float width,float size,bool strong=false){Set(size,Ink,strong);if(paint.MeasureText(text)<=width)return text;string result="";foreach(var n in text.EnumerateRunes()){string next=result+n+"...";if(paint.MeasureText(next)>width)break;result+=n;}return result+"...";}
    private void Set(float size,SKColor color,bool strong=false){paint.Typeface=strong?bold:regular;paint.TextSize=size;paint.Color=color;paint.Style=SKPaintStyle.Fill;}
    private void Text(SKCanvas c,string text,float x,float y,float size,SKColor color,bool strong=false){Set(size,color,strong);c.DrawText(text,x,y,paint);}
    private void Fill(SKCanvas c,SKRect rect,SKColor color){paint.Style=SKPaintStyle.Fill;paint.Color=color;c.DrawRect(rect,paint);}
    private void Stroke(SKCanvas c,SKPoint a,SKPoint b,SKColor color,float width){paint.Style=SKPaintStyle.Stroke;paint.Color=color;paint.StrokeWidth=width;c.DrawLine(a,b,paint);paint.Style=SKPaintStyle.Fill;}
    private static SKImage? LoadImage(string key)
    {
        try
        {
            // Keys with any directory part are rejected, so a key can name only a file.
            if(string.IsNullOrWhiteSpace(key)||Path.GetFileName(key)!=key||key.Contains('/')||key.Contains('\\'))return null;
            string? path=null;
            // For library assets the colour image is preferred, and the neutral one is used only
            // when the colour file is missing.
            if(ConnectorLibraryWindow.IsLocalAsset(key)){var color=ConnectorLibraryWindow.ColorAssetPath(key);var neutral=ConnectorLibraryWindow.AssetPath(key);path=File.Exists(color)?color:File.Exists(neutral)?neutral:null;}
            else if(key=="TE_1-2303812-1")path=Path.Combine(AppContext.BaseDirectory,"ConnectorAssets","1-2303812-1","SIDE.png");
            // I/O, permission and argument errors leave this connector showing the placeholder
            // instead of stopping the print.
            return path!=null&&File.Exists(path)?SKImage.FromEncodedData(path):null;
        }
        catch(IOException){return null;}catch(UnauthorizedAccessException){return null;}catch(ArgumentException){return null;}
    }
    /// <summary>
    /// The image is scaled evenly to fit the box with a 4-point side and 3-point top/bottom inset,
    /// then centred. For example, a 400×200 image in a 131×62 box uses min(123/400, 56/200) = 0.28
    /// and draws at 112×56. Filter quality is raised for this one draw and then reset.
    /// </summary>
    private void DrawImage(SKCanvas c,HarnessNode node,SKRect area){Fill(c,area,SKColors.White);paint.Style=SKPaintStyle.Stroke;paint.Color=Border;paint.StrokeWidth=.35f;c.DrawRect(area,paint);paint.Style=SKPaintStyle.Fill;var image=images.GetValueOrDefault(node.Id);if(image is null){Text(c,"Immagine non disponibile",area.Left+5,area.MidY+2,7,Muted);return;}float scale=Math.Min((area.Width-8)/image.Width,(area.Height-6)/image.Height);var target=SKRect.Create(area.MidX-image.Width*scale/2,area.MidY-image.Height*scale/2,image.Width*scale,image.Height*scale);paint.Color=SKColors.White;paint.FilterQuality=SKFilterQuality.High;c.DrawImage(image,target,paint);paint.FilterQuality=SKFilterQuality.None;}
    /// <summary>
    /// Unknown or empty groups return white, which Draw treats as no stripe.
    /// </summary>
    private static SKColor GroupColor(string group)=>SKColor.Parse(group is "Masse sensori" or "Masse"?"#E7DBF8":group=="Masse potenza"?"#CDEBDA":group=="Iniettori"?"#D1ECF6":group=="Riferimenti / alimentazioni"?"#FFE7B0":group=="Reti dati"?"#E0E8FA":"#FFFFFF");
    /// <summary>
    /// A value like "ROSSO/NERO" fills the square red, then its right half black. Unknown names
    /// show grey, and any third colour is ignored.
    /// </summary>
    private void Swatch(SKCanvas c,string value,float x,float y){static SKColor Color(string name)=>name.Trim().ToUpperInvariant() switch{"BIANCO"=>SKColors.White,"NERO"=>SKColors.Black,"ROSSO"=>SKColors.Red,"BLU"=>SKColors.Blue,"VERDE"=>SKColors.Green,"GIALLO"=>SKColors.Yellow,"ARANCIONE"=>SKColors.Orange,"VIOLA"=>SKColors.Purple,"MARRONE"=>SKColors.Brown,"ROSA"=>SKColors.Pink,_=>SKColors.Gray};string[] colors=value.Split('/');Fill(c,new(x,y,x+7,y+7),Color(colors[0]));if(colors.Length>1)Fill(c,new(x+3.5f,y,x+7,y+7),Color(colors[1]));paint.Style=SKPaintStyle.Stroke;paint.Color=Muted;paint.StrokeWidth=.4f;c.DrawRect(new(x,y,x+7,y+7),paint);paint.Style=SKPaintStyle.Fill;}
    /// <summary>
    /// Entries in images can be null, hence the null-conditional dispose.
    /// </summary>
    public void Dispose(){foreach(var image in images.Values)image?.Dispose();paint.Dispose();regular.Dispose();bold.Dispose();}
}
