/*
 * Run the update flow end to end against a local release server started as a Python process. A
 * newer signed release is downloaded and its install deferred on Linux; an equal version, a
 * foreign signing key and altered installer bytes each give their own message; the automatic-check
 * choice is saved and acted on at the next start; and the update worker reports a missing
 * installation. Every server uses the same port, so each must be disposed before the next starts.
 * Downloads land in the Updates folder under the test data home.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using ValmeLix.Models;

namespace ValmeLix.Tests;

/// <summary>
/// Updates against the stand-in release server (stubs/release_server.py) on the port named in
/// the test output's release-channel.json.
/// </summary>
public class UpdateTests
{
    /// <summary>
    /// Five levels up from the test output folder leads to the folder holding the stubs.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));

    sealed class Server : IDisposable
    {
        public readonly string Installer;
        readonly Process process;
        public Server(string version, string? key = null)
        {
            Installer = Path.Combine(Directory.CreateTempSubdirectory("valmelix-release").FullName, "FCM-Setup-" + version + ".exe");
            // These 5000 bytes are what the downloaded file is later compared against.
            File.WriteAllBytes(Installer, Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());
            // The script serves that installer as the given version on port 47613; a key path
            // makes it sign with that key.
            var info = new ProcessStartInfo("python3") { RedirectStandardOutput = true, ArgumentList = { Path.Combine(Stubs, "release_server.py"), "--port", "47613", "--quiet", "--installer", Installer, "--version", version } };
            if (key != null) { info.ArgumentList.Add("--key"); info.ArgumentList.Add(key); }
            process = Process.Start(info)!;
            // Reading the first output line blocks until the server prints its feed address, so no
            // check starts before it is listening.
            Assert.StartsWith("FeedUrl:", process.StandardOutput.ReadLine());
        }
        public void Dispose() { process.Kill(); process.WaitForExit(); }
    }

    static string UpdatesFolder => Path.Combine(TestApp.DataHome, "ValmeLix", "Updates");

    static string Check(MainWindow window)
    {
        TestApp.Menu(window, "Verifica aggiornamenti");
        // Pumps up to 100 times until a dialog opens or the ready-to-install banner appears; a
        // successful download shows only the banner, so the result is then "".
        for (int i = 0; i < 100 && window.OwnedWindows.Count == 0 && !TestApp.Texts(window).Any(t => t.StartsWith("È pronta")); i++) TestApp.Pump(2);
        var dialog = window.OwnedWindows.LastOrDefault() as Window;
        var text = dialog == null ? "" : TestApp.Texts(dialog).First();
        dialog?.Close(); TestApp.Pump();
        return text;
    }

    [AvaloniaFact]
    public void ANewerSignedReleaseIsDownloadedAndInstallStopsOnLinux()
    {
        // Clearing the Updates folder first lets Single find exactly the file this download wrote.
        if (Directory.Exists(UpdatesFolder)) Directory.Delete(UpdatesFolder, true);
        using var server = new Server("1.2.0");
        var window = new MainWindow(); window.Show(); TestApp.Pump();
        Assert.Equal("", Check(window));
        Assert.Contains("È pronta la versione 1.2.0", TestApp.Texts(window));
        Assert.Equal(File.ReadAllBytes(server.Installer), File.ReadAllBytes(Directory.GetFiles(UpdatesFolder, "*.exe").Single()));
        TestApp.Click(window, "InstallReadyUpdate");
        var dialog = (Window)window.OwnedWindows.Last();
        // Installing on this platform is deferred with a message instead of running the installer.
        Assert.Equal("Aggiornamento rinviato: Avvia il programma installato per applicare l'aggiornamento.", TestApp.Texts(dialog).First());
        dialog.Close(); TestApp.Click(window, "Più tardi");
        Assert.False(TestApp.Find<Button>(window, "InstallReadyUpdate").IsEffectivelyVisible);
        window.Close();
    }

    [AvaloniaFact]
    public void TheSameVersionABadSignatureAndABadInstallerEachGiveTheirMessage()
    {
        var window = new MainWindow(); window.Show(); TestApp.Pump();
        using (new Server("1.0.0")) Assert.Equal("Hai già la versione più recente (1.0.0).", Check(window));
        using (new Server("1.0.0.0")) Assert.Equal("Hai già la versione più recente (1.0.0).", Check(window));
        var otherKey = Path.Combine(Directory.CreateTempSubdirectory("valmelix-key").FullName, "other.pem");
        // A fresh 2048-bit RSA key that the app does not trust makes the signature check fail.
        Process.Start("openssl", ["genrsa", "-out", otherKey, "2048"])!.WaitForExit();
        using (new Server("1.3.0", otherKey)) Assert.EndsWith("Firma aggiornamento non valida.", Check(window));
        using (var server = new Server("1.4.0"))
        {
            // Same size, other bytes: the served file no longer matches the signed SHA-256.
            File.WriteAllBytes(server.Installer, new byte[5000]);
            Assert.StartsWith("Aggiornamento non disponibile.", Check(window));
        }
        // The rejected download is not kept in the Updates folder.
        Assert.False(File.Exists(Path.Combine(UpdatesFolder, "FCM-Update-1.4.0.exe")));
        window.Close();
    }

    [AvaloniaFact]
    public void TheAutomaticCheckChoiceIsSavedAndHonouredAtStart()
    {
        using var server = new Server("1.0.0");
        var window = new MainWindow(); window.Show(); TestApp.Pump();
        TestApp.Menu(window, "Verifica aggiornamenti");
        for (int i = 0; i < 100 && window.OwnedWindows.Count == 0; i++) TestApp.Pump(2);
        var dialog = (Window)window.OwnedWindows.Last();
        // Ticking the box saves the automatic-check preference at once, before the dialog closes.
        dialog.GetVisualDescendants().OfType<CheckBox>().Single().IsChecked = true;
        Assert.True(UpdatePreferences.Load().Automatic);
        dialog.Close(); window.Close();
        // The first server is disposed before the next one starts on the same port.
        server.Dispose();
        using var newer = new Server("1.5.0");
        var next = new MainWindow(); next.Show();
        // The new window checks by itself at start and announces the newer release without any
        // menu use.
        for (int i = 0; i < 100 && !TestApp.Texts(next).Contains("È pronta la versione 1.5.0"); i++) TestApp.Pump(2);
        Assert.Contains("È pronta la versione 1.5.0", TestApp.Texts(next));
        next.Close();
        // Turns automatic checks off again so other tests open windows without an update check.
        new UpdatePreferences { Automatic = false }.Save();
    }

    [Fact]
    public void TheWorkerWritesAnErrorResultForAMissingInstallation()
    {
        TestApp.BuildAvaloniaApp();
        var data = Directory.CreateTempSubdirectory("valmelix-worker").FullName;
        var job = Path.Combine(data, "job.json");
        // The job points at an installer and a manifest that do not exist.
        File.WriteAllText(job, System.Text.Json.JsonSerializer.Serialize(new UpdateJob { InstallDirectory = data, DataRoot = data, InstallerPath = Path.Combine(data, "missing.exe"), ManifestPath = Path.Combine(data, "missing.json"), Channel = "stable" }));
        // The worker returns exit code 1 and records the failure in update-result.json inside the
        // data root.
        Assert.Equal(1, UpdateWorker.Run(job).Result);
        Assert.Contains("\"success\":false", File.ReadAllText(Path.Combine(data, "update-result.json")));
    }
}
