/*
 * Installs each allowed skill into profile\.agents\skills\<id> as SKILL.md, taken from a resource
 * named by the skill key, plus a copy of the running executable. Existing files count as managed
 * when missing, identical, equal to the hashes in a per-skill record under home, or equal to a
 * fixed list of known hashes. Anything else is left untouched and reported through the entry's
 * problem text. After writing, the record stores the new hashes so the next sync recognises them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

/// <summary>
/// Filled from the service JSON; ready and problem are set locally and printed back.
/// </summary>
public class Entitlement { public string key,id,name,revision,problem; public bool allowed,ready; public int state; public long expires; }
public class Catalog { public string device; public Entitlement[] skills; }

internal static class Synchronizer
{
 /// <summary>
 /// Provision rejects any entry whose key and id do not match this table, so folder names come only
 /// from here.
 /// </summary>
 static Dictionary<string,string> ids=new Dictionary<string,string>() {{"vent","id-ventilation-project"},{"heat","id-otoplenie"},{"cold","id-cholod"}};
 /// <summary>
 /// Missing paths pass; existing paths that are reparse points throw.
 /// </summary>
 public static void CheckPath(string path) { if((File.Exists(path)||Directory.Exists(path)) && (File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new IOException("Ссылка вместо папки или файла. "+path); }
 public static void Replace(string path,byte[] content)
 {
  CheckPath(path);
  var temp=Path.Combine(Path.GetDirectoryName(path),Guid.NewGuid().ToString("N")+".tmp");
  try { File.WriteAllBytes(temp,content); if(File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path); }
  finally { if(File.Exists(temp)) File.Delete(temp); }
 }
 /// <summary>
 /// CRLF becomes LF before hashing, so "a\r\nb" and "a\nb" hash the same.
 /// </summary>
 static string Normalized(byte[] bytes) { return Updater.Hash(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(bytes).Replace("\r\n","\n"))); }
 static byte[] Adapter(string key) { using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream(key)) using(var memory=new MemoryStream()) { if(s==null) throw new IOException("Обновите приложение."); s.CopyTo(memory); return memory.ToArray(); } }
 static void Provision(Entitlement item,string profile,string home,byte[] exe)
 {
  if(!ids.ContainsKey(item.key) || ids[item.key]!=item.id) throw new IOException("Обновите TIP.");
  var location=profile;
  // Each level is checked before descending, so a link at .agents or skills is caught too.
  foreach(var name in new[]{".agents","skills",item.id}){ location=Path.Combine(location,name); CheckPath(location);}
  var exeTarget=Path.Combine(location,"SkillClient.exe"); var adapter=Path.Combine(location,"SKILL.md");
  var record=Path.Combine(home,"managed-"+item.key+".txt"); CheckPath(adapter); CheckPath(exeTarget); CheckPath(record);
  // The record holds two lines: the adapter hash, then the exe hash.
  var content=Adapter(item.key); var lines=File.Exists(record)?File.ReadAllLines(record):new string[0];
  var currentAdapter=File.Exists(adapter)?Normalized(File.ReadAllBytes(adapter)):"";
  var currentExe=File.Exists(exeTarget)?Updater.Hash(File.ReadAllBytes(exeTarget)):"";
  var managedAdapter=currentAdapter=="" || currentAdapter==Normalized(content)
   || (lines.Length==2 && lines[0]==currentAdapter)
   || (item.key=="vent" && currentAdapter=="c1df41b855107a56ecb765d0e03582db63aa417af663cdf906fbaf83f6339dda");
  var managedExe=currentExe=="" || currentExe==Updater.Hash(exe)
   || (lines.Length==2 && lines[1]==currentExe)
   || (item.key=="vent" && (currentExe=="4abbca75b2b22cffad8830b33c6a9e4cd4ddca14a7b6f1a68329fa5692dc304f"
       || currentExe=="c9573092b02420cc250d3aeecce7ed81120c07df61928e0762ed518c2ac21f9e"));
  // Both files must be managed; otherwise nothing is written.
  if(!managedAdapter || !managedExe) throw new IOException("В папке "+item.id+" уже есть другая версия. Файлы сохранены.");
  Directory.CreateDirectory(location);
  // Only files that differ are rewritten.
  if(currentExe!=Updater.Hash(exe)) Replace(exeTarget,exe);
  if(currentAdapter!=Normalized(content)) Replace(adapter,content);
  // The record is written last, after both files succeed.
  Replace(record,Encoding.ASCII.GetBytes(Normalized(content)+"\n"+Updater.Hash(exe)));
  item.ready=true;
 }
 public static void Apply(Catalog catalog,string profile,string home)
 {
  // The running executable is read once and copied into every skill folder.
  var exe=File.ReadAllBytes(Assembly.GetExecutingAssembly().Location);
  foreach(var item in catalog.skills) if(item.allowed) { try { Provision(item,profile,home,exe); } catch(Exception exception) { item.problem=exception.Message; } }
 }
}
