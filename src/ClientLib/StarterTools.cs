using System;
using System.IO;

namespace ClientLib
{
    public class StarterTools
    {
        private const String DEFAULT_PROFILE_NAME = "default";
        // Subfolder of the user's application data folders that holds one folder per profile
        private const String PROFILES_FOLDER = "DMSClient";
        private const String JAVA_VERSION_KEY = "JAVA_VERSION=";
        private const String CLIENT_VERSION_FILE = "version.txt";

        private readonly String roamingPath;

        public StarterTools(Logger logger, String roamingPath, String localPath)
        {
            this.roamingPath = roamingPath;
        }

        /// <summary>
        /// Reads the starter's own options; all other arguments are left for the Java client.
        /// </summary>
        public static StarterOptions ParseOptions(String[] args)
        {
            StarterOptions options = new StarterOptions();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--" + GlobalParameter.PARAM_DMS_BASE_PATH:
                        options.DmsBasePath = GetValue(args, ref i);
                        break;
                    case "--" + GlobalParameter.PARAM_PROFILE_NAME:
                        options.ProfileName = GetValue(args, ref i);
                        break;
                    case "--clientBasePath":
                        options.RoamingPath = GetValue(args, ref i);
                        break;
                    case "--localClientBasePath":
                        options.LocalPath = GetValue(args, ref i);
                        break;
                    case "--waitForInstallerLock":
                        options.WaitForInstallerLock = true;
                        break;
                    case "--debugJavaRemote":
                        options.DebugJavaRemote = true;
                        break;
                    case "--disableUpdate":
                        options.DisableUpdate = true;
                        break;
                }
            }

            // The roaming and local folders follow from the profile name alone, as the installer
            // derives them the same way.
            options.DmsBasePath = options.DmsBasePath ?? ClientUtils.GetAssemblyLocation().FullName;
            options.ProfileName = options.ProfileName ?? DEFAULT_PROFILE_NAME;
            options.RoamingPath = options.RoamingPath ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), PROFILES_FOLDER, options.ProfileName);
            options.LocalPath = options.LocalPath ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), PROFILES_FOLDER, options.ProfileName);
            return options;
        }

        private static String GetValue(String[] args, ref int i)
        {
            if (i + 1 >= args.Length || args[i + 1].StartsWith("--"))
            {
                throw new ArgumentException(String.Format("Für den Parameter {0} wurde kein Wert angegeben", args[i]));
            }
            return args[++i];
        }

        /// <summary>
        /// The version of the Java runtime under java\, read from the release file that every Java
        /// runtime ships; null when none is installed.
        /// </summary>
        public String GetLocalJavaVersion()
        {
            String releaseFile = Path.Combine(roamingPath, "java", "release");
            if (!File.Exists(releaseFile))
            {
                return null;
            }
            foreach (String line in File.ReadAllLines(releaseFile))
            {
                if (line.StartsWith(JAVA_VERSION_KEY))
                {
                    return line.Substring(JAVA_VERSION_KEY.Length).Trim().Trim('"');
                }
            }
            return null;
        }

        /// <summary>
        /// The version of the client under app\, read from its version file; null when none is
        /// installed.
        /// </summary>
        public Version GetLocalDMSClientVersion()
        {
            String versionFile = Path.Combine(roamingPath, "app", CLIENT_VERSION_FILE);
            if (!File.Exists(versionFile))
            {
                return null;
            }
            return Version.TryParse(File.ReadAllText(versionFile).Trim(), out Version version) ? version : null;
        }
    }
}
