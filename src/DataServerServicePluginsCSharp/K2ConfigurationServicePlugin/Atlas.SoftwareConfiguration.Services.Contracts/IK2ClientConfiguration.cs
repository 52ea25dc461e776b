/*
 * WCF contract through which clients read and write the client proxy settings, check the proxy
 * connection and set one registry value.
 */
using System.ServiceModel;

namespace Atlas.SoftwareConfiguration.Services.Contracts
{
    [ServiceContract]
    public interface IK2ClientConfiguration
    {
        [OperationContract]
        K2ClientConfiguration RetrieveK2ClientConfiguration();

        [OperationContract]
        void WriteK2ClientConfiguration(K2ClientConfiguration configuration);

        /// <summary>
        /// The tests treat an empty string as success and read any other string as an error
        /// message.
        /// </summary>
        [OperationContract]
        string CheckConnectionToProxyServer();

        [OperationContract]
        void WriteProxyRegistryKey(int regValue);
    }
}
