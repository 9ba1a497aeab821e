/*
 * Starts the Java client as a separate javaw.exe process, coordinating with an installer through
 * lock files in the local path. Main parses the options, creates the roaming and local directories
 * and holds an exclusive starter lock file for the whole run. The constructor checks the DMS base
 * path. Start then takes the installer lock, probes the client lock, may ask the installer for
 * versions and updates, and finally launches the client. CheckForUpdate either updates
 * synchronously, when this program runs from inside the DMS base path, or hands over to the GUI
 * installer and stops; the static starter lock is shared between Main and CheckForUpdate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using ClientLib;

namespace DMSClientStarter
{
    /**
     * Liest die Updates ein
     * Startet die DMSClient.jar in eigenem Prozess
     */

    class ClientStarter
    {
        /// <summary>
        /// Static because Main opens the starter lock and CheckForUpdate closes and reopens it
        /// around a synchronous update; Main's finally block closes it and deletes the file.
        /// </summary>
        private static String starterLockFile;
        private static Stream starterLock;

        /// <summary>
        /// The starter's own command line, forwarded to the client and, after "--", to the GUI
        /// installer.
        /// </summary>
        private String[] args;
        private readonly StarterOptions options;
        /// <summary>
        /// clientBinPath is roaming\app and javaPath is roaming\java, both derived in CheckParams;
        /// clientBinPathExists records whether app existed at startup, before any update ran.
        /// </summary>
        private String clientBinPath;
        private bool clientBinPathExists;
        private String javaPath;
        /// <summary>
        /// True when this assembly's directory lies under DmsBasePath; selects the synchronous
        /// update path in CheckForUpdate.
        /// </summary>
        private bool instanceFromDMSBasePath;
        private readonly Logger logger;
        private readonly StarterTools tools;
        /// <summary>
        /// Set in CheckParams: true when the base path has no wrun32.exe but has bin\isrun.exe;
        /// decides which directory is appended to the client's PATH.
        /// </summary>
        private bool iscobol;

        /// <summary>
        /// Joins the parts with single spaces and wraps any part that contains a space in double
        /// quotes, e.g. ["--p", "My Profile"] gives --p "My Profile"; an empty list gives "".
        /// </summary>
        private static String CreateSingleArgument(List<String> argumentList)
        {
            String arg = "";
            Boolean first = true;
            foreach (string parameterPart in argumentList)
            {
                if (!first)
                    arg += " ";
                if (parameterPart.Contains(" "))
                    arg += "\"" + parameterPart + "\"";
                else
                    arg += parameterPart;
                first = false;
            }
            return arg;
        }

        /// <summary>
        /// If option parsing fails, the error is shown and logged and the method returns before any
        /// directory or lock file exists.
        /// </summary>
        static void Main(String[] args)
        {
            Logger logger = new Logger();
            StarterOptions options;
            try
            {
                options = StarterTools.ParseOptions(args);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Client konnte nicht gestartet werden", MessageBoxButtons.OK, MessageBoxIcon.Error);
                logger.Log(e.Message);
                logger.Log(e.StackTrace);
                return;
            }

            // The directories must exist before the lock file is created, because the lock file
            // lives in LocalPath.
            Directory.CreateDirectory(options.RoamingPath);
            Directory.CreateDirectory(options.LocalPath);

            starterLockFile = Path.Combine(options.LocalPath, ClientEnvironment.LOCK_FILE_STARTER);

            logger.Log("StarterLock: Locke Datei {0}", starterLockFile);
            starterLock = null;

            try
            {
                // FileShare.None makes this exclusive: a second starter running at the same time
                // gets an IOException here, which the catch below shows as a message box.
                starterLock =
                    File.Open(starterLockFile, FileMode.Create, FileAccess.Write, FileShare.None);
                logger.Log("StarterLock: Lock erhalten");

                // The log file is opened only once the lock is held, so a second starter never
                // truncates the running starter's log.
                logger.LogFile = new StreamWriter(Path.Combine(options.RoamingPath, ClientEnvironment.STARTER_LOGFILE), false);
                ClientUtils.LogProgramVersion(logger);
                logger.Log(options.ToString());
                ClientStarter clientStarter = new ClientStarter(args, logger, options);
                clientStarter.Start();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Client konnte nicht gestartet werden", MessageBoxButtons.OK, MessageBoxIcon.Error);
                logger.Log(e.Message);
                logger.Log(e.ToString());
            }
            finally
            {
                // Only a starter that opened the lock closes it and deletes the file; a starter
                // that failed to get the lock leaves the other one's file in place.
                if (starterLock != null)
                {
                    starterLock.Dispose();
                    File.Delete(starterLockFile);
                }
            }
            logger.Log("Beende");
        }

        private ClientStarter(string[] args, Logger logger, StarterOptions options)
        {
            this.args = args;
            this.logger = logger;
            this.options = options;

            // CheckParams runs first and throws an IOException for an invalid base path, which
            // reaches Main's handler before any tools object is created.
            CheckParams();

            this.tools = new StarterTools(logger, options.RoamingPath, options.LocalPath);
        }

        /// <summary>
        /// Order: installer lock, client-lock probe, installer lock released, optional update
        /// check, client launch.
        /// </summary>
        private void Start()
        {
            String installerLockFile = Path.Combine(options.LocalPath, ClientEnvironment.LOCK_FILE_INSTALLER);
            String clientLockFile = Path.Combine(options.LocalPath, ClientEnvironment.LOCK_FILE_CLIENT);
            try
            {
                Stream installerLockStream = null;
                logger.Log("Locke Datei {0} (warte auf Freigabe: {1})", installerLockFile, options.WaitForInstallerLock);
                // With WaitForInstallerLock the helper waits for the lock to be free; otherwise
                // File.Open fails at once with an IOException if another process holds it.
                if (options.WaitForInstallerLock)
                {
                    installerLockStream = ClientUtils.WaitForLock(installerLockFile, FileMode.Create,
                        FileAccess.Write, FileShare.None);
                }
                else
                {
                    installerLockStream = File.Open(installerLockFile, FileMode.Create, FileAccess.Write, FileShare.None);
                }

                logger.Log("Lock erhalten");

                bool newClientActive = false;
                Stream existingClientStream = null;
                try
                {
                    logger.Log("Client-Lock: Locke Datei {0}", clientLockFile);
                    // FileMode.Open only probes: a missing file (FileNotFoundException) or a
                    // successful open means no client holds the lock, while any other IOException
                    // means a running client holds it. FileNotFoundException must be caught before
                    // IOException because it derives from it.
                    existingClientStream = File.Open(clientLockFile, FileMode.Open, FileAccess.Write, FileShare.None);
                    logger.Log("Client-Lock: Lock erhalten");
                    newClientActive = false;
                }
                catch (FileNotFoundException)
                {
                    newClientActive = false;
                }
                catch (IOException)
                {
                    newClientActive = true;
                }
                finally
                {
                    // The installer lock and its file are released right after the probe, so the
                    // lock is held only while the client lock is checked, and the probe stream is
                    // closed at once.
                    installerLockStream.Dispose();
                    File.Delete(installerLockFile);
                    existingClientStream?.Dispose();
                }

                // Updates are only checked when no client is running. A failed check is logged and
                // the client starts anyway; true means the GUI installer took over, so the client
                // is not started.
                if (!newClientActive)
                {
                    try
                    {
                        if (CheckForUpdate())
                        {
                            logger.Log("Es soll eine Aktualisierung durchgeführt werden. Beende...");
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Log("Fehler bei der Überprüfung nach Updates", e);
                    }
                }

                // Java options come first: the native library path, optional remote debugging on
                // port 8000 with the splash screen off, then the jar.
                String dmsClientJavaParams = "\"-Djava.library.path=lib\"";

                if (options.DebugJavaRemote)
                {
                    dmsClientJavaParams += " -Xdebug -Xrunjdwp:transport=dt_socket,address=0.0.0.0:8000,server=y";
                    dmsClientJavaParams += " -splash:none ";
                }

                dmsClientJavaParams += " -jar DMSClient.jar";

                // Without arguments, the three path options are filled in from the parsed options.
                if (args.Length == 0)
                {
                    // there are no arguments
                    dmsClientJavaParams += " --clientBasePath \"" + options.RoamingPath + "\"";
                    dmsClientJavaParams += " --localClientBasePath \"" + options.LocalPath + "\"";
                    dmsClientJavaParams += " --dmsBasePath \"" + options.DmsBasePath + "\"";
                }
                else
                {
                    // Each argument is quoted, e.g. ["--a", "x"] becomes "--a" "x". The three path
                    // options are then appended only when a substring test on the joined text does
                    // not find their names.
                    var arguments = string.Join("\" \"", args);
                    dmsClientJavaParams += " \"" + arguments + "\"";
                    if (!arguments.Contains("--dmsBasePath"))
                    {
                        dmsClientJavaParams += " --dmsBasePath \"" + options.DmsBasePath + "\"";                    
                    }
                    if (!arguments.Contains("--clientBasePath"))
                    {
                        dmsClientJavaParams += " --clientBasePath \"" + options.RoamingPath + "\"";
                    }
                    if (!arguments.Contains("--localClientBasePath"))
                    {
                        dmsClientJavaParams += " --localClientBasePath \"" + options.LocalPath + "\"";
                    }
                }

                logger.Log("Starte den Client mit folgenden Parametern: {0}", dmsClientJavaParams);
                Process process = new Process();
                // javaw.exe comes from roaming\java\bin. The working directory is roaming\app, so
                // the relative lib path and DMSClient.jar resolve there. UseShellExecute must be
                // false to set environment variables and redirect output.
                process.StartInfo.FileName = Path.Combine(javaPath, "bin", "javaw.exe");
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.Environment["DMSCLIENT_STARTER"] = "DMSClient.exe";

                process.StartInfo.Arguments = dmsClientJavaParams;
                process.StartInfo.WorkingDirectory = clientBinPath;

                // With iscobol set, the client's PATH gets DmsBasePath\bin appended; otherwise it
                // gets DmsBasePath itself.
                if (iscobol)
                    process.StartInfo.EnvironmentVariables["PATH"] = Environment.GetEnvironmentVariable("PATH") + ";" + Path.Combine(options.DmsBasePath, "bin");
                else
                    process.StartInfo.EnvironmentVariables["PATH"] = Environment.GetEnvironmentVariable("PATH") + ";" + options.DmsBasePath;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();

                // Waits at most 3 seconds. A client still running then is left running and Start
                // returns. Only an early exit with a positive code is logged, together with its
                // standard output.
                var didExit = process.WaitForExit(3000);

                if (didExit)
                {
                    if (process.ExitCode > 0)
                    {
                        var errorMessage = "";
                        Boolean firstLine = true;
                        while (!process.StandardOutput.EndOfStream)
                        {
                            if (!firstLine)
                                errorMessage += "\n";
                            errorMessage += process.StandardOutput.ReadLine();
                            firstLine = false;
                        }
							
                        logger.Log("Der Client termineirte mit ExitCode: {0}, Nachricht: {1}", process.ExitCode, errorMessage);
                    }
                }
            }
            catch (IOException e)
            {
                // Every IOException raised in this block, not only a lock failure, is rewrapped
                // with the installer-lock message and passed on to Main's handler.
                throw new IOException("Konnte den lock auf den Installer nicht erhalten. Es scheint bereits eine Installation im Gang zu sein", e);
            }
        }

        /// <summary>
        /// Creates missing directories, derives the app and java paths, and detects the layout:
        /// wrun32.exe in the base path sets iscobol to false, otherwise bin\isrun.exe sets it to
        /// true, and if neither exists an IOException is thrown.
        /// </summary>
        private void CheckParams()
        {
            DirectoryInfo roamingPath = new DirectoryInfo(options.RoamingPath);
            DirectoryInfo localPath = new DirectoryInfo(options.LocalPath);

            if (!roamingPath.Exists)
            {
                roamingPath.Create();
            }

            if (!localPath.Exists)
            {
                localPath.Create();
            }

            clientBinPath = Path.Combine(roamingPath.FullName, "app");
            clientBinPathExists = Directory.Exists(clientBinPath);
            javaPath = Path.Combine(roamingPath.FullName, "java");
                       
            if (!File.Exists(Path.Combine(options.DmsBasePath, "wrun32.exe")))
            {
                // please provide dms path
                if (!File.Exists(Path.Combine(options.DmsBasePath, "bin", "isrun.exe")))
                {
                    throw new IOException(string.Format("Der DMS-Basispfad {0} scheint nicht zu stimmen. Weder eine wrun32.exe, noch eine isrun.exe wurden gefunden", options.DmsBasePath));
                }
                else
                {
                    iscobol = true;
                }
            }
            else
            {
                iscobol = false;
            }

            DirectoryInfo currentDir = ClientUtils.GetAssemblyLocation();

            // Compares the assembly directory with the base path using IsSubPathOf, so C:\DMS\bin
            // counts as under C:\dms, but C:\DMS2 does not count as under C:\DMS.
            instanceFromDMSBasePath = currentDir.FullName.IsSubPathOf(options.DmsBasePath);
        }

        /// <summary>
        /// Returns true only when the GUI installer was started and is still running after 1 s. It
        /// returns false when updates are disabled, when nothing needs updating, or after a
        /// successful synchronous update, and throws in all other cases.
        /// </summary>
        private bool CheckForUpdate()
        {
            if (options.DisableUpdate)
            {
                //Manueller update wird aufgrund des Parameters nicht durchgeführt.
                return false;
            }

            // The installer is looked up in setup\client first, then in setup; if neither folder
            // has the console executable, an IOException is thrown.
            String setupDir = Path.Combine(options.DmsBasePath, "setup",  "client");
            String applicationExecutable = Path.Combine(setupDir, ClientEnvironment.INSTALLER_CONSOLE_EXECUTEABLE);
            String guiExecutable = Path.Combine(setupDir, ClientEnvironment.INSTALLER_GUI_EXECUTEABLE);

            if (!File.Exists(applicationExecutable))
            {
                //das "neue" Setup-Dir (Mai 16 - neu: unter client - bis dahin lag alles direkt unter setup)
                setupDir = Path.Combine(options.DmsBasePath, "setup");
                applicationExecutable = Path.Combine(setupDir, ClientEnvironment.INSTALLER_CONSOLE_EXECUTEABLE);
                guiExecutable = Path.Combine(setupDir, ClientEnvironment.INSTALLER_GUI_EXECUTEABLE);

                if (!File.Exists(applicationExecutable))
                {
                    throw new IOException("Der Installer konnte nicht gefunden werden");
                }
            }

            // The first installer run only queries versions: the profile name plus the
            // get-versions flag.
            List<String> args = new List<string>() { "--" + GlobalParameter.PARAM_PROFILE_NAME, options.ProfileName, "--" + InstallerParameter.PARAM_GET_VERSIONS  };

            Process process = new Process();
            process.StartInfo.FileName = applicationExecutable;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.Arguments = CreateSingleArgument(args);
            process.StartInfo.WorkingDirectory = setupDir;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.Start();
            // Both outputs are read while the installer runs, so that a full pipe can't block it;
            // its JSON version answer is taken from standard output, its error text from standard
            // error when the exit code is non-zero.
            var standardOutput = process.StandardOutput.ReadToEndAsync();
            var standardError = process.StandardError.ReadToEndAsync();
            process.WaitForExit();

            String allText = "";
            string localJavaVersion;
            Version localDmsClientVersion;

            bool updateJava = false;
            bool updateDmsClient = false;
            Versions versions = new Versions();

            // A non-zero exit turns standard error, with lines joined by \n, into an
            // InstallerException; Start catches and logs it.
            if (process.ExitCode != 0)
            {
                Boolean firstLine = true;
                var errorReader = new StringReader(standardError.Result);
                while (errorReader.Peek() >= 0)
                {
                    if (!firstLine)
                        allText += "\n";
                    allText += errorReader.ReadLine();
                    firstLine = false;
                }
                logger.Log("Fehler beim Starten von {0}. Die Fehlermeldung lautete: {1}", applicationExecutable, allText);
                throw new InstallerException(String.Format("Fehler beim Starten von {0}. Die Fehlermeldung lautete: {1}", applicationExecutable, allText));
            }
            else
            {
                Boolean firstLine = true;
                var outputReader = new StringReader(standardOutput.Result);
                while (outputReader.Peek() >= 0)
                {
                    if (!firstLine)
                        allText += "\n";
                    allText += outputReader.ReadLine();
                    firstLine = false;
                }
            }

            localJavaVersion = tools.GetLocalJavaVersion();
            localDmsClientVersion = tools.GetLocalDMSClientVersion();

            // The installer's standard output must be a JSON object for Versions. The empty
            // instance created earlier only supplies the type to the serializer.
            MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(allText));
            versions = new DataContractJsonSerializer(versions.GetType()).ReadObject(memoryStream) as Versions;
            memoryStream.Close();

            // Requires a non-blank java value and a javaClient value that Version.TryParse
            // accepts; anything else is rejected before comparing.
            if (versions == null || string.IsNullOrWhiteSpace(versions.java) || !Version.TryParse(versions.javaClient, out var updateDmsClientVersion))
            {
                throw new InstallerException("Der Installer hat keine gültigen Java- und Clientversionen zurückgegeben.");
            }

            var updateJavaVersion = versions.java.Trim();
            logger.Log("Versionen zur Installation - Java:{0}, JavaClient:{1}", updateJavaVersion, updateDmsClientVersion?.ToString() ?? "-");
            logger.Log("Versionen Installiert - Java:{0}, JavaClient:{1}", localJavaVersion ?? "-", localDmsClientVersion?.ToString() ?? "-");

            // Java versions are compared as exact ordinal strings after trimming the installer's
            // value; a missing local version never matches, so Java is updated.
            if (!string.Equals(updateJavaVersion, localJavaVersion, StringComparison.Ordinal))
            {
                updateJava = true;
            }

            // Any difference triggers an update, including a downgrade. Version.CompareTo(null) is
            // non-zero, so a missing local client also triggers one. 2.1 and 2.1.0 differ as well,
            // because an unset build number is -1 and not 0.
            if (updateDmsClientVersion != null && updateDmsClientVersion.CompareTo(localDmsClientVersion) != 0)
            {
                updateDmsClient = true;
            }
            if (updateJava || updateDmsClient)
            {
                logger.Log("Aktualisierung - Java:{0}, JavaClient:{1}", updateJava, updateDmsClient);
                args = new List<string>() {
                    "--" + GlobalParameter.PARAM_DMS_BASE_PATH, options.DmsBasePath,
                    "--" + GlobalParameter.PARAM_PROFILE_NAME, options.ProfileName,
                    "--" + InstallerParameter.PARAM_UPDATE_ONLY
                };

                // Uses whether the app folder existed when CheckParams ran; in that case the
                // installer is told to skip creating shortcuts.
                if (IsClientInstalled())
                    args.Add("--" + InstallerParameter.PARAM_OMMIT_CREATE_SHORTCUT);

                if (instanceFromDMSBasePath)
                {
                    logger.Log("Führe eine synchrone Aktualisierung durch");
                    process = new Process();
                    process.StartInfo.FileName = applicationExecutable;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.WorkingDirectory = setupDir;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.Arguments = CreateSingleArgument(args);
                    // The starter lock is released only while the installer runs and is retaken
                    // afterwards. If retaking fails, the exception reaches Start, which logs it
                    // and still launches the client.
                    starterLock.Dispose();
                    process.Start();
                    // Both outputs are read while the installer runs, so that a full pipe can't
                    // block it.
                    process.BeginOutputReadLine();
                    standardError = process.StandardError.ReadToEndAsync();
                    process.WaitForExit();
                    starterLock = File.Open(starterLockFile, FileMode.Create, FileAccess.Write, FileShare.None);

                    if (process.ExitCode != 0)
                    {
                        allText = "";
                        var firstLine = true;
                        var errorReader = new StringReader(standardError.Result);
                        while (errorReader.Peek() >= 0)
                        {
                            if (!firstLine)
                                allText += "\n";
                            allText += errorReader.ReadLine();
                            firstLine = false;
                        }


                        logger.Log("Das Upgrade war nicht erfolgreich. ExitCode: {0}, Nachricht: {1}", process.ExitCode, allText);
                        throw new InstallerException(string.Format("Fehler bei der Aktualisierung des Clients. ExitCode: {0}, Fehlermeldung: {1}", process.ExitCode, allText));
                    }
                    else
                    {
                        // After a successful synchronous update, false lets Start go on and launch
                        // the updated client in this same run.
                        return false;
                    }
                }
                else
                {
                    logger.Log("Führe eine asynchrone Aktualisierung durch");
                    process = new Process();
                    process.StartInfo.FileName = guiExecutable;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.WorkingDirectory = setupDir;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    // The GUI installer gets the wait-for-starter-lock and start-client flags,
                    // then "--" and this starter's original arguments.
                    args.Add("--" + InstallerParameter.PARAM_WAIT_FOR_STARTER_LOCK);
                    args.Add("--" + InstallerParameter.PARAM_START_CLIENT);
                    args.Add("--");
                    foreach (var arg in this.args)
                    {
                        args.Add(arg);
                    }
                    var parameter = CreateSingleArgument(args);
                    logger.Log("Starte den Installer mit folgenden Parametern: {0}",  parameter);
                    process.StartInfo.Arguments = parameter;

                    process.Start();

                    // An installer still running after 1 s counts as started; returning true makes
                    // Start return, and Main then releases the starter lock. An installer that has
                    // already exited counts as a failure, reported from standard error on a
                    // non-zero code and from standard output otherwise.
                    var didExit = process.WaitForExit(1000);

                    if (didExit)
                    {
                        logger.Log("Der Installer terminierte unerwartet");
                        // exited => error
                        StreamReader sr;
                        if (process.ExitCode != 0)
                        {
                            sr = process.StandardError;
                        }
                        else
                        {
                            sr = process.StandardOutput;
                        }

                        allText = "";
                        var firstLine = true;
                        while (!sr.EndOfStream)
                        {
                            if (!firstLine)
                                allText += "\n";
                            allText += sr.ReadLine();
                            firstLine = false;
                        }

                        logger.Log("Das Upgrade war nicht erfolgreich. ExitCode: {0}, Nachricht: {1}", process.ExitCode, allText);
                        throw new InstallerException(string.Format("Das Upgrade war nicht erfolgreich. ExitCode: {0}, Nachricht: {1}", process.ExitCode, allText));
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            else
            {
                logger.Log("Keine Aktualisierung notwendig");
                return false;
            }
        }

        /// <summary>
        /// Reflects the state captured in CheckParams, not a fresh check of the disk.
        /// </summary>
        private bool IsClientInstalled()
        {
            if (clientBinPathExists)
            {
                return true;
            }
            return false;
        }
    }

    public static class StringExtensions
    {
        /// <summary>
        /// Both paths get forward slashes turned into backslashes and a trailing backslash before
        /// GetFullPath, then a case-insensitive prefix test is made. The trailing separator keeps
        /// C:\DMS2\ from matching C:\DMS\; equal paths count as sub-paths.
        /// </summary>
        public static bool IsSubPathOf(this string path, string baseDirPath)
        {
            string normalizedPath = Path.GetFullPath(path.Replace('/', '\\').WithEnding("\\"));
            string normalizedBaseDirPath = Path.GetFullPath(baseDirPath.Replace('/', '\\').WithEnding("\\"));

            return normalizedPath.StartsWith(normalizedBaseDirPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null input returns just the ending.
        /// </summary>
        public static string WithEnding(this string str, string ending)
        {
            if (str == null)
            {
                return ending;
            }

            // Right(ending.Length) is the right part of the string (last ending.Length chars)
            // We start with 0 chars and try to find the ending in the string
            // In the next step we try to find 1 char of the ending at the end
            // This will make the str bigger and bigger - so that we find the result, or not.
            for (int idx = 0; idx <= ending.Length; idx++)
            {
                // Appends the shortest tail of the ending that makes the result end with it, e.g.
                // "ab" with ending "bc": idx 0 gives "ab" (no match), idx 1 gives "abc", which is
                // returned.
                var output = str + ending.Right(idx);
                if (output.EndsWith(ending))
                {
                    return output;
                }
            }

            return str;
        }

        /// <summary>
        /// Returns the last length characters, e.g. "abc".Right(2) is "bc", Right(0) is "" and
        /// Right(5) is the whole "abc".
        /// </summary>
        public static string Right(this string value, int length)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            if (length < 0)
            {
                throw new ArgumentOutOfRangeException("length", length, "Length is less than zero");
            }

            return (length < value.Length) ? value.Substring(value.Length - length) : value;
        }
    }
}
