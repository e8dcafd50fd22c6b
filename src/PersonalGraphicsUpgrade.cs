/*
 * Upgrades connector graphics in a local library from a bundle described by manifest.json and
 * returns how many entries it installed. An entry is applied only if its library folder has no
 * COLOR.png yet, its CAD source matches the SHA-256 in the manifest, and the part, view, turn and
 * flip fields in info.json match. When an entry is applied, info.json is backed up and rewritten,
 * the image is copied in, and the canvas cache for that key is cleared.
 */
using System.Text.Json;using System.Text.Json.Nodes;using System.Security.Cryptography;using ValmeLix.Controls;namespace ValmeLix;
public static class PersonalGraphicsUpgrade{static readonly JsonSerializerOptions Options=new(){PropertyNameCaseInsensitive=true,WriteIndented=true};
public static int Install(string bundle,string library){string manifest=Path.Combine(bundle,"manifest.json");if(!File.Exists(manifest))return 0;var entries=JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(manifest),Options)??[];int count=0;foreach(var e in entries){
 // A key with a directory part or an unexpected source name throws and stops the whole install.
 // Entries already done stay in place.
 if(Path.GetFileName(e.Key)!=e.Key||e.Source is not("original.stl"or"original.step"))throw new InvalidDataException("Percorso grafica personale non valido.");
 string dir=Path.Combine(library,e.Key),info=Path.Combine(dir,"info.json"),source=Path.Combine(dir,e.Source),png=Path.Combine(dir,"COLOR.png");
 // An existing COLOR.png marks the entry as done, so a rerun skips it.
 if(!File.Exists(source)||!File.Exists(info)||File.Exists(png))continue;
 using(var s=File.OpenRead(source))if(!Convert.ToHexString(SHA256.HashData(s)).Equals(e.Sha256,StringComparison.OrdinalIgnoreCase))continue;
 var original=JsonNode.Parse(File.ReadAllText(info))!.AsObject();
 if(Read("part","",ref original)!=e.Part||Read("view",2,ref original)!=e.View||Read("layoutTurns",0,ref original)!=e.Turns||Read("layoutFlipH",false,ref original)!=e.FlipH||Read("layoutFlipV",false,ref original)!=e.FlipV)continue;
 string incoming=Path.Combine(bundle,e.Key,"COLOR.png");if(!File.Exists(incoming))continue;
 // The backup is written only once, so later runs keep the first info.json.
 string folder=Path.Combine(dir,"BeforeColorUpgrade");Directory.CreateDirectory(folder);if(!File.Exists(Path.Combine(folder,"info.json")))File.Copy(info,Path.Combine(folder,"info.json"));
 // The pin count changes only when the stored count equals PreviousPins. Blank fields are filled
 // and filled ones are kept.
 if(Read("pins",0,ref original)==e.PreviousPins)original["pins"]=e.Pins;if(string.IsNullOrWhiteSpace(Read("manufacturer","",ref original)))original["manufacturer"]="TE Connectivity";if(string.IsNullOrWhiteSpace(Read("family","",ref original)))original["family"]=e.Family;
 original["category"]=e.Category;original["colorRenderVersion"]=1;original["imageSource"]="CAD personale originale; corpo nero, rendering con ombreggiatura";
 // Writing a temporary file and moving it over info.json avoids leaving a half-written file.
 if(string.IsNullOrWhiteSpace(Read("note","",ref original)))original["note"]=e.Note;string temp=info+".color-upgrade.tmp";File.WriteAllText(temp,original.ToJsonString(Options));File.Move(temp,info,true);
 string color=Path.Combine(bundle,e.Key,"ColorMesh.stl");if(File.Exists(color)&&!File.Exists(Path.Combine(dir,"ColorMesh.stl")))File.Copy(color,Path.Combine(dir,"ColorMesh.stl"));File.Copy(incoming,png,false);HarnessCanvas.InvalidateConnectorImage(e.Key);count++;}return count;}
 /// <summary>
 /// A missing or non-convertible property returns the fallback, so a missing "view" reads as 2.
 /// </summary>
 static T Read<T>(string name,T fallback,ref JsonObject node){if(node[name] is JsonValue value&&value.TryGetValue<T>(out var loaded))return loaded;return fallback;}
 public sealed class Entry{public string Key{get;set;}="";public string Source{get;set;}="";public string Sha256{get;set;}="";public int Pins{get;set;}public int PreviousPins{get;set;}public string Part{get;set;}="";public string Family{get;set;}="";public string Category{get;set;}="Connector";public int View{get;set;}public int Turns{get;set;}public bool FlipH{get;set;}public bool FlipV{get;set;}public string Note{get;set;}="";}}
