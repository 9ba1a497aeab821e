using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClientLib;
using Xunit;

/// <summary>
/// Runs the built DMSClient.exe as users start it, with the stand-ins of stubs/ and a home of its
/// own; each test has its own DMS base path and home in a temporary folder.
/// </summary>
public sealed class StarterTests : IDisposable
{
    /// <summary>
    /// A GUID in "N" form keeps runs from sharing a folder; xUnit builds a new instance, hence a
    /// new root, for every test.
    /// </summary>
    private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "starter-" + Guid.NewGuid().ToString("N"))).FullName;
    private string Home => Path.Combine(root, "home");
    private string BasePath => Path.Combine(root, "dms");
    private string Roaming => Path.Combine(root, "roaming");
    private string Local => Path.Combine(root, "local");

    public void Dispose()
    {
        Directory.Delete(root, true);
    }

    /// <summary>
    /// With HOME set and XDG_CONFIG_HOME removed by ProcessRunner, Mono resolves ApplicationData to
    /// HOME/.config, so this is the roaming folder ParseOptions derives for a profile.
    /// </summary>
    private string ProfileRoaming(string profile)
    {
        return Path.Combine(Home, ".config", "DMSClient", profile);
    }

    /// <summary>
    /// Creates an empty file below BasePath, e.g. wrun32.exe or bin/isrun.exe; being empty, only
    /// its presence can matter.
    /// </summary>
    private void CreateBasePath(string runtime)
    {
        string file = Path.Combine(BasePath, runtime);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllBytes(file, new byte[0]);
    }

    /// <summary>
    /// Creates target's parent, then runs cp -R. With a trailing "/" the parent is the target
    /// itself, so the stubs land inside it. A missing setup/client is created by cp as a copy of
    /// installer, and "installer/." copies the contents rather than the folder.
    /// </summary>
    private static void Copy(string target, params string[] stubs)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        ProcessRunner.Run("cp", null, new[] { "-R" }.Concat(stubs.Select(s => Path.Combine(ProcessRunner.Stubs, s))).Concat(new[] { target }).ToArray());
    }

    /// <summary>
    /// Places the Java stand-in and the client where the starter looks for them.
    /// </summary>
    private void InstallClient(string roaming)
    {
        Copy(roaming + "/", "installer/java", "installer/app");
    }

    /// <summary>
    /// Copies the starter into the DMS base path, so that it runs from inside it.
    /// </summary>
    private string CopyStarterIntoBasePath()
    {
        // Running from BasePath makes the starter's base directory, its default DmsBasePath, equal
        // to BasePath.
        foreach (string file in new[] { "DMSClient.exe", "ClientLib.dll" })
        {
            File.Copy(Path.Combine(ProcessRunner.OutputDir, file), Path.Combine(BasePath, file));
        }
        return Path.Combine(BasePath, "DMSClient.exe");
    }

    private string RunStarterAt(string starter, params string[] args)
    {
        return ProcessRunner.Run("mono", Home, new[] { starter }.Concat(args).ToArray());
    }

    private string RunStarter(params string[] args)
    {
        return RunStarterAt(Path.Combine(ProcessRunner.OutputDir, "DMSClient.exe"), args);
    }

    /// <summary>
    /// Argument lines first, then entries such as cwd=, PATH= and DMSCLIENT_STARTER= that the tests
    /// look for.
    /// </summary>
    private static string[] ClientRecord(string roaming)
    {
        return File.ReadAllLines(Path.Combine(roaming, "app", "client-run.txt"));
    }

    [Fact]
    public void Starter_starts_the_client_with_its_arguments()
    {
        CreateBasePath("wrun32.exe");
        InstallClient(Roaming);

        // No --dmsBasePath is given, so the starter falls back to its own folder, which is
        // BasePath.
        RunStarterAt(CopyStarterIntoBasePath(), "--clientBasePath", Roaming, "--localClientBasePath", Local, "--disableUpdate", "mein Argument");

        string[] record = ClientRecord(Roaming);
        Assert.Equal(new[] { "-Djava.library.path=lib", "-jar", "DMSClient.jar", "--clientBasePath", Roaming, "--localClientBasePath", Local,
            "--disableUpdate", "mein Argument", "--dmsBasePath" }, record.Take(10));
        // AppDomain.BaseDirectory ends with a separator, hence the trim.
        Assert.Equal(BasePath, record[10].TrimEnd('/'));
        Assert.Contains("cwd=" + Path.Combine(Roaming, "app"), record);
        Assert.Contains("DMSCLIENT_STARTER=DMSClient.exe", record);
        string log = File.ReadAllText(Path.Combine(Roaming, ClientEnvironment.STARTER_LOGFILE));
        Assert.Contains("RoamingPath=" + Roaming + ", LocalPath=" + Local, log);
        Assert.Contains("DisableUpdate=True", log);
        Assert.False(File.Exists(Path.Combine(Local, ClientEnvironment.LOCK_FILE_STARTER)));
    }

    [Fact]
    public void Iscobol_puts_the_bin_folder_of_the_base_path_on_the_clients_path()
    {
        CreateBasePath(Path.Combine("bin", "isrun.exe"));
        InstallClient(Roaming);

        RunStarter("--dmsBasePath", BasePath, "--clientBasePath", Roaming, "--localClientBasePath", Local, "--disableUpdate");

        // With bin/isrun.exe present, BasePath/bin is expected at the end of the client's PATH
        // after a ';'.
        Assert.EndsWith(";" + Path.Combine(BasePath, "bin"), ClientRecord(Roaming).Single(l => l.StartsWith("PATH=")));
    }

    [Fact]
    public void Output_of_a_client_that_fails_at_once_lands_in_the_log()
    {
        CreateBasePath("wrun32.exe");
        InstallClient(Roaming);
        File.Delete(Path.Combine(Roaming, "app", "DMSClient.jar"));

        RunStarter("--dmsBasePath", BasePath, "--clientBasePath", Roaming, "--localClientBasePath", Local, "--disableUpdate");

        Assert.Contains("ExitCode: 1, Nachricht: Error: Unable to access jarfile DMSClient.jar",
            File.ReadAllText(Path.Combine(Roaming, ClientEnvironment.STARTER_LOGFILE)));
    }

    [Fact]
    public void ParseOptions_derives_the_folders_from_the_profile_and_leaves_other_arguments()
    {
        // --anderes and x match no case and are skipped one by one; x is not taken as a value.
        StarterOptions options = StarterTools.ParseOptions(new[] { "--profileName", "P1", "--anderes", "x", "--debugJavaRemote" });

        Assert.Equal("P1", options.ProfileName);
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DMSClient", "P1"), options.RoamingPath);
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DMSClient", "P1"), options.LocalPath);
        Assert.True(options.DebugJavaRemote);
        Assert.False(options.DisableUpdate);
        Assert.False(options.WaitForInstallerLock);
    }

    /// <summary>
    /// First case: the option is last, so i + 1 equals args.Length; second: the next argument
    /// starts with "--" and is refused as the value.
    /// </summary>
    [Theory]
    [InlineData("--dmsBasePath")]
    [InlineData("--clientBasePath", "--disableUpdate")]
    public void ParseOptions_throws_for_an_option_without_its_value(params string[] args)
    {
        Assert.Throws<ArgumentException>(() => StarterTools.ParseOptions(args));
    }

    [Fact]
    public void Synchronous_update_installs_and_then_starts_the_client()
    {
        CreateBasePath("wrun32.exe");
        // No client is installed yet, so the installed versions print as "-".
        Copy(Path.Combine(BasePath, "setup", "client"), "installer");
        // an installer that writes more than a pipe holds to both outputs
        string console = Path.Combine(BasePath, "setup", "client", ClientEnvironment.INSTALLER_CONSOLE_EXECUTEABLE);
        File.Move(console, console + ".stand-in");
        File.WriteAllText(console, "#!/bin/sh\nyes | head -c 200000 >&2\ncase \"$*\" in *--updateOnly*) yes | head -c 200000 ;; esac\nexec \"$0.stand-in\" \"$@\"\n");
        ProcessRunner.Run("chmod", null, "+x", console);
        string starter = CopyStarterIntoBasePath();

        string output = null;
        // A one-minute bound turns a starter stuck on a full pipe into a failed assertion instead
        // of a hung run.
        Assert.True(Task.Run(() => output = RunStarterAt(starter)).Wait(TimeSpan.FromMinutes(1)), "Der Starter hängt");

        Assert.Contains("Versionen Installiert - Java:-, JavaClient:-", output);
        Assert.Contains("Führe eine synchrone Aktualisierung durch", output);
        // No folders are passed, so the client ran in the default profile's roaming folder under
        // HOME.
        Assert.Contains(ProfileRoaming("default"), ClientRecord(ProfileRoaming("default")));
        // A second run finds the versions just installed and skips the update.
        Assert.Contains("Keine Aktualisierung notwendig", RunStarterAt(starter));
    }

    [Fact]
    public void Background_update_leaves_installing_and_starting_to_the_installer()
    {
        CreateBasePath("wrun32.exe");
        Copy(Path.Combine(BasePath, "setup", "client"), "installer");

        // No client is installed and update is enabled, so the installer takes over in the
        // background and the starter does not start the client.
        string output = RunStarter("--dmsBasePath", BasePath, "--profileName", "P2");

        Assert.Contains("Es soll eine Aktualisierung durchgeführt werden", output);
        Assert.DoesNotContain("Starte den Client", output);
        string record = Path.Combine(ProfileRoaming("P2"), "app", "client-run.txt");
        // Polls up to 100 times at 100 ms, about ten seconds, for the client the installer starts.
        for (int i = 0; i < 100 && !File.Exists(record); i++)
        {
            Thread.Sleep(100);
        }
        Assert.Equal(new[] { "-jar", "DMSClient.jar", "--dmsBasePath", BasePath, "--profileName", "P2" }, ClientRecord(ProfileRoaming("P2")).Take(6));
    }

    [Fact]
    public void Update_errors_are_logged_and_the_client_starts_all_the_same()
    {
        CreateBasePath("wrun32.exe");
        InstallClient(Roaming);
        string[] args = { "--dmsBasePath", BasePath, "--clientBasePath", Roaming, "--localClientBasePath", Local };

        // No setup folder exists yet, so finding the installer fails; the error is logged and the
        // installed client starts anyway.
        string output = RunStarter(args);
        Assert.Contains("Fehler bei der Überprüfung nach Updates", output);
        Assert.Contains("Der Installer konnte nicht gefunden werden", output);
        Assert.True(File.Exists(Path.Combine(Roaming, "app", "client-run.txt")));

        // Removed so the next assertion proves a fresh client start.
        File.Delete(Path.Combine(Roaming, "app", "client-run.txt"));
        // The installer's contents go straight into setup, the fallback next to setup/client.
        Copy(Path.Combine(BasePath, "setup"), "installer/.");
        // Without the Java release file the installer is expected to report no valid versions,
        // another logged error that still lets the client start.
        File.Delete(Path.Combine(BasePath, "setup", "java", "release"));
        output = RunStarter(args);
        Assert.Contains("Fehler bei der Überprüfung nach Updates", output);
        Assert.Contains("keine gültigen Java- und Clientversionen", output);
        Assert.True(File.Exists(Path.Combine(Roaming, "app", "client-run.txt")));
    }
}
