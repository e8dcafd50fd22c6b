/*
 * Reads the release configuration once from a JSON file beside the executable and derives the
 * per-profile data folder and version strings. BundledLibrary copies hash-checked library files
 * into the user library at startup, skipping files already present. A malformed configuration file
 * throws from whichever member first touches ReleaseChannel.Current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValmeLix;

public sealed class ReleaseChannel
{
    public string FeedUrl { get; set; } = "";
    public string Channel { get; set; } = "stable";
    public string ProfileName { get; set; } = "ValmeLix";
    public bool Simulation { get; set; }
    public static ReleaseChannel Current { get; } = Read();
    private static ReleaseChannel Read()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "release-channel.json");
        // With no file, the defaults apply: the stable channel, the profile "ValmeLix" and no
        // simulation.
        if (!File.Exists(path)) return new();
        var r = JsonSerializer.Deserialize<ReleaseChannel>(
            File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
        // ProfileName becomes a folder name under local application data, so it is limited to 1–80
        // letters, digits, underscores or hyphens.
        if (!Regex.IsMatch(r.ProfileName, "^[A-Za-z0-9_-]{1,80}$"))
            throw new InvalidDataException("Profilo applicazione non valido.");
        if (r.Channel != "stable" && r.Channel != "local-demo")
            throw new InvalidDataException("Canale aggiornamenti non valido.");
        // Simulation must be true exactly when the channel is local-demo; for example, stable with
        // Simulation set to true is rejected.
        if (r.Simulation != (r.Channel == "local-demo"))
            throw new InvalidDataException("Canale di simulazione non coerente.");
        return r;
    }
}

public static class AppPaths
{
    public static string DataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        ReleaseChannel.Current.ProfileName);
    public static string CurrentVersion
    {
        get { var v = typeof(AppPaths).Assembly.GetName().Version; return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}"; }
    }
    /// <summary>
    /// Text after '+' is ignored, so 1.2.0-beta+abc counts as beta; a missing attribute gives
    /// false.
    /// </summary>
    public static bool IsBeta =>
        typeof(AppPaths).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
        ?.InformationalVersion.Split('+')[0].EndsWith("-beta", StringComparison.OrdinalIgnoreCase) == true;
    public static string DisplayVersion => CurrentVersion + (IsBeta ? " beta" : "");
}

public static class BundledLibrary
{
    public sealed class Entry
    {
        public string Key { get; set; } = "";
        public Dictionary<string, string> Files { get; set; } = new();
    }
    /// <summary>
    /// Returns the number of files copied; without a manifest it copies nothing and returns 0.
    /// </summary>
    public static int Install(string bundle, string library)
    {
        var manifest = Path.Combine(bundle, "library-manifest.json");
        if (!File.Exists(manifest)) return 0;
        var entries = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(manifest)) ?? new();
        var installed = 0;
        foreach (var e in entries)
        {
            // Keys and file names must be single path segments without "..", which keeps targets
            // directly inside the library and entry folders.
            if (!ConnectorLibraryWindow.IsLocalAsset(e.Key) || Path.GetFileName(e.Key) != e.Key || e.Key.Contains(".."))
                throw new InvalidDataException("Chiave libreria non valida.");
            var directory = Path.Combine(library, e.Key);
            Directory.CreateDirectory(directory);
            foreach (var f in e.Files)
            {
                if (Path.GetFileName(f.Key) != f.Key || f.Key.Contains(".."))
                    throw new InvalidDataException("File libreria non valido.");
                var target = Path.Combine(directory, f.Key);
                // Existing files are never overwritten, so a rerun only fills gaps.
                if (File.Exists(target)) continue;
                var source = Path.Combine(bundle, e.Key, f.Key);
                // The source file's SHA-256 must match the manifest's hex digest, ignoring case,
                // before any copy starts.
                using (var input = File.OpenRead(source))
                    if (!Convert.ToHexString(SHA256.HashData(input)).Equals(f.Value, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("File libreria danneggiato.");
                // Copying to a unique temporary name and then moving keeps partial files off the
                // target name; if the target appears meanwhile, it is kept and the temporary file
                // is deleted.
                var staging = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.Copy(source, staging);
                    try { File.Move(staging, target); }
                    catch (IOException) when (File.Exists(target)) { }
                    installed++;
                }
                finally { if (File.Exists(staging)) File.Delete(staging); }
            }
        }
        return installed;
    }
    /// <summary>
    /// The installers run in this order, and an exception from any of them stops the rest.
    /// </summary>
    public static void EnsureInstalled()
    {
        ComponentCatalog.InstallAssets(ComponentCatalog.BundleRoot, ConnectorLibraryWindow.Root);
        Install(Path.Combine(AppContext.BaseDirectory, "ConnectorAssets", "FCMLibrary"), ConnectorLibraryWindow.Root);
        PersonalGraphicsUpgrade.Install(Path.Combine(AppContext.BaseDirectory, "ConnectorAssets", "PersonalGraphics"), ConnectorLibraryWindow.Root);
    }
}
