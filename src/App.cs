/*
 * Sets up the Avalonia application: it applies the Fluent theme, installs the bundled component
 * library, and opens the main window with a startup project path taken from the command-line
 * arguments.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace ValmeLix;

public sealed class App : Application
{
    public override void OnFrameworkInitializationCompleted()
    {
        Styles.Add(new FluentTheme());
        // A library install failure is logged and swallowed, so the main window still opens.
        try { BundledLibrary.EnsureInstalled(); } catch (Exception ex) { Program.LogCrash("Initial component library", ex); }
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d)
            d.MainWindow = new MainWindow { StartupProjectPath = ProjectFiles.FromArguments(d.Args) };
        base.OnFrameworkInitializationCompleted();
    }
}
