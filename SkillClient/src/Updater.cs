/*
 * Downloads files from the fixed site and replaces an installed client with a newer signed build.
 * RefreshClient fetches update.json (capped at 8192 bytes), verifies its signature over the
 * version and two file hashes with the embedded publisher key, and refuses downgrades. It then
 * fetches the client binary (capped at 8 MB), checks its hash and version, and swaps it in through
 * a temporary file in the same folder. Home is the folder that Synchronizer uses for its records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

internal static class Updater
{
 public const string Site = "https://skills-server.example";
 public static string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Skill Manager","Ventilation");
 /// <summary>
 /// Shared request factory: no proxy, no redirects, 15-second timeouts; callers add the method and
 /// body.
 /// </summary>
 public static HttpWebRequest Request(string path)
 {
  ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
  var request=(HttpWebRequest)WebRequest.Create(Site+path);
  request.AllowAutoRedirect=false; request.Timeout=15000; request.ReadWriteTimeout=15000;
  request.Proxy=null;   // напрямую, без прокси (см. Client.Request)
  return request;
 }
 /// <summary>
 /// Reading stops with an error as soon as the total would pass max. Because redirects are not
 /// followed, a redirect reply is rejected by the status check.
 /// </summary>
 static byte[] Get(string name,int max)
 {
  using(var response=(HttpWebResponse)Request("/download/"+name).GetResponse())
  using(var stream=response.GetResponseStream())
  using(var memory=new MemoryStream())
  {
   if(response.StatusCode!=HttpStatusCode.OK) throw new IOException();
   var bytes=new byte[16384]; int count;
   while((count=stream.Read(bytes,0,bytes.Length))>0)
   { if(memory.Length+count>max) throw new IOException(); memory.Write(bytes,0,count); }
   return memory.ToArray();
  }
 }
 /// <summary>
 /// Lowercase hex without dashes, 64 characters; update.json and the record files are compared in
 /// this form.
 /// </summary>
 public static string Hash(byte[] bytes) { using(var hash=SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-","").ToLowerInvariant(); }
 public static Version Verify(Dictionary<string,string> meta)
 {
  // The signed text joins the version and both hashes with "|" in this fixed order; a missing
  // field throws.
  var message=Encoding.ASCII.GetBytes(meta["version"]+"|"+meta["SkillManagerSetup.exe"]+"|"+meta["SkillClient.exe"]);
  using(var stream=new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("publisher")))
  using(var rsa=new RSACng())
  { rsa.FromXmlString(stream.ReadToEnd()); if(!rsa.VerifyData(message,Convert.FromBase64String(meta["signature"]),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1)) throw new CryptographicException("Обновление не прошло проверку подписи."); }
  return new Version(meta["version"]);
 }
 public static bool RefreshClient(string installed,string originalHash)
 {
  if((File.GetAttributes(installed)&FileAttributes.ReparsePoint)!=0) throw new IOException();
  var meta=new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(Encoding.UTF8.GetString(Get("update.json",8192)));
  var version=Verify(meta); var current=Hash(File.ReadAllBytes(installed));
  // Rejects a version older than either the running assembly or the installed file.
  if(version<Assembly.GetExecutingAssembly().GetName().Version || version<AssemblyName.GetAssemblyName(installed).Version) throw new CryptographicException("Обнаружена более старая версия.");
  if(current==meta["SkillClient.exe"]) return false;
  // Same version with a hash different from originalHash means a locally changed file, which is
  // refused instead of overwritten.
  if(version==AssemblyName.GetAssemblyName(installed).Version && current!=originalHash) throw new CryptographicException("Клиент изменён. Проверьте установку.");
  var bytes=Get("SkillClient.exe",8388608); if(Hash(bytes)!=meta["SkillClient.exe"]) throw new CryptographicException("Повреждён файл обновления.");
  // The temporary file sits in the same folder, so File.Replace stays on one volume; finally
  // removes any leftover.
  var temp=Path.Combine(Path.GetDirectoryName(installed),Guid.NewGuid().ToString("N")+".tmp");
  // The written file's version must equal the signed version before it replaces the installed one.
  try { File.WriteAllBytes(temp,bytes); if(AssemblyName.GetAssemblyName(temp).Version!=version) throw new CryptographicException("Неверная версия."); File.Replace(temp,installed,null); }
  finally { if(File.Exists(temp)) File.Delete(temp); }
  return true;
 }
}
