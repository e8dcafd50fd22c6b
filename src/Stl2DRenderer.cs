/*
 * Loads an STL mesh, binary or ASCII, as triangles and draws 2D PNG images of it seen along the
 * model axes. Load parses and filters the file, and Project turns each vertex into image X and Y
 * plus a depth Z, where larger Z is nearer the viewer. Render and RenderTechnical both fit the
 * projected bounds into a square canvas, draw, crop to the shape plus a margin and encode a PNG.
 * Render draws shaded, depth-sorted triangles for six views. RenderTechnical builds a per-pixel
 * depth and normal buffer for one view and turns jumps in depth or normal into thick black
 * outlines on white.
 */
namespace ValmeLix;

using System.Buffers;using System.Globalization;using System.Numerics;using System.Text;

using SkiaSharp;

internal static class Stl2DRenderer
{
    private readonly record struct Tri(Vector3 A,Vector3 B,Vector3 C);
    /// <summary>
    /// Z is the mean projected depth used to sort faces, A to C are canvas points, and Shade is the
    /// grey level.
    /// </summary>
    private readonly record struct Face(float Z,SKPoint A,SKPoint B,SKPoint C,byte Shade);
    private static Vector3 ReadVec(BinaryReader br)=>new(br.ReadSingle(),br.ReadSingle(),br.ReadSingle());
    /// <summary>
    /// Binary is tried first, and text is read only when the binary size check fails.
    /// </summary>
    private static List<Tri> Load(string path)
    {
        if(new FileInfo(path).Length>120_000_000)throw new InvalidDataException("STL troppo grande (massimo 120 MB).");
        using var fs=File.OpenRead(path);
        // leaveOpen is true, so disposing this reader at the end of the block keeps fs usable for
        // the text fallback.
        if(fs.Length>=84){fs.Position=80;using var br=new BinaryReader(fs,Encoding.ASCII,true);
            uint count=br.ReadUInt32();
            // A file counts as binary only if its length is exactly 84 bytes plus 50 per declared
            // triangle. For example, a count of 2 needs exactly 184 bytes.
            if(count>0&&count<=500000&&84UL+(ulong)count*50UL==(ulong)fs.Length)
            {
                var binTris=new List<Tri>((int)count);
                // Each 50-byte record is a facet normal, three vertices and a 2-byte attribute.
                // The stored normal is discarded because normals are recomputed from the vertices.
                // Triangles with any non-finite coordinate are dropped.
                for(int i=0;i<(int)count;i++){_=ReadVec(br);var a=ReadVec(br);var b=ReadVec(br);var c=ReadVec(br);br.ReadUInt16();if(Valid(a)&&Valid(b)&&Valid(c))binTris.Add(new Tri(a,b,c));}
                return binTris;
            }
        }
        // The reader honours a byte-order mark and otherwise decodes UTF-8.
        fs.Position=0;using var sr=new StreamReader(fs,Encoding.UTF8,true);var tris=new List<Tri>();var pts=new List<Vector3>(3);string? line;
        while((line=sr.ReadLine())is not null)
        {
            var parts=line.Trim().Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries);
            // Only "vertex" lines with three coordinate tokens count, so facet, loop and end lines
            // are skipped.
            if(parts.Length<4||parts[0]!="vertex")continue;
            if(float.TryParse(parts[1],NumberStyles.Float,CultureInfo.InvariantCulture,out float x)&&
               float.TryParse(parts[2],NumberStyles.Float,CultureInfo.InvariantCulture,out float y)&&
               float.TryParse(parts[3],NumberStyles.Float,CultureInfo.InvariantCulture,out float z))
            {
                pts.Add(new Vector3(x,y,z));
                // Every three consecutive parsed vertices form one triangle, whatever the facet
                // structure. The buffer is cleared even when the triple is rejected.
                if(pts.Count==3){if(pts.All(Valid))tris.Add(new Tri(pts[0],pts[1],pts[2]));pts.Clear();}
            }
            // The limit is checked after every line, so reading stops as soon as the 500,001st
            // triangle is added.
            if(tris.Count>500000)throw new InvalidDataException("STL oltre 500.000 triangoli.");
        }
        if(tris.Count==0)throw new InvalidDataException("Nessun triangolo STL valido.");return tris;
    }
    private static bool Valid(Vector3 v)=>float.IsFinite(v.X)&&float.IsFinite(v.Y)&&float.IsFinite(v.Z);
    /// <summary>
    /// Views come in pairs along one axis with opposite depth sign: 0 and 1 show model Y and Z, 2
    /// and 3 show X and Z, and 4 and 5 show X and Y. Image Y grows downward, so model Z is negated
    /// to point up. For example, view 0 maps (1,2,3) to (2,-3,1).
    /// </summary>
    private static Vector3 Project(Vector3 v,int view)=>view switch{0=>new(v.Y,-v.Z,v.X),1=>new(-v.Y,-v.Z,-v.X),2=>new(-v.X,-v.Z,v.Y),3=>new(v.X,-v.Z,-v.Y),4=>new(v.X,-v.Y,v.Z),_=>new(-v.X,-v.Y,-v.Z)};
    public static (double X,double Y,double Z) GetDimensions(string input)
    {
        // The whole file is reloaded on each call, and each extent is the max minus min over all
        // vertices.
        var v=Load(input).SelectMany(t=>new[]{t.A,t.B,t.C}).ToArray();
        return(v.Max(x=>x.X)-v.Min(x=>x.X),v.Max(x=>x.Y)-v.Min(x=>x.Y),v.Max(x=>x.Z)-v.Min(x=>x.Z));
    }
    /// <summary>
    /// The axis pairs must stay in step with Project.
    /// </summary>
    public static (double Width,double Height) ViewDimensions((double X,double Y,double Z) d,int view)
        =>view is 0 or 1?(d.Y,d.Z):view is 2 or 3?(d.X,d.Z):(d.X,d.Y);
    /// <summary>
    /// Holds a uniform scale plus offsets from projected units to 1100-pixel canvas pixels.
    /// </summary>
    private struct ViewTransform{public float scale;public float ox;public float oy;}
    public static string[] Render(string input,string folder)
    {
        var tris=Load(input);Directory.CreateDirectory(folder);var outputs=new string[6];
        for(int view=0;view<6;view++)
        {
            var pts=tris.SelectMany(t=>new[]{Project(t.A,view),Project(t.B,view),Project(t.C,view)}).ToArray();float minX=pts.Min(x=>x.X),maxX=pts.Max(x=>x.X),minY=pts.Min(x=>x.Y),maxY=pts.Max(x=>x.Y);
            float maxDim=Math.Max(maxX-minX,maxY-minY);if(maxDim<1e-5f)throw new InvalidDataException("Geometria STL degenerata.");
            // The longer extent spans 960 pixels and the shape is centred. For extents 10 by 5
            // with minimum (0,0), the scale is 96, ox is 70 and oy is 310.
            var m=new ViewTransform{scale=960/maxDim};m.ox=(1100-(maxX-minX)*m.scale)/2-minX*m.scale;m.oy=(1100-(maxY-minY)*m.scale)/2-minY*m.scale;
            var faces=new List<Face>(tris.Count);
            for(int i=0;i<tris.Count;i++)
            {
                // Triangles whose cross product is nearly zero have no area and are skipped.
                var t=tris[i];var a=Project(t.A,view);var b=Project(t.B,view);var c=Project(t.C,view);var n=Vector3.Cross(b-a,c-a);if(n.LengthSquared()<1e-14f)continue;
                // Abs makes the brightness independent of winding, so triangles facing away from
                // the fixed light direction are lit like those facing it.
                float illum=Math.Abs(Vector3.Dot(Vector3.Normalize(n),Vector3.Normalize(new(-.42f,-.52f,.74f))));
                // Lambert diffusion plus a tight specular lobe.
                float spec=18f*MathF.Pow(illum,9f);
                // With illum 1 the shade is 25+65+18=108, and with illum 0 it is 25, so the clamp
                // keeps the result inside 22 to 112.
                byte shade=(byte)Math.Clamp(25+(illum*65f)+spec,22,112);
                faces.Add(new Face((a.Z+b.Z+c.Z)/3,ToScreen(a,ref m),ToScreen(b,ref m),ToScreen(c,ref m),shade));
            }
            // Ascending mean depth means nearer faces are painted last and cover farther ones.
            faces.Sort((a,b)=>a.Z.CompareTo(b.Z));
            // Sx and Sy apply the same mapping as ToScreen and are used for the crop bounds.
            float Sx(float logical)=>logical*m.scale+m.ox;
            float Sy(float logical)=>logical*m.scale+m.oy;
            using var source=new SKBitmap(new SKImageInfo(1100,1100,SKColorType.Rgba8888,SKAlphaType.Premul));
            using(var c=new SKCanvas(source)){c.Clear(SKColors.Transparent);using var p=new SKPaint{IsAntialias=true,Style=SKPaintStyle.Fill};using var path=new SKPath();
                // Blue gets 8 more than red and green, capped at 255.
                foreach(var f in faces){path.Reset();path.MoveTo(f.A);path.LineTo(f.B);path.LineTo(f.C);path.Close();p.Color=new SKColor(f.Shade,f.Shade,(byte)Math.Min(255,f.Shade+8));c.DrawPath(path,p);}}
            outputs[view]=Path.Combine(folder,$"VIEW_{view}.png");
            // The crop is the projected bounds on the canvas plus a 12-pixel margin, clamped to
            // the canvas.
            int cropLeft=Math.Max(0,(int)MathF.Floor(Sx(minX))-12),cropTop=Math.Max(0,(int)MathF.Floor(Sy(minY))-12);
            int cropRight=Math.Min(1100,(int)MathF.Ceiling(Sx(maxX))+12),cropBottom=Math.Min(1100,(int)MathF.Ceiling(Sy(maxY))+12);
            var cropRect=new SKRectI(cropLeft,cropTop,cropRight,cropBottom);
            // Max(1, ...) keeps the bitmap at least 1×1.
            using var visibleRender=new SKBitmap(new SKImageInfo(Math.Max(1,cropRight-cropLeft),Math.Max(1,cropBottom-cropTop),SKColorType.Rgba8888,SKAlphaType.Premul));
            using(var canvas=new SKCanvas(visibleRender)){canvas.Clear(SKColors.Transparent);canvas.DrawBitmap(source,cropRect,new SKRect(0,0,visibleRender.Width,visibleRender.Height));}
            using var outImage=SKImage.FromBitmap(visibleRender);using var data=outImage.Encode(SKEncodedImageFormat.Png,100);using var fsOut=File.Create(outputs[view]);data.SaveTo(fsOut);
        }
        return outputs;
    }
    /// <summary>Renderer tecnico 900×900: contorni neri su sfondo bianco per una singola vista.</summary>
    public static void RenderTechnical(string input, int view, string output)
    {
        // The same centring as Render is used, with 800 pixels for the longer extent on a
        // 900-pixel canvas.
        var tris = Load(input).Select(t => new Tri(Project(t.A, view), Project(t.B, view), Project(t.C, view))).ToArray();
        float minX = tris.Min(t => MathF.Min(t.A.X, MathF.Min(t.B.X, t.C.X)));
        float maxX = tris.Max(t => MathF.Max(t.A.X, MathF.Max(t.B.X, t.C.X)));
        float minY = tris.Min(t => MathF.Min(t.A.Y, MathF.Min(t.B.Y, t.C.Y)));
        float maxY = tris.Max(t => MathF.Max(t.A.Y, MathF.Max(t.B.Y, t.C.Y)));
        float maxDim = MathF.Max(maxX - minX, maxY - minY);
        if (maxDim <= 1e-6f) throw new InvalidDataException("Vista STL degenerata");
        const int W = 900, H = 900; float scale = 800f / maxDim, ox = (W - (maxX - minX) * scale) / 2 - minX * scale, oy = (H - (maxY - minY) * scale) / 2 - minY * scale;
        // Analytic rasterizer with orientation-agnostic barycentrics (mirrored views can
        // change STL triangle winding). For each covered pixel we retain the normal and z_max.
        var depth = new float[W * H]; Array.Fill(depth, float.NegativeInfinity);
        var normal = new Vector3[W * H];
        foreach (var t in tris)
        {
            var raw=Vector3.Cross(t.B-t.A,t.C-t.A);if(raw.LengthSquared()<1e-12f)continue;
            var n=Vector3.Normalize(raw);float ax=t.A.X*scale+ox,ay=t.A.Y*scale+oy,bx=t.B.X*scale+ox,by=t.B.Y*scale+oy,cx=t.C.X*scale+ox,cy=t.C.Y*scale+oy;
            // den is twice the signed screen area. Its sign follows the winding, so dividing by it
            // keeps the weights positive inside the triangle either way. A near-zero den means the
            // triangle is edge-on.
            float den=(by-cy)*(ax-cx)+(cx-bx)*(ay-cy);if(MathF.Abs(den)<1e-8f)continue;
            int minPx=Math.Max(0,(int)MathF.Floor(MathF.Min(ax,MathF.Min(bx,cx))));int maxPx=Math.Min(W-1,(int)MathF.Ceiling(MathF.Max(ax,MathF.Max(bx,cx))));
            int minPy=Math.Max(0,(int)MathF.Floor(MathF.Min(ay,MathF.Min(by,cy))));int maxPy=Math.Min(H-1,(int)MathF.Ceiling(MathF.Max(ay,MathF.Max(by,cy))));
            for(int y=minPy;y<=maxPy;y++)for(int x=minPx;x<=maxPx;x++)
            {
                // Weights are taken at pixel centres. A centre lying on vertex A gives wa 1 and wb
                // 0.
                float px=x+.5f,py=y+.5f;float wa=((by-cy)*(px-cx)+(cx-bx)*(py-cy))/den,wb=((cy-ay)*(px-cx)+(ax-cx)*(py-cy))/den,wc=1-wa-wb;
                // Analytic coverage with a tiny epsilon against shared triangle edges.
                if(wa<-1e-4f||wb<-1e-4f||wc<-1e-4f)continue;
                // The largest interpolated z is kept per pixel, together with that face's normal.
                float z=wa*t.A.Z+wb*t.B.Z+wc*t.C.Z;int idx=y*W+x;if(z>depth[idx]){depth[idx]=z;normal[idx]=n;}
            }
        }
        float minZ=tris.Min(t=>MathF.Min(t.A.Z,MathF.Min(t.B.Z,t.C.Z)));float maxZ=tris.Max(t=>MathF.Max(t.A.Z,MathF.Max(t.B.Z,t.C.Z)));
        // Tolerance is the larger of 1.2% of the depth range and 0.12% of the planar extent. For a
        // depth range of 100 and maxDim 50, it is max(1.2, 0.06) = 1.2.
        float depthTolerance=MathF.Max((maxZ-minZ)*.012f,maxDim*.0012f);
        using var logical=new SKBitmap(new SKImageInfo(W,H,SKColorType.Rgba8888,SKAlphaType.Premul));
        for(int y=0;y<H;y++)for(int x=0;x<W;x++)
        {
            int idx=y*W+x;if(float.IsNegativeInfinity(depth[idx])){logical.SetPixel(x,y,SKColors.Transparent);continue;}
            bool edge=false;
            // All four neighbours are checked, so the silhouette is marked on every side of the
            // shape, the top and left included.
            foreach(var(dx,dy)in new[]{(1,0),(0,1),(-1,0),(0,-1)})
            {
                int nx=x+dx,ny=y+dy;
                // Treat holes and the image boundary as background for the contour mask.
                if(nx<0||ny<0||nx>=W||ny>=H||float.IsNegativeInfinity(depth[ny*W+nx])){edge=true;break;}
                // An edge is a depth jump above the tolerance or normals at more than about 38.7
                // degrees, since acos 0.78 is about 38.7. Abs ignores normal orientation.
                int ni=ny*W+nx;if(MathF.Abs(depth[idx]-depth[ni])>depthTolerance||MathF.Abs(Vector3.Dot(normal[idx],normal[ni]))<.78f){edge=true;break;}
            }
            logical.SetPixel(x,y,edge?SKColors.Black:SKColors.White);
        }
        // Ispessisci i contorni disegnando un cerchio antialias su ogni pixel nero.
        using(var mask=new SKBitmap(new SKImageInfo(W,H,SKColorType.Rgba8888,SKAlphaType.Premul))){using(var c=new SKCanvas(mask)){c.Clear(SKColors.Transparent);c.DrawBitmap(logical,0,0);using var p=new SKPaint{Color=SKColors.Black,Style=SKPaintStyle.Fill,IsAntialias=true};for(int y=0;y<H;y++)for(int x=0;x<W;x++){var px=logical.GetPixel(x,y);if(px.Alpha>127&&px.Red<64&&px.Green<64&&px.Blue<64)c.DrawCircle(x+.5f,y+.5f,4.2f,p);}}using var canvas=new SKCanvas(logical);canvas.Clear(SKColors.Transparent);canvas.DrawBitmap(mask,0,0);}
        // The crop uses a 10-pixel margin around the mapped bounds, clamped to the canvas. Black
        // circles within that margin survive the crop.
        int crop_left=Math.Max(0,(int)MathF.Floor(minX*scale+ox)-10),crop_top=Math.Max(0,(int)MathF.Floor(minY*scale+oy)-10);
        int crop_right=Math.Min(W,(int)MathF.Ceiling(maxX*scale+ox)+10),crop_bottom=Math.Min(H,(int)MathF.Ceiling(maxY*scale+oy)+10);
        using var crop=new SKBitmap(crop_right-crop_left,crop_bottom-crop_top,false);
        using(var c=new SKCanvas(crop)){c.Clear(SKColors.Transparent);c.DrawBitmap(logical,new SKRectI(crop_left,crop_top,crop_right,crop_bottom),new SKRect(0,0,crop.Width,crop.Height));}
        using var image=SKImage.FromBitmap(crop);using var data=image.Encode(SKEncodedImageFormat.Png,100);using var stream=File.Create(output);data.SaveTo(stream);
    }
    /// <summary>
    /// Applies the view's scale and offsets to a projected point, giving canvas pixel coordinates.
    /// </summary>
    private static SKPoint ToScreen(Vector3 a,ref ViewTransform m)=>new(a.X*m.scale+m.ox,a.Y*m.scale+m.oy);
}
