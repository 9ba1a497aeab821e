using System;

namespace ClientLib
{
    /// <summary>
    /// Parameter names of the installer, without the leading "--".
    /// </summary>
    public static class InstallerParameter
    {
        public const String PARAM_GET_VERSIONS = "getVersions";
        public const String PARAM_UPDATE_ONLY = "updateOnly";
        public const String PARAM_OMMIT_CREATE_SHORTCUT = "ommitCreateShortcut";
        public const String PARAM_WAIT_FOR_STARTER_LOCK = "waitForStarterLock";
        public const String PARAM_START_CLIENT = "startClient";
    }
}
