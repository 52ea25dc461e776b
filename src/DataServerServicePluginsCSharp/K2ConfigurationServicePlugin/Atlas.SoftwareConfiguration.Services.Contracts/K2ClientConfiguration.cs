/*
 * Data contract that carries the client proxy settings between the service and its callers.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Atlas.SoftwareConfiguration.Services.Contracts
{
    [DataContract]
    public class K2ClientConfiguration
    {
        public K2ClientConfiguration()
        {
            // The list starts empty so callers can add servers at once, but deserialization runs
            // no constructor, so a received instance may hold null here.
            ProxyServers = new List<string>();
        }

        [DataMember]
        public List<string> ProxyServers { get; set; }

        [DataMember]
        public string PoolId { get; set; }

        [DataMember]
        public string ProxyDomain { get; set; }

        [DataMember]
        public string ProxyUser { get; set; }

        [DataMember]
        public string ProxyPassword { get; set; }

        [DataMember]
        public int ManageExternal { get; set; }
    }
}
