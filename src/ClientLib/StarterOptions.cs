/*
 * Holds the starter's settings as ParseOptions fills them, and renders them as one log line.
 */
using System;

namespace ClientLib
{
    public class StarterOptions
    {
        public String RoamingPath { get; set; }
        public String LocalPath { get; set; }
        public String DmsBasePath { get; set; }
        public String ProfileName { get; set; }
        public bool WaitForInstallerLock { get; set; }
        public bool DebugJavaRemote { get; set; }
        public bool DisableUpdate { get; set; }

        public override String ToString()
        {
            // Lists all seven properties in declaration order; the starter tests look for
            // "RoamingPath=…, LocalPath=…" and "DisableUpdate=True" in starter.log.
            return String.Format("Optionen: RoamingPath={0}, LocalPath={1}, DmsBasePath={2}, ProfileName={3}, WaitForInstallerLock={4}, DebugJavaRemote={5}, DisableUpdate={6}",
                RoamingPath, LocalPath, DmsBasePath, ProfileName, WaitForInstallerLock, DebugJavaRemote, DisableUpdate);
        }
    }
}
