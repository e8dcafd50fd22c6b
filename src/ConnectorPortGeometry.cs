/*
 * Finds anchor points along the opaque outline of a connector image and caches them by file path.
 * Read scans every row for its leftmost and rightmost pixel with alpha of at least 128, and every
 * column for its top and bottom one. Each anchor gets a unit direction pointing outward. A cached
 * result is reused until the file's last write time changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ValmeLix.Models;
using SkiaSharp;

namespace ValmeLix;

/// <summary>Ancoraggi lungo il bordo reale della spina.</summary>
public static class ConnectorPortGeometry
{
    private static readonly Dictionary<string,(DateTime Time,HarnessCableAttachment[] Ports)> Cache=new();
    public static void ClearCache()=>Cache.Clear();
    public static HarnessCableAttachment[] Read(string path)
    {
        if(!File.Exists(path))return Array.Empty<HarnessCableAttachment>();
        var time=File.GetLastWriteTimeUtc(path);
        if(Cache.TryGetValue(path,out var cached)&&cached.Time==time)return cached.Ports;
        using var bitmap=SKBitmap.Decode(path);if(bitmap==null)return Array.Empty<HarnessCableAttachment>();
        var w=bitmap.Width;var h=bitmap.Height;var points=new List<HarnessCableAttachment>();
        // Coordinates are pixel centres measured from the image centre and scaled to the image
        // size: with width 100, x=0 gives 0.5/100-0.5 = -0.495.
        void Add(int x,int y,double nx,double ny){points.Add(new(){X=(x+.5)/w-.5,Y=(y+.5)/h-.5,DirectionX=nx,DirectionY=ny});}
        for(var y=0;y<h;y++)
        {
            var start=-1;var end=-1;
            for(var x=0;x<w;x++)if(bitmap.GetPixel(x,y).Alpha>=128){if(start<0)start=x;end=x;}
            if(start>=0){Add(start,y,-1,0);Add(end,y,1,0);}
        }
        for(var x=0;x<w;x++)
        {
            var start=-1;var end=-1;
            for(var y=0;y<h;y++)if(bitmap.GetPixel(x,y).Alpha>=128){if(start<0)start=y;end=y;}
            if(start>=0){Add(x,start,0,-1);Add(x,end,0,1);}
        }
        var result=points.ToArray();Cache[path]=(time,result);return result;
    }
}
