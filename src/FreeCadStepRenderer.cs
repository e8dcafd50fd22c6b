/*
 * Finds a FreeCAD executable and runs it on a STEP file to get three PNG views. Locate first tries
 * the path saved by SetExecutable and then scans install folders. RenderAsync uses the output
 * folder as the only channel to the macro. It copies the macro there and writes job.json with the
 * input and output paths. It then starts the executable on the macro and polls for done.txt or
 * error.txt. Last, it checks that FRONT.png, SIDE.png and TOP.png exist.
 */
using System.Diagnostics;
using System.Text.Json;

namespace ValmeLix
{
 internal static class FreeCadStepRenderer
 {
  /// <summary>
  /// One-line text file under the data root holding the chosen executable path; SetExecutable
  /// writes it and Locate reads it first.
  /// </summary>
  private static string ConfigPath=>Path.Combine(AppPaths.DataRoot,"freecad-path.txt");
  internal static string? Locate()
  {
   // A saved path is used only while it still names an existing file; a stale one falls through to
   // the folder scan instead of failing.
   if(File.Exists(ConfigPath))
   {
    var path=File.ReadAllText(ConfigPath).Trim();
    if(File.Exists(path)) return path;
   }
#pragma warning disable CA1416
   // Only roots that exist are scanned, in this order, and the first hit is returned, so an
   // install under Program Files wins over one under the x86 folder.
   var roots=new[]{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),"C:\\FreeCAD"}.Where(Directory.Exists);
   foreach(var root in roots)
    foreach(var pattern in new[]{"FreeCAD*","freecad*"})
    {
     // In each matching folder bin\FreeCAD.exe is tried before FreeCAD.exe at the top level; a
     // root that cannot be listed is skipped.
     try{foreach(var directory in Directory.GetDirectories(root,pattern))
      foreach(var executable in new[]{"FreeCAD.exe"})
       foreach(var candidate in new[]{Path.Combine(directory,"bin",executable),Path.Combine(directory,executable)})
        if(File.Exists(candidate))return candidate;}catch(UnauthorizedAccessException){}
    }
   return null;
#pragma warning restore CA1416
  }
  internal static void SetExecutable(string path)
  {
   // Any existing file whose name starts with FreeCAD, ignoring case, is accepted, e.g.
   // freecad.exe passes and notepad.exe throws.
   if(!File.Exists(path)||!Path.GetFileName(path).StartsWith("FreeCAD",StringComparison.OrdinalIgnoreCase))
    throw new ArgumentException("Seleziona FreeCAD.exe (non un altro eseguibile).");
#pragma warning disable CA1416
   Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);File.WriteAllText(ConfigPath,path);
#pragma warning restore CA1416
  }
  internal static async Task<string[]> RenderAsync(string step,string folder,string executable)
  {
#pragma warning disable CA1416
   var macroSource=Path.Combine(AppContext.BaseDirectory,"CadEngine","RenderStep.FCMacro");
   if(!File.Exists(macroSource))throw new FileNotFoundException("Manca CadEngine/RenderStep.FCMacro",macroSource);
   // The macro copy is overwritten on every run.
   var macro=Path.Combine(folder,"RenderStep.FCMacro");File.Copy(macroSource,macro,true);
   File.WriteAllText(Path.Combine(folder,"job.json"),JsonSerializer.Serialize(new{input=step,output=folder}));
   using var process=new Process{StartInfo=new ProcessStartInfo{FileName=executable,Arguments="\""+macro+"\"",WorkingDirectory=folder,UseShellExecute=false}};
   if(!process.Start())throw new IOException("Impossibile avviare FreeCAD.");
   var done=Path.Combine(folder,"done.txt");var errorPath=Path.Combine(folder,"error.txt");
   // Polls every 350 ms for up to three minutes and stops early on either marker file or when the
   // process exits.
   var until=DateTime.UtcNow.AddMinutes(3);
   while(DateTime.UtcNow<until){if(File.Exists(done)||File.Exists(errorPath)||process.HasExited)break;await Task.Delay(350);}
   // Kill(true) ends the whole process tree; a failure to kill is ignored.
   if(!process.HasExited){try{process.Kill(true);}catch{}}
   // A process that exits without writing either marker is reported the same way as a timeout.
   if(!File.Exists(done)&&!File.Exists(errorPath))throw new TimeoutException("FreeCAD non ha completato la conversione. Verifica se ha mostrato una finestra di errore.");
   // If both markers exist, error.txt wins and its text becomes the exception message.
   if(File.Exists(errorPath))throw new InvalidOperationException(File.ReadAllText(errorPath));
   var paths=new[]{"FRONT.png","SIDE.png","TOP.png"}.Select(x=>Path.Combine(folder,x)).ToArray();
   // An image under 1000 bytes counts as missing.
   if(paths.Any(p=>!File.Exists(p)||new FileInfo(p).Length<1000))
    throw new IOException("FreeCAD non ha prodotto tutte le viste. Controlla la compatibilità del file STEP.");
   return paths;
#pragma warning restore CA1416
  }
 }
}
