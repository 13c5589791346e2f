/*
 * Plain settings holders: a primary server with credentials, a cluster size and replica servers,
 * all with non-null defaults; Application hands this Config straight to Core.
 */
using System.Text.Json;
using System;
namespace evleDor
{
    public class Config
    {
        public ServerType type;
        public string server = "";
        public string username = "";
        public string password = "";
        public int clusterSize = 100000;
        /// <summary>
        /// Starts as an empty array rather than null, so code can loop over replicas without a null
        /// check.
        /// </summary>
        public Replica[] replica = Array.Empty<Replica>();
    }

    public class Replica
    {
        public string server = "";
        public string username = "";
        public string password = "";
    }
}
