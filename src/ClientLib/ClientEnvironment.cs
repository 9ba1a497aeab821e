using System;

namespace ClientLib
{
    public static class ClientEnvironment
    {
        // Lock files in the local folder of the profile
        public const String LOCK_FILE_STARTER = "starter.lock";
        public const String LOCK_FILE_INSTALLER = "installer.lock";
        public const String LOCK_FILE_CLIENT = "client.lock";

        // Log file in the roaming folder of the profile
        public const String STARTER_LOGFILE = "starter.log";

        // Installer programs in setup\client (or setup) of the DMS base path
        public const String INSTALLER_CONSOLE_EXECUTEABLE = "DMSInstallerConsole.exe";
        public const String INSTALLER_GUI_EXECUTEABLE = "DMSInstaller.exe";
    }
}
