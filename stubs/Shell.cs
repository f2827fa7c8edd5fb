// Stand-in for the COM object WScript.Shell and its desktop shortcuts, which Mono cannot activate.
// Built only off Windows. Type.GetTypeFromProgID here resolves "WScript.Shell" to this class; a
// shortcut is kept as "name=value" lines in the .lnk file.
using System.Collections.Generic;
using System.IO;

static class Type
{
    public static System.Type GetTypeFromProgID(string progID)
    {
        if (progID != "WScript.Shell") throw new System.NotSupportedException(progID);
        return typeof(WshShell);
    }
}

public class WshShell
{
    public WshShortcut CreateShortcut(string path) { return new WshShortcut(path); }
}

public class WshShortcut
{
    readonly string path;
    public string TargetPath = "", WorkingDirectory = "", Description = "", IconLocation = "", Arguments = "";

    public WshShortcut(string path)
    {
        this.path = path;
        if (!File.Exists(path)) return;
        var values = new Dictionary<string, string>();
        foreach (string line in File.ReadAllLines(path))
        {
            int split = line.IndexOf('=');
            if (split > 0) values[line.Substring(0, split)] = line.Substring(split + 1);
        }
        values.TryGetValue("TargetPath", out TargetPath);
        values.TryGetValue("WorkingDirectory", out WorkingDirectory);
        values.TryGetValue("Description", out Description);
        values.TryGetValue("IconLocation", out IconLocation);
        values.TryGetValue("Arguments", out Arguments);
    }

    public void Save()
    {
        // A Windows profile always has its desktop; a fresh Mono home may not.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllLines(path, new[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory,
            "Description=" + Description, "IconLocation=" + IconLocation, "Arguments=" + Arguments });
    }
}
