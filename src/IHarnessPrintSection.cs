using System;
using SkiaSharp;

namespace ValmeLix;

/// <summary>A printable part of a harness document, laid out over one or more pages.</summary>
internal interface IHarnessPrintSection : IDisposable
{
    float Width { get; }
    float Height { get; }
    int PageCount { get; }
    /// <summary>
    /// index selects the section's own page; pageNumber and totalPages are supplied separately.
    /// </summary>
    void Draw(SKCanvas canvas, int index, int pageNumber, int totalPages);
}
