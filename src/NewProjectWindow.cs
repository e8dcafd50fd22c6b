/*
 * Shows a dialog asking the user to choose a construction mode for a new project or to open an
 * existing one. The choice is returned as the window's close result: "CLASSIC" or "MOTORSPORT"
 * from the two card buttons, and "OPEN" from the open button. Closing the window any other way
 * passes no result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ValmeLix;

public sealed class NewProjectWindow : Window
{
    public NewProjectWindow()
    {
        Title = "VOLTARIS | Seleziona tipo cablaggio";
        Width = 690;
        Height = 415;
        MinWidth = 610;
        MinHeight = 380;
        // CenterOwner positions the window over its owner when it is shown with one.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#F4F6F9"));

        var root = new StackPanel { Margin = new Thickness(26), Spacing = 18 };
        root.Children.Add(new TextBlock { Text = "NUOVO PROGETTO", FontSize = 25, FontWeight = FontWeight.Bold });
        root.Children.Add(new TextBlock { Text = "Scegli il metodo costruttivo prima di iniziare il disegno.", FontSize = 14 });

        // Both columns are equal star widths. The classic card stays in the default column 0, and
        // the 9-pixel inner margins on each card leave an 18-pixel gap between them.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        var classic = Card("CLASSIC HARNESS", "Fili prevalentemente longitudinali. Lunghezze percorso e riserve, senza calcolo elicoidale.", "CLASSIC");
        var mil = Card("MOTORSPORT / MIL-SPEC", "Costruzione concentrica: nucleo, strati, passo elicoidale, AWG20 e riempitivi.", "MOTORSPORT");
        classic.Margin = new Thickness(0, 0, 9, 0); mil.Margin = new Thickness(9, 0, 0, 0);
        // This replaces the grey border that Card sets, which makes the motorsport card stand out.
        mil.BorderBrush = new SolidColorBrush(Color.Parse("#F07810"));
        grid.Children.Add(classic); grid.Children.Add(mil); Grid.SetColumn(mil, 1);
        root.Children.Add(grid);

        var open = new Button { Content = "Apri progetto esistente", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(18, 9) };
        open.Click += (_, _) => Close("OPEN");
        root.Children.Add(open);
        root.Children.Add(new TextBlock { Text = "La modalità viene salvata nel progetto. I progetti esistenti vengono aperti nella modalità memorizzata.", TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Brushes.DimGray, FontSize = 12 });
        // The ScrollViewer keeps the content reachable when the window is shrunk toward its
        // 380-pixel minimum height.
        Content = new ScrollViewer { Content = root };
    }

    /// <summary>
    /// The whole card is one button, so clicking anywhere on the title or description closes the
    /// window with the given result string.
    /// </summary>
    private Button Card(string title, string description, string result)
    {
        var content = new StackPanel { Spacing = 14 };
        content.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeight.Bold, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        content.Children.Add(new TextBlock { Text = description, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 13 });
        var button = new Button { Content = content, HorizontalContentAlignment = HorizontalAlignment.Left, VerticalContentAlignment = VerticalAlignment.Top, Padding = new Thickness(17), MinHeight = 165, Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.Parse("#CBD4DE")), BorderThickness = new Thickness(1) };
        button.Click += (_, _) => Close(result);
        return button;
    }

    /// <summary>
    /// Closes with the same "OPEN" result as the open button's lambda.
    /// </summary>
    private void OpenExisting(object? _, Avalonia.Interactivity.RoutedEventArgs __) => Close("OPEN");
}
