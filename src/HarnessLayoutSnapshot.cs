/*
 * Declares two immutable records that pair PNG image bytes with a string-keyed map of named nodes,
 * each holding float position and edge values.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;
namespace ValmeLix;
/// <summary>
/// The record stores X, Y and the four edge values independently, and nothing here ties the point
/// to the edges.
/// </summary>
public sealed record HarnessPrintNode(
    string Id,
    string Name,
    float X,
    float Y,
    float Left,
    float Top,
    float Right,
    float Bottom);
/// <summary>
/// Png is a byte array, so the generated record equality compares it by reference, not by its
/// bytes.
/// </summary>
public sealed record HarnessLayoutSnapshot(byte[] Png, IReadOnlyDictionary<string, HarnessPrintNode> Nodes);
