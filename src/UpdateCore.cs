/*
 * Checks a signed release manifest, downloads and verifies its installer, and hands installation
 * to a separate process. UpdateService fetches the manifest and verifies its RSA signature and
 * fields. It compares versions and caches the installer, checking its size and SHA-256.
 * UpdateWorker.Start copies the running executable and writes an UpdateJob JSON beside the copy.
 * It then launches the copy with --apply-update and that job path. Run reads such a job, verifies
 * the manifest and installer again, waits for the parent to end, installs silently and writes
 * update-result.json.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValmeLix
{
 public sealed record DownloadedUpdate(ReleaseInfo Release,string InstallerPath,string ManifestPath);
 public sealed class UpdatePreferences
 {
  /// <summary>
  /// True by default, which is also what Load returns when the file is missing or unreadable.
  /// </summary>
  public bool Automatic { get; set; } = true;
  public static string FilePath => Path.Combine(AppPaths.DataRoot, "updates-settings.json");
  /// <summary>
  /// Any read or parse error yields defaults, so a corrupt settings file behaves like an absent
  /// one.
  /// </summary>
  public static UpdatePreferences Load()
  {
   try
   {
    if(!File.Exists(FilePath))
     return new UpdatePreferences();
    return JsonSerializer.Deserialize<UpdatePreferences>(File.ReadAllText(FilePath)) ?? new UpdatePreferences();
   }
   catch { return new UpdatePreferences(); }
  }
  public void Save()
  {
   Directory.CreateDirectory(AppPaths.DataRoot);
   // Writing to .tmp and then moving over the target replaces the settings file in one step
   // instead of leaving it half-written.
   var temp=FilePath+".tmp";
   File.WriteAllText(temp,JsonSerializer.Serialize(this));
   File.Move(temp,FilePath,true);
  }
 }

 public sealed class UpdateService:IDisposable
 {
  /// <summary>
  /// Upper bound in bytes for the release size a manifest may declare.
  /// </summary>
  public const long MaxInstallerSize=1_000_000_000;
  private readonly HttpClient client;
  /// <summary>
  /// Parses the PEM key embedded in the assembly on every access and returns it as
  /// SubjectPublicKeyInfo bytes, the form VerifyManifest imports.
  /// </summary>
  public static byte[] PublicKey
  {
get
   {
    using var stream=typeof(UpdateService).Assembly.GetManifestResourceStream("Fcm.UpdateKey")
     ??throw new InvalidDataException("Chiave aggiornamenti mancante.");
    using var reader=new StreamReader(stream);
    using var rsa=RSA.Create();rsa.ImportFromPem(reader.ReadToEnd());return rsa.ExportSubjectPublicKeyInfo();
   }
  }
  public UpdateService()
  {
   // With redirects off, a 3xx answer fails EnsureSuccessStatusCode, so requests stay on the host
   // that ValidUri and InstallerUri checked.
   client=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false});
   client.Timeout=TimeSpan.FromMinutes(10);
  }
  public static bool ValidUri(Uri uri)=>uri.IsAbsoluteUri&&string.IsNullOrEmpty(uri.UserInfo)&&string.IsNullOrEmpty(uri.Fragment)&&
   (uri.Scheme==Uri.UriSchemeHttps||(uri.Scheme==Uri.UriSchemeHttp&&
    (uri.Host=="localhost"||System.Net.IPAddress.TryParse(uri.Host,out var address)&&System.Net.IPAddress.IsLoopback(address))));
  public static ReleaseInfo VerifyManifest(string envelope,string channel,byte[]? publicKey=null)
  {
   if(envelope.Length>65536) throw new InvalidDataException("Manifest aggiornamento troppo grande.");
   var signed=JsonSerializer.Deserialize<SignedRelease>(envelope)?? throw new InvalidDataException("Manifest vuoto.");
   var payload=Convert.FromBase64String(signed.Payload);
   using var rsa=RSA.Create();rsa.ImportSubjectPublicKeyInfo(publicKey??PublicKey,out _);
   if(!rsa.VerifyData(payload,Convert.FromBase64String(signed.Signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))
    throw new InvalidDataException("Firma aggiornamento non valida.");
   var release=JsonSerializer.Deserialize<ReleaseInfo>(payload)??throw new InvalidDataException("Release vuota.");
   if(release.Schema!=1||release.Product!="FCM-HarnessDesigner"||release.Channel!=channel||!Version.TryParse(release.Version,out var parsed)||
    parsed.Revision>0||parsed.Build<0||release.Size<=0||release.Size>MaxInstallerSize||release.Sha256.Length!=64||
    !release.Sha256.All(Uri.IsHexDigit)||string.IsNullOrWhiteSpace(release.Installer))
    throw new InvalidDataException("Dati aggiornamento non validi.");
   return release;
  }
  public static Uri InstallerUri(Uri feed,ReleaseInfo release)
  {
   if(!ValidUri(feed)||!Uri.TryCreate(feed,release.Installer,out var uri)||!ValidUri(uri)||
    uri.GetLeftPart(UriPartial.Authority)!=feed.GetLeftPart(UriPartial.Authority)||
    !uri.AbsolutePath.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))
    throw new InvalidDataException("Indirizzo installer non valido.");
   return uri;
  }
  public async Task<DownloadedUpdate?> CheckAndDownload(string feedUrl,string channel,string installedVersion,string cache,
   IProgress<double>? progress=null,CancellationToken cancellation=default)
  {
   if(!Uri.TryCreate(feedUrl,UriKind.Absolute,out var feed)||!ValidUri(feed)) throw new InvalidDataException("Indirizzo aggiornamenti non valido.");
   using var response=await client.GetAsync(feed,HttpCompletionOption.ResponseHeadersRead,cancellation);
   // A declared length over 64 KiB is rejected before reading; the loop below also counts real
   // bytes, since the header may be absent.
   response.EnsureSuccessStatusCode();if(response.Content.Headers.ContentLength is>65536)throw new InvalidDataException("Manifest troppo grande.");
   using var input=await response.Content.ReadAsStreamAsync(cancellation);
   using var buffer=new MemoryStream();var chunk=new byte[8192];int read;
   while((read=await input.ReadAsync(chunk,cancellation))>0){if(buffer.Length+read>65536)throw new InvalidDataException("Manifest troppo grande.");buffer.Write(chunk,0,read);}
   var manifest=Encoding.UTF8.GetString(buffer.ToArray());var release=VerifyManifest(manifest,channel);
   // Returns null when the installed version is equal or newer, so nothing is downloaded. A zero
   // fourth part is dropped, so 1.2.0.0 equals 1.2.0.
   if(Version.Parse(Version.Parse(release.Version).ToString(3))<=Version.Parse(installedVersion))return null;
   var uri=InstallerUri(feed,release);Directory.CreateDirectory(cache);
   var target=Path.Combine(cache,"FCM-Update-"+release.Version+".exe");var manifestPath=Path.Combine(cache,"FCM-Update-"+release.Version+".json");
   // A cached installer that already matches size and hash is reused without downloading, and the
   // manifest is rewritten beside it.
   if(File.Exists(target)&&await VerifyInstaller(target,release,cancellation))
   { await File.WriteAllTextAsync(manifestPath,manifest,cancellation);return new DownloadedUpdate(release,target,manifestPath); }
   // A unique partial name keeps parallel downloads apart, and FileMode.CreateNew refuses an
   // existing file.
   var temp=target+"."+Guid.NewGuid().ToString("N")+".partial";
   try
   {
    using var download=await client.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,cancellation);download.EnsureSuccessStatusCode();
    // A declared length must equal release.Size; without the header, the loop's byte count
    // enforces the limit.
    if(download.Content.Headers.ContentLength is{} length&&length!=release.Size)throw new InvalidDataException("Dimensione aggiornamento non valida.");
    await using(var stream=await download.Content.ReadAsStreamAsync(cancellation))await using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,true))
    {
     long total=0;var bytes=new byte[81920];int r;
     // Progress is the fraction total/Size, reaching 1.0 at the expected size; any byte beyond it
     // aborts the download.
     while((r=await stream.ReadAsync(bytes,cancellation))>0){total+=r;if(total>release.Size)throw new InvalidDataException("Aggiornamento più grande del previsto.");await output.WriteAsync(bytes.AsMemory(0,r),cancellation);progress?.Report((double)total/release.Size);}
    }
    if(!await VerifyInstaller(temp,release,cancellation))throw new InvalidDataException("File aggiornamento danneggiato: verifica non riuscita.");
    // The file takes the final name only after its hash matches; after the move the finally block
    // finds no partial file, while any earlier failure or cancellation deletes it.
    File.Move(temp,target,true);await File.WriteAllTextAsync(manifestPath,manifest,cancellation);return new DownloadedUpdate(release,target,manifestPath);
   }
   finally{if(File.Exists(temp))File.Delete(temp);}
  }
  public static async Task<bool> VerifyInstaller(string path,ReleaseInfo release,CancellationToken token=default)
  {
   // The cheap size check runs before hashing; the hex comparison ignores case.
   if(!File.Exists(path)||new FileInfo(path).Length!=release.Size)return false;
   await using var file=File.OpenRead(path);return Convert.ToHexString(await SHA256.HashDataAsync(file,token)).Equals(release.Sha256,StringComparison.OrdinalIgnoreCase);
  }
  public void Dispose()=>client.Dispose();
 }

 public sealed class UpdateJob
 {
  public int ParentPid{get;set;}
  /// <summary>
  /// With ParentPid, lets Run tell the original parent from a later process that got the same id.
  /// </summary>
  public long ParentStartTimeUtcTicks{get;set;}
  public string InstallDirectory{get;set;}=""; public string DataRoot{get;set;}=""; public string InstallerPath{get;set;}="";
  public string ManifestPath{get;set;}=""; public string Channel{get;set;}="";
 }
 public static class UpdateWorker
 {
  private static string InstalledVersion(string executable)
  {
#pragma warning disable CA1416
   // Three parts, the form the release version is reduced to for the comparison after installing.
   var version=FileVersionInfo.GetVersionInfo(executable);return new Version(version.FileMajorPart,version.FileMinorPart,version.FileBuildPart).ToString();
#pragma warning restore CA1416
  }
  /// <summary>
  /// The running executable is copied to a unique file and the copy applies the update, so the
  /// installed ValmeLix.exe is not the running image.
  /// </summary>
  public static void Start(DownloadedUpdate update)
  {
   var source=Path.Combine(AppPaths.DataRoot,"Updates");Directory.CreateDirectory(source);
   var copy=Path.Combine(source,"FCM.UpdateWorker-"+Guid.NewGuid().ToString("N")+".exe");
   var current=Environment.ProcessPath??throw new IOException("Eseguibile applicazione non disponibile.");
#pragma warning disable CA1416
   // Only an executable named ValmeLix.exe can start the update, since the copy runs that image.
   if(Path.GetFileName(current)!="ValmeLix.exe")throw new IOException("Avvia il programma installato per applicare l'aggiornamento.");
   File.Copy(current,copy);
   using var parent=Process.GetCurrentProcess();
   // The job points at the running application's base directory, the data root and the cached
   // installer and manifest.
   var job=new UpdateJob{ParentPid=parent.Id,ParentStartTimeUtcTicks=parent.StartTime.ToUniversalTime().Ticks,InstallDirectory=AppContext.BaseDirectory,
    DataRoot=AppPaths.DataRoot,InstallerPath=update.InstallerPath,ManifestPath=update.ManifestPath,Channel=ReleaseChannel.Current.Channel};
   var jobPath=copy+".json";File.WriteAllText(jobPath,JsonSerializer.Serialize(job));
   if(Process.Start(new ProcessStartInfo(copy){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=source,ArgumentList={"--apply-update",jobPath}})==null)
    throw new IOException("Impossibile avviare l'aggiornamento.");
#pragma warning restore CA1416
  }
  /// <summary>
  /// Returns 0 on success and 1 on any failure; a failure after the job was parsed is written to
  /// update-result.json with the exception message.
  /// </summary>
  public static async Task<int> Run(string file)
  {
   UpdateJob? job=null;
#pragma warning disable CA1416
   try
   {
    job=JsonSerializer.Deserialize<UpdateJob>(await File.ReadAllTextAsync(file))??throw new InvalidDataException("Operazione vuota.");
    var target=Path.Combine(Path.GetFullPath(job.InstallDirectory),"ValmeLix.exe");
    // Only the channels stable and local-demo are accepted, and the installed ValmeLix.exe must
    // exist.
    if(!File.Exists(target)||job.Channel is not("stable"or"local-demo"))throw new InvalidDataException("Installazione non trovata.");
    var manifest=await File.ReadAllTextAsync(job.ManifestPath);var release=UpdateService.VerifyManifest(manifest,job.Channel);
    if(!await UpdateService.VerifyInstaller(job.InstallerPath,release))throw new InvalidDataException("Installer non integro.");
    // The version is checked again against the file now installed, so the same job run after the
    // update has been applied fails.
    var current=InstalledVersion(target);if(Version.Parse(Version.Parse(release.Version).ToString(3))<=Version.Parse(current))throw new InvalidDataException("La versione non è più recente.");
    // A parent that no longer exists makes GetProcessById throw ArgumentException and the wait is
    // skipped. A start time mismatch or a two-minute timeout throws past this catch and fails the
    // job.
    try
    {
     using var parent=Process.GetProcessById(job.ParentPid);
     if(parent.StartTime.ToUniversalTime().Ticks!=job.ParentStartTimeUtcTicks)throw new InvalidDataException("Sessione applicazione diversa.");
     using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(2));await parent.WaitForExitAsync(timeout.Token);
    }catch(ArgumentException){}
    var log=Path.Combine(job.DataRoot,"update-install.log");
    var setupInfo=new ProcessStartInfo(job.InstallerPath){UseShellExecute=false,CreateNoWindow=true};
    // /DIR pins installation to the current directory and /LOG writes the setup log under the data
    // root.
    foreach(var argument in new[]{"/VERYSILENT","/SUPPRESSMSGBOXES","/NORESTART","/NOCLOSEAPPLICATIONS","/DIR="+Path.GetFullPath(job.InstallDirectory),"/LOG="+log})
     setupInfo.ArgumentList.Add(argument);
    using var setup=Process.Start(setupInfo)??throw new IOException("Installer non avviato.");
    await setup.WaitForExitAsync();if(setup.ExitCode!=0)throw new IOException("Installer terminato con codice "+setup.ExitCode);
    // The file version of the installed executable is checked after setup, not just the
    // installer's exit code. Both sides are compared in three parts.
    if(InstalledVersion(target)!=Version.Parse(release.Version).ToString(3))throw new IOException("Versione installata inattesa.");
    await File.WriteAllTextAsync(Path.Combine(job.DataRoot,"update-result.json"),JsonSerializer.Serialize(new{success=true,version=release.Version,completedAt=DateTimeOffset.UtcNow}));
    // The installed application is relaunched through the shell; the result of Start is not
    // checked.
    Process.Start(new ProcessStartInfo(target){UseShellExecute=true,WorkingDirectory=job.InstallDirectory});
    return 0;
   }
   catch(Exception ex)
   {
    // Writing the failure result is best effort; when the job file itself could not be read, no
    // result file is written.
    if(job is not null){try{Directory.CreateDirectory(job.DataRoot);await File.WriteAllTextAsync(Path.Combine(job.DataRoot,"update-result.json"),JsonSerializer.Serialize(new{success=false,error=ex.Message,completedAt=DateTimeOffset.UtcNow}));}catch{}}
    return 1;
   }
#pragma warning restore CA1416
  }
 }
}
