/*
 * A text box and a drop-down button share a popup list of font names. Typing filters the list and
 * opens the popup, and hovering or arrowing through entries sets a temporary hover preview.
 * Choose, reached by left-click or Enter, commits an entry. Every change that can affect the
 * preview raises PreviewChanged, so a host can redraw using PreviewFont. The _updating flag keeps
 * the text and selection handlers quiet while the control rewrites its own text or list. SetFonts
 * must fill the name list first; until then SelectedFont is null and the preview falls back to the
 * committed font.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace ValmeLix.Controls;

/// <summary>
/// A font field that either accepts a typed font name or opens the installed-font list.
/// Hovering an entry previews it immediately; closing without selecting goes back to the
/// committed font.
/// </summary>
public sealed class LabelFontPicker : UserControl
{
    private readonly TextBox _search = new() { Name = "LabelFontSearch", Watermark = "Cerca o scegli un font" };
    private readonly Button _open = new()
    {
        Name = "LabelFontOpen", Content = "▾", Width = 34, Padding = new Thickness(0), Focusable = false
    };
    private readonly ListBox _options = new() { Name = "LabelFontOptions", MaxHeight = 210 };
    private readonly TextBlock _empty = new() { Text = "Nessun font trovato", Margin = new Thickness(10) };
    private readonly Popup _popup = new() { Placement = PlacementMode.Bottom, IsLightDismissEnabled = true, OverlayDismissEventPassThrough = true };

    /// <summary>
    /// Filled by SetFonts with duplicates removed case-insensitively; Filter narrows this full
    /// list.
    /// </summary>
    private readonly List<string> _names = [];
    /// <summary>
    /// The committed font, which Escape restores to the text box. It can hold a name missing from
    /// _names if SetFonts was given an unknown current font.
    /// </summary>
    private string? _chosen = "Segoe UI";
    /// <summary>
    /// Set by pointer-enter or arrow selection while the popup is open. Typing, choosing or closing
    /// the popup clears it.
    /// </summary>
    private string? _hover;
    /// <summary>
    /// True while the control changes its own text or list, so the text and selection handlers
    /// ignore those changes.
    /// </summary>
    private bool _updating;

    public event EventHandler? PreviewChanged;
    public IReadOnlyList<string> FontNames => _names;
    public string Text
    {
        get => _search.Text ?? "";
        set => _search.Text = value;
    }
    /// <summary>The font the part would get if committed now - only one that is installed.</summary>
    public string? SelectedFont => _names.FirstOrDefault(n => string.Equals(n, Text.Trim(), StringComparison.OrdinalIgnoreCase));
    /// <summary>What to draw right now: the hovered entry, else the typed/committed one.</summary>
    public string? PreviewFont => _hover ?? SelectedFont ?? _chosen;
    /// <summary>
    /// Setting true opens with the full unfiltered list; false only closes.
    /// </summary>
    public bool IsDropDownOpen
    {
        get => _popup.IsOpen;
        set { if (value) Open(filtered: false); else _popup.IsOpen = false; }
    }

    public LabelFontPicker()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(_search);
        Grid.SetColumn(_open, 1);
        grid.Children.Add(_open);

        var pop = new Grid();
        pop.Children.Add(_options);
        pop.Children.Add(_empty);
        _popup.Child = new Border { Child = pop, Background = Brushes.White, BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3) };
        _popup.PlacementTarget = grid;
        // Pointer input over the picker itself passes through the open popup's overlay.
        _popup.OverlayInputPassThroughElement = this;
        grid.Children.Add(_popup);
        Content = grid;

        _options.ItemTemplate = new FuncDataTemplate<string>((name, _) =>
        {
            var item = new TextBlock { Text = name, Tag = name, Padding = new Thickness(5, 3), Background = Brushes.Transparent };
            // Hover counts only while the popup is open, so items passed over after closing leave
            // the preview alone.
            item.PointerEntered += (_, _) =>
            {
                if (_popup.IsOpen)
                {
                    _hover = name;
                    Changed();
                }
            };
            return item;
        });

        _search.PropertyChanged += (_, change) =>
        {
            if (change.Property != TextBox.TextProperty || _updating) return;
            _hover = null;                // typing takes over the preview
            Filter(Text.Trim());
            // Opens only once attached to a top-level. Text set before then just filters the list.
            if (TopLevel.GetTopLevel(this) is not null) Open(filtered: true);
            Changed();
        };
        _open.Click += (_, _) =>
        {
            if (_popup.IsOpen) { _popup.IsOpen = false; return; }
            Open(filtered: false);
            _search.Focus();
            _search.SelectAll();
        };
        _options.SelectionChanged += (_, _) =>
        {
            if (_updating || !_popup.IsOpen) return;
            _hover = _options.SelectedItem as string;   // arrows move the preview too
            Changed();
        };
        _options.PointerReleased += (_, e) =>
        {
            // Only a left-button release commits the selected entry; other buttons leave it as a
            // preview.
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            if (_options.SelectedItem is string chosen)
            {
                Choose(chosen);
                e.Handled = true;
            }
        };
        _popup.Closed += (_, _) => { _hover = null; Changed(); };
        // Tunnel routing lets HandleKey see arrows, Enter, Escape and Tab before the text box or
        // list acts on them. The list gets its own registration because it sits inside the popup.
        AddHandler(KeyDownEvent, HandleKey, RoutingStrategies.Tunnel);
        _options.AddHandler(KeyDownEvent, HandleKey, RoutingStrategies.Tunnel);
        // Closes the popup when the picker leaves the visual tree.
        DetachedFromVisualTree += (_, _) => _popup.IsOpen = false;
    }

    public void SetFonts(IEnumerable<string> names, string current)
    {
        _names.Clear();
        _names.AddRange(names.Distinct(StringComparer.OrdinalIgnoreCase));
        // Adopts the installed spelling when one matches case-insensitively, e.g. "segoe ui"
        // becomes "Segoe UI". Otherwise it keeps current as given.
        _chosen = _names.FirstOrDefault(n => string.Equals(n, current, StringComparison.OrdinalIgnoreCase)) ?? current;
        // Guarded so that setting the text neither opens the popup nor clears the hover.
        _updating = true;
        Text = _chosen;
        _updating = false;
        Filter("");
        Changed();
    }

    private void Filter(string query)
    {
        _updating = true;
        var visible = _names.Where(n => n.Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray();
        _options.ItemsSource = visible;
        // Preselects the visible entry equal to the typed installed font. An exact comparison
        // suffices because SelectedFont returns the list's own spelling.
        _options.SelectedItem = visible.FirstOrDefault(n => n == SelectedFont);
        // Exactly one of the list and the "no font" message is shown.
        _options.IsVisible = visible.Length > 0;
        _empty.IsVisible = visible.Length == 0;
        _updating = false;
    }

    private void Open(bool filtered)
    {
        if (!filtered) Filter("");
        // The popup is at least 100 wide and otherwise matches the picker's width.
        _popup.Width = Math.Max(100, Bounds.Width);
        _popup.IsOpen = true;
        // The scroll is posted so it runs after the popup has opened; the IsOpen check skips it if
        // the popup closed meanwhile.
        if (_options.SelectedItem is string selected)
            Dispatcher.UIThread.Post(() => { if (_popup.IsOpen) _options.ScrollIntoView(selected); });
    }

    private void Choose(string name)
    {
        _chosen = name;
        _hover = null;
        _updating = true;
        Text = name;
        _search.CaretIndex = name.Length;
        _updating = false;
        _popup.IsOpen = false;
        _search.Focus();
        Changed();
    }

    private void HandleKey(object? sender, KeyEventArgs e)
    {
        if (e.Key is Key.Down or Key.Up)
        {
            // When an arrow opens the popup, the typed filter stays only if the text differs from
            // the committed font; otherwise the full list shows.
            if (!_popup.IsOpen) Open(filtered: Text != _chosen);
            var count = _options.ItemCount;
            if (count > 0)
            {
                var index = _options.SelectedIndex;
                // With 5 items and none selected (-1), Up gives 4 and Down gives 0. Up from 0
                // stays at 0, and Down from 4 stays at 4.
                _options.SelectedIndex = e.Key == Key.Up
                    ? (index < 0 ? count - 1 : Math.Max(0, index - 1))
                    : Math.Min(index + 1, count - 1);
                _options.ScrollIntoView(_options.SelectedIndex);
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && _popup.IsOpen)
        {
            // The highlighted entry, else the typed installed font, else the single visible match.
            if (_options.SelectedItem is string highlighted) Choose(highlighted);
            else if (SelectedFont is { } typed) Choose(typed);
            else if (_options.ItemCount == 1 && _options.Items[0] is string only) Choose(only);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && _popup.IsOpen)
        {
            // Reverts the text without refiltering. Closing the popup then clears the hover
            // through the Closed handler.
            _updating = true;
            Text = _chosen ?? "";
            _updating = false;
            _popup.IsOpen = false;
            Changed();
            e.Handled = true;
        }
        else if (e.Key == Key.Tab && _popup.IsOpen)
        {
            // Left unhandled, so Tab still moves focus on.
            _popup.IsOpen = false;
        }
    }

    private void Changed() => PreviewChanged?.Invoke(this, EventArgs.Empty);
}
