using System;

namespace ClientLib
{
    /// <summary>
    /// Parameter names shared by starter, installer and client, without the leading "--".
    /// </summary>
    public static class GlobalParameter
    {
        public const String PARAM_DMS_BASE_PATH = "dmsBasePath";
        public const String PARAM_PROFILE_NAME = "profileName";
    }
}
