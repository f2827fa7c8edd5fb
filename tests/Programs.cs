// Runs the built programs under Mono as a user runs them, each with its own home folder.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

static class Programs
{
    /// <summary>
    /// Four ".." steps up from the test assembly's folder: an assembly in X/bin/Release/net48 gives
    /// the parent of X.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Programs).Assembly.Location), "../../../.."));
    /// <summary>
    /// Both programs must already be built in Release before the tests run.
    /// </summary>
    public static readonly string Client = Path.Combine(Root, "SkillClient/bin/Release/net48/SkillClient.exe");
    public static readonly string Setup = Path.Combine(Root, "SkillManagerSetup/bin/Release/net48/SkillManagerSetup.exe");

    public static string NewFolder()
    {
        // The "N" format gives 32 hex digits with no dashes. The folder is never deleted.
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Returns the exit code; output gets standard output and standard error.</summary>
    public static int Run(string exe, string arguments, string home, out string output, string input = null)
    {
        // Only the exe path is quoted. The arguments are passed on as they are, so "area 500 300
        // 10" reaches the program as four words.
        var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        start.EnvironmentVariables["HOME"] = home;
        // Removing XDG_DATA_HOME makes Mono resolve local application data under
        // HOME/.local/share, the same tree SetupTests expects.
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        using (var process = Process.Start(start))
        {
            if (input != null) process.StandardInput.WriteLine(input);
            // Standard input is closed even when there is no input, so a program that reads it
            // sees end of input instead of waiting.
            process.StandardInput.Close();
            var error = process.StandardError.ReadToEndAsync();
            // Standard error is drained asynchronously while standard output is read, so neither
            // pipe fills and blocks the child. Output is standard output followed by standard
            // error, never interleaved.
            output = process.StandardOutput.ReadToEnd() + error.Result;
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
