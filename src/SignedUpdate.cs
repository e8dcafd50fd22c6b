/*
 * Data shapes for updates: ReleaseInfo describes one release package with hash and size;
 * SignedRelease pairs a payload string with its signature.
 */
namespace ValmeLix;

public sealed class ReleaseInfo
{
 public int Schema{get;set;}=1;public string Product{get;set;}="WELNEVIK-HarnessDesigner";public string Channel{get;set;}="stable";public string Version{get;set;}="";public string Installer{get;set;}="";public string Sha256{get;set;}="";public long Size{get;set;}public string Notes{get;set;}="";
}
public sealed class SignedRelease{public string Payload{get;set;}="";public string Signature{get;set;}="";}
