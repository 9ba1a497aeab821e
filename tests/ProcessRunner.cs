using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

internal static class ProcessRunner
{
    public static readonly string OutputDir = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(OutputDir, "..", "..", "..", "..", "stubs"));

    /// <summary>
    /// Starts the program with each argument quoted; a home, when given, becomes HOME, so that the
    /// user's application data folders lie below it.
    /// </summary>
    public static Process Start(string fileName, string home, params string[] args)
    {
        var info = new ProcessStartInfo(fileName, string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        if (home != null)
        {
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            info.EnvironmentVariables.Remove("XDG_DATA_HOME");
        }
        return Process.Start(info);
    }

    /// <summary>
    /// Runs the program to its end with no input, so that a key prompt ends at once, and returns
    /// what it printed.
    /// </summary>
    public static string Run(string fileName, string home, params string[] args)
    {
        using (Process process = Start(fileName, home, args))
        {
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
