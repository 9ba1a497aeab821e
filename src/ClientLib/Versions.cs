using System;
using System.Runtime.Serialization;

namespace ClientLib
{
    /// <summary>
    /// The versions the installer offers, read from its JSON answer to --getVersions.
    /// </summary>
    [DataContract]
    public class Versions
    {
        [DataMember]
        public String java;

        [DataMember]
        public String javaClient;
    }
}
