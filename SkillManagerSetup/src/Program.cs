/*
 * Fetches a signed update manifest, checks its RSA signature, its version and the client's SHA-256
 * hash, then swaps the installed client through a temporary file in the same folder. Synchronizer
 * copies the running executable and an embedded description resource into a per-skill folder under
 * the profile for each allowed entitlement. A marker file per skill records the hashes last
 * written, so later runs can tell their own earlier files from other files and refuse to overwrite
 * those. Both replacement paths reject reparse points before writing.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Net;
using System.Reflection;

internal static class Updater
{
    public const string Site = "https://updates.example";

    public static HttpWebRequest Request(string path)
    {
        // This setting is process-wide, so it also applies to every later request in the process.
        // With redirects off and no proxy, a response comes from Site itself rather than from a
        // redirect target.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Site + path);
        r.AllowAutoRedirect = false;
        r.Timeout = 15000;
        r.ReadWriteTimeout = 15000;
        r.Proxy = null;
        return r;
    }

    private static byte[] Get(string name, int max)
    {
        using (HttpWebResponse response = (HttpWebResponse)Request("/download/" + name).GetResponse())
        using (Stream source = response.GetResponseStream())
        using (MemoryStream memory = new MemoryStream())
        {
            if (response.StatusCode != HttpStatusCode.OK) throw new IOException();
            byte[] bytes = new byte[16384];
            int read;
            while ((read = source.Read(bytes, 0, bytes.Length)) > 0)
            {
                // Caps the body at max bytes. For example, with update.json and max 8192, a first
                // read of 10000 bytes fails at once because 0 + 10000 > 8192.
                if (memory.Length + read > max) throw new IOException();
                memory.Write(bytes, 0, read);
            }
            return memory.ToArray();
        }
    }

    public static string Hash(byte[] bytes)
    {
        // Yields 64 lowercase hex characters with no dashes, and every hash comparison here,
        // including those against manifest values, relies on this format.
        using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    public static Version Verify(Dictionary<string, string> m)
    {
        // The signed message is the version, the setup hash and the client hash joined by "|" in
        // that order, so changing any of these three manifest fields breaks verification. A
        // missing key throws KeyNotFoundException.
        byte[] data = Encoding.ASCII.GetBytes(m["version"] + "|" + m["SkillManagerSetup.exe"] + "|" + m["SkillClient.exe"]);
        using (var key = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("publisher")))
        using (var rsa = new RSACng())
        {
            // The public key is read as XML from the embedded "publisher" resource.
            rsa.FromXmlString(key.ReadToEnd());
            if (!rsa.VerifyData(data, Convert.FromBase64String(m["signature"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new CryptographicException("Обновление не прошло проверку подписи.");
        }
        return new Version(m["version"]);
    }

    public static bool RefreshClient(string installed, string originalHash)
    {
        // Refuses to update through a link, because the file that gets replaced could be somewhere
        // other than the installed folder.
        if ((File.GetAttributes(installed) & FileAttributes.ReparsePoint) != 0) throw new IOException();
        Dictionary<string, string> update = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(Get("update.json", 8192)));
        Version version = Verify(update);
        string current = Hash(File.ReadAllBytes(installed));
        // Rejects a signed manifest whose version is below either the running setup or the
        // installed client, so an older signed manifest cannot roll the client back.
        if (version < Assembly.GetExecutingAssembly().GetName().Version || version < AssemblyName.GetAssemblyName(installed).Version) throw new CryptographicException("Обнаружена более старая версия.");
        // The installed client already matches the signed hash, so nothing is downloaded.
        if (current == update["SkillClient.exe"]) return false;
        // At equal versions a differing hash is only accepted if it equals originalHash. For
        // example, installed 2.1 with a hash matching neither the manifest nor originalHash throws
        // here.
        if (version == AssemblyName.GetAssemblyName(installed).Version && current != originalHash) throw new CryptographicException("Клиент изменён. Проверьте установку.");
        byte[] client = Get("SkillClient.exe", 8388608);
        if (Hash(client) != update["SkillClient.exe"]) throw new CryptographicException("Повреждён файл обновления.");
        // The temporary file sits beside the target because File.Replace needs both files on one
        // volume.
        string temporary = Path.Combine(Path.GetDirectoryName(installed),  Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllBytes(temporary, client);
            // The assembly version inside the download must equal the signed version before it
            // replaces the client.
            if (AssemblyName.GetAssemblyName(temporary).Version != version) throw new CryptographicException("Неверная версия.");
            File.Replace(temporary, installed, null);
        }
        finally
        {
            // After a successful File.Replace the temporary file no longer exists, so this only
            // cleans up after a failure.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        return true;
    }

    /// <summary>
    /// Per-user folder where the marker files are kept when it is passed to Apply as home.
    /// </summary>
    public static string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Skill Manager", "Ventilation");
}

// Represents access to one catalog skill.
public class Entitlement
{
    public string key;
    public string id;
    public string name;
    public string revision;
    public string problem;
    public bool allowed;
    public bool ready;
    public int state;
    public long expires;
}

// Represents the catalog of skills for this computer.
public class Catalog
{
    public string device;
    /// <summary>
    /// Apply walks these in order and records each outcome on the entry itself.
    /// </summary>
    public Entitlement[] skills;
}

// Creates or updates installed skill files.
internal static class Synchronizer
{
    /// <summary>
    /// Each short key maps to the one folder id it may install into. Provision rejects an
    /// entitlement whose id does not match.
    /// </summary>
    private static Dictionary<string, string> ids = new Dictionary<string, string> { { "vent", "id-ventilation-project" }, { "heat", "id-otoplenie" }, { "cold", "id-cholod" } };

    public static void CheckPath(string path)
    {
        // A path that does not exist yet passes, so callers check each level before creating it.
        if ((File.Exists(path) || Directory.Exists(path)) && ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0))
            throw new IOException("Ссылка вместо папки или файла. " + path);
    }

    public static void Replace(string path, byte[] content)
    {
        CheckPath(path);
        string temporary = Path.Combine(Path.GetDirectoryName(path), Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllBytes(temporary, content);
            // An existing target is swapped with File.Replace, and a new one is created by a move,
            // so readers never see a half-written file.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static string Normalized(byte[] bytes)
    {
        // CRLF becomes LF before hashing, so "a\r\nb" and "a\nb" hash the same and a line-ending
        // change alone does not look like a foreign file.
        return Updater.Hash(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(bytes).Replace("\r\n", "\n")));
    }

    private static byte[] Adapter(string key)
    {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(key))
        using (MemoryStream m = new MemoryStream())
        {
            // A key without an embedded resource means this setup predates the skill.
            if (s == null) throw new IOException("Обновите приложение.");
            s.CopyTo(m);
            return m.ToArray();
        }
    }

    private static void Provision(Entitlement item, string profile, string home, byte[] exe)
    {
        if (!ids.ContainsKey(item.key) || ids[item.key] != item.id) throw new IOException("Обновите TIP.");
        string directory = profile;
        // Checks every level (.agents, skills, id) so that no link anywhere on the path redirects
        // the writes.
        foreach (string part in new string[] { ".agents", "skills", item.id })
        {
            directory = Path.Combine(directory, part);
            CheckPath(directory);
        }
        string executable = Path.Combine(directory, "SkillClient.exe");
        string skillDescription = Path.Combine(directory, "SKILL.md");
        // The marker holds two lines: the normalized description hash, then the client hash, as
        // last written.
        string marker = Path.Combine(home, "managed-" + item.key + ".txt");
        CheckPath(skillDescription); CheckPath(executable); CheckPath(marker);
        byte[] adapter = Adapter(item.key);
        string[] lines = File.Exists(marker) ? File.ReadAllLines(marker) : new string[0];
        string original = File.Exists(skillDescription) ? Normalized(File.ReadAllBytes(skillDescription)) : "";
        string executableOriginal = File.Exists(executable) ? Updater.Hash(File.ReadAllBytes(executable)) : "";
        bool unknownAdapter = original != "" && original != Normalized(adapter) && (lines.Length != 2 || lines[0] != original) && !(item.key == "vent" && (original == "c1df41b855107a56ecb765d0e03582db63aa417af663cdf906fbaf83f6339dda"));
        bool unknownExecutable = executableOriginal != "" && executableOriginal != Updater.Hash(exe) && (lines.Length != 2 || lines[1] != executableOriginal) && !(item.key == "vent" && (executableOriginal == "4abbca75b2b22cffad8830b33c6a9e4cd4ddca14a7b6f1a68329fa5692dc304f" || executableOriginal == "c9573092b02420cc250d3aeecce7ed81120c07df61928e0762ed518c2ac21f9e"));
        // Stops before writing anything, so the user's files stay untouched.
        if (unknownAdapter || unknownExecutable) throw new IOException("В папке " + item.id + " уже есть другая версия. Файлы сохранены.");
        Directory.CreateDirectory(directory);
        // Writes only files whose content differs, then always refreshes the marker so the next
        // run recognizes them.
        if (executableOriginal != Updater.Hash(exe)) Replace(executable, exe);
        if (original != Normalized(adapter)) Replace(skillDescription, adapter);
        Replace(marker, Encoding.ASCII.GetBytes(Normalized(adapter) + "\n" + Updater.Hash(exe)));
        item.ready = true;
    }

    // Creates managed files for each skill this device may use.
    public static void Apply(Catalog catalog, string profile, string home)
    {
        // The running setup executable is itself the client installed into every skill folder.
        byte[] exe = File.ReadAllBytes(Assembly.GetExecutingAssembly().Location);
        foreach (Entitlement item in catalog.skills)
        {
            if (!item.allowed) continue;
            // A failing skill stores its message in problem and the loop continues with the
            // remaining skills.
            try { Provision(item, profile, home, exe); }
            catch (Exception exception) { item.problem = exception.Message; }
        }
    }
}
