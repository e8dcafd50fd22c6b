/*
 * Produces the front technical image for a model folder. A FRONT_TECH_STEP.png in the folder is
 * returned unchanged. Otherwise Stl2DRenderer draws original.stl into a temporary PNG. That image
 * is then rotated in quarter turns and mirrored as info.json says, and saved under FileName. The
 * saved image is a cache, rebuilt only when it is older than info.json or the STL.
 */
using System.Text.Json;
using SkiaSharp;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace ValmeLix
{
internal static class FrontTechnicalRenderer
{
 public const string FileName="FRONT_TECH_GEOM_V128.png";
 public static string Ensure(string folder)
 {
  var stepFront=Path.Combine(folder,"FRONT_TECH_STEP.png");
  if(File.Exists(stepFront))return stepFront;
  var stl=Path.Combine(folder,"original.stl"); var info=Path.Combine(folder,"info.json");
  var output=Path.Combine(folder,FileName);
  if(!File.Exists(stl)||!File.Exists(info))throw new FileNotFoundException("Modello STL o info.json assente");
  // The cached output is reused only when written no earlier than both inputs; editing either one
  // forces a new render.
  if(File.Exists(output)&&File.GetLastWriteTimeUtc(output)>=File.GetLastWriteTimeUtc(info)&&File.GetLastWriteTimeUtc(output)>=File.GetLastWriteTimeUtc(stl))return output;
  using var doc=JsonDocument.Parse(File.ReadAllText(info)); var root=doc.RootElement;
  // The view index is clamped to 0..5 and defaults to 4; missing turns mean no rotation and
  // missing flip flags mean no mirroring.
  var pinoutView=root.TryGetProperty("pinoutView",out var pv)?Math.Clamp(pv.GetInt32(),0,5):4;
  var pinTurns=root.TryGetProperty("pinTurns",out var turns)?turns.GetInt32():0;
  var flipH=root.TryGetProperty("pinFlipH",out var fh)&&fh.GetBoolean(); var flipV=root.TryGetProperty("pinFlipV",out var fv)&&fv.GetBoolean();
  var temp=Path.Combine(folder,"_FRONT_GEOM_TEMP.png");
  Stl2DRenderer.RenderTechnical(stl,pinoutView,temp);
  try
  {
   using var source=SKBitmap.Decode(temp)??throw new InvalidDataException("Render tecnico non valido");
   // Negative turns are normalised, e.g. -1 gives ((-1%4)+4)%4 = 3; odd quarters swap the sides,
   // so a 200x100 render with one turn becomes 100x200.
   var quarter=((pinTurns%4)+4)%4; var w=quarter%2==0?source.Width:source.Height; var h=quarter%2==0?source.Height:source.Width;
   using var modified=new SKBitmap(w,h,false); using var canvas=new SKCanvas(modified);
   // Each call applies before the earlier ones, so the centred bitmap is rotated first, then
   // mirrored, then moved to the middle of the new canvas.
   canvas.Clear(SKColors.Transparent); canvas.Translate(w/2f,h/2f); canvas.Scale(flipH?-1:1,flipV?-1:1); canvas.RotateDegrees(quarter*90);
   canvas.DrawBitmap(source,-source.Width/2f,-source.Height/2f);
   using var image=SKImage.FromBitmap(modified); using var data=image.Encode(SKEncodedImageFormat.Png,100); using var outStream=File.Create(output); data.SaveTo(outStream);
  }
  finally{try{File.Delete(temp);}catch{}}
  return output;
 }
}
}
