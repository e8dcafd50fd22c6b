/*
 * Holds a wire routing mode name together with its chosen segment identifiers.
 */
using System.Collections.Generic;
using ValmeLix.Models;
namespace ValmeLix;
public sealed record WireRouteChoice(string Mode,List<string> SegmentIds);
