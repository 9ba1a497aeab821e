using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace ClientLib
{
    public static class ClientUtils
    {
        public static void LogProgramVersion(Logger logger)
        {
            AssemblyName name = Assembly.GetEntryAssembly().GetName();
            logger.Log("{0} Version {1}", name.Name, name.Version);
        }

        /// <summary>
        /// Tries to open the file every half second until it succeeds.
        /// </summary>
        public static Stream WaitForLock(String path, FileMode mode, FileAccess access, FileShare share)
        {
            while (true)
            {
                try
                {
                    return File.Open(path, mode, access, share);
                }
                catch (IOException)
                {
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// The folder of the running starter.
        /// </summary>
        public static DirectoryInfo GetAssemblyLocation()
        {
            return new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        }
    }
}
