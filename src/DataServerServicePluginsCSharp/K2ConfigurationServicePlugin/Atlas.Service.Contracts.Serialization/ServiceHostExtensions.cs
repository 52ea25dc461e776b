/*
 * Gives every operation on every endpoint of a WCF service host a data contract serializer
 * behaviour that uses the given surrogate, creating the behaviour where an operation has none.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace Atlas.Service.Contracts.Serialization
{
    public static class ServiceHostExtensions
    {
        public static void WireDataContractSurrogate(this ServiceHost host, IDataContractSurrogate surrogate)
        {
            foreach (var endpoint in host.Description.Endpoints)
            {
                foreach (var operation in endpoint.Contract.Operations)
                {
                    // Mono's WCF adds no such behaviour by itself, as .NET does.
                    var behavior = operation.Behaviors.Find<DataContractSerializerOperationBehavior>();
                    if (behavior == null)
                    {
                        behavior = new DataContractSerializerOperationBehavior(operation);
                        operation.Behaviors.Add(behavior);
                    }
                    // An operation that already has a surrogate gets it replaced, and endpoints
                    // added after this call get no surrogate, so call it once all endpoints are in
                    // place.
                    behavior.DataContractSurrogate = surrogate;
                }
            }
        }
    }
}
