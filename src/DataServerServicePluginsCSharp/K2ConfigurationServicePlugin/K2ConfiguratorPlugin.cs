/*
 * Exposes the configurator as a WCF service when the plugin host loads it through the MEF export
 * of IDataPlugin, and shuts that service down on unload. Initialize creates one configurator
 * object, hosts that instance, adds an enum-to-string data contract surrogate and opens the host;
 * UnInitialize closes it.
 */
using System;
using System.ComponentModel.Composition;
using System.ServiceModel;
using Atlas.Infrastructure.Common;
using Atlas.Service.Contracts.Serialization;
using Atlas.SoftwareConfiguration.DataServer.Shared;

namespace Atlas.SoftwareConfiguration.Services
{
    [Export(typeof (IDataPlugin))]
    public class K2ConfiguratorPlugin : IDataPlugin
    {
        private ServiceHost _svcHost;
        private K2Configurator _svcInstance;

        public bool Initialize()
        {
            var status = true;
            try
            {
                LoggerHelper.WriteMessage("@ENTRYInitializing K2Configurator service.", EventSeverity.Information);

                _svcInstance = new K2Configurator();
                // A host built from an instance needs the service's single-instance behavior, and
                // it serves all calls from this one object.
                _svcHost = new ServiceHost(_svcInstance);

                //Add our mapper, otherwise we will get some mapping issues between SW Config data server and Atlas infrastructure
                var surrogate = new StringifiedEnumDataContractSurrogate(true);
                _svcHost.WireDataContractSurrogate(surrogate);
                _svcHost.Open();
                LoggerHelper.WriteDebugMessage("K2Configurator service host open.");
            }
            catch (Exception ex)
            {
                // Any failure, including one while opening the host, is logged and reported as
                // false. The finally block logs the exit marker in both cases.
                LoggerHelper.WriteMessage(
                    "Initialize K2Configurator service failed. Error: " + ex.Message,  EventSeverity.Error);
                status = false;
            }
            finally
            {
                LoggerHelper.WriteMessage("@EXIT", EventSeverity.Information);
            }

            return status;
        }

        public void UnInitialize()
        {
            try
            {
                if (_svcHost != null)
                {
                    _svcHost.Close();
                }
            }
            catch (Exception)
            {
                // This is reached only when Close throws, so _svcHost is non-null here. Abort
                // tears the host down without a graceful close.
                _svcHost.Abort();
            }
        }
    }
}
