/*
 * Names four editor tools: Select, Harness, Branch and Connector.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using ValmeLix.Models;

namespace ValmeLix.Controls;

public enum EditorTool { Select, Harness, Branch, Connector }
