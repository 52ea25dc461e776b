/*
 * Runs the plug-in end to end through a real WCF channel. xUnit builds a new instance of the class
 * for each test: the constructor clears the machine-wide proxy registry key, composes the plug-in
 * with MEF, initializes it and opens a channel, and Dispose uninitializes it. Tests set registry
 * values, call the service and read the key back. They share one fixed port and one registry key,
 * so the plug-in must release both on UnInitialize.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.ServiceModel;
using Atlas.SoftwareConfiguration.DataServer.Shared;
using Atlas.SoftwareConfiguration.Services.Contracts;
using Microsoft.Win32;
using Xunit;

namespace Atlas.SoftwareConfiguration.Services.Tests
{
    // Each test starts the plug-in as the Data Server does, on a clean Proxy key, and calls it as a client.
    public class K2ConfiguratorPluginTests : IDisposable
    {
        /// <summary>
        /// The plug-in's service listens here. A second host cannot take this address, as
        /// InitializeFailsWhenTheAddressIsTaken shows.
        /// </summary>
        private const String ADDRESS = "http://localhost:8733/K2Configurator";
        private readonly IDataPlugin _plugin;
        private readonly IK2ClientConfiguration _client;

        public K2ConfiguratorPluginTests()
        {
            // Passing false means no exception when the key is absent, so a first run works and
            // every test starts with no proxy values.
            Registry.LocalMachine.DeleteSubKeyTree(K2Configurator.PROXY_KEY, false);
            // Only the plug-in's own assembly is searched. GetExportedValue throws unless exactly
            // one IDataPlugin export is found.
            _plugin = new CompositionContainer(new AssemblyCatalog(typeof(K2ConfiguratorPlugin).Assembly))
                .GetExportedValue<IDataPlugin>();
            // Initialize reports a hosting failure by returning false rather than throwing, so
            // this assertion is what stops the test.
            Assert.True(_plugin.Initialize());
            _client = new ChannelFactory<IK2ClientConfiguration>(new BasicHttpBinding(), ADDRESS).CreateChannel();
        }

        public void Dispose()
        {
            // This frees the address for the next test's Initialize. StartsServiceAndStopsIt has
            // already called UnInitialize once by this point, so a second call must be tolerated.
            _plugin.UnInitialize();
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it, so tests can write values before the plug-in
        /// does; callers dispose it.
        /// </summary>
        private static RegistryKey ProxyKey()
        {
            return Registry.LocalMachine.CreateSubKey(K2Configurator.PROXY_KEY);
        }

        [Fact]
        public void StartsServiceAndStopsIt()
        {
            // The key was just cleared, yet the check still answers with an empty string, which
            // shows the service is reachable.
            Assert.Equal(String.Empty, _client.CheckConnectionToProxyServer());
            _plugin.UnInitialize();
            // With the host closed, the call fails with some CommunicationException subtype, which
            // ThrowsAny accepts.
            Assert.ThrowsAny<CommunicationException>(() => _client.CheckConnectionToProxyServer());
        }

        [Fact]
        public void InitializeFailsWhenTheAddressIsTaken()
        {
            // The fixture's plug-in already holds the address, so this second instance fails to
            // host and returns false.
            Assert.False(new K2ConfiguratorPlugin().Initialize());
        }

        [Fact]
        public void RetrievesTheSettingsAndEveryProxyServer()
        {
            using (var key = ProxyKey())
            {
                key.SetValue(K2Configurator.POOLID_LABEL, "pool");
                key.SetValue(K2Configurator.PROXYDOMAIN_LABEL, "domain");
                key.SetValue(K2Configurator.PROXYUSER_LABEL, "user");
                key.SetValue(K2Configurator.PROXYPWD_LABEL, "secret");
                key.SetValue(K2Configurator.PROXYSERVER_LABEL, "one");
                // A value named BackupProxyServer2 is read as the second server, so ProxyServers
                // comes back as one, two.
                key.SetValue("BackupProxyServer2", "two");
            }
            var configuration = _client.RetrieveK2ClientConfiguration();
            Assert.Equal("pool", configuration.PoolId);
            Assert.Equal("domain", configuration.ProxyDomain);
            Assert.Equal("user", configuration.ProxyUser);
            Assert.Equal("secret", configuration.ProxyPassword);
            Assert.Equal(new[] { "one", "two" }, configuration.ProxyServers);
        }

        [Fact]
        public void WritesTheSettingsAndOnlyTheFirstProxyServer()
        {
            // The empty ProxyDomain and the unset ProxyPassword must stay out of the key, as the
            // count of four below shows.
            var configuration = new K2ClientConfiguration { PoolId = "pool", ManageExternal = 1, ProxyUser = "user", ProxyDomain = "" };
            configuration.ProxyServers.AddRange(new[] { "one", "two" });
            _client.WriteK2ClientConfiguration(configuration);
            using (var key = ProxyKey())
            {
                Assert.Equal("pool", key.GetValue(K2Configurator.POOLID_LABEL));
                // Assert.Equal compares boxed values here, so this passes only if the value is
                // stored as an integer, not as a string.
                Assert.Equal(1, key.GetValue(K2Configurator.MANAGEEXTERNAL_LABEL));
                Assert.Equal("user", key.GetValue(K2Configurator.PROXYUSER_LABEL));
                Assert.Equal("one", key.GetValue(K2Configurator.PROXYSERVER_LABEL));
                // The four values are the pool, the manage-external flag, the user and the first
                // server; "two" is dropped.
                Assert.Equal(4, key.ValueCount);
            }
        }

        [Fact]
        public void WritingNoConfigurationDoesNothing()
        {
            _client.WriteK2ClientConfiguration(null);
            // A null configuration must not even create the key.
            Assert.Null(Registry.LocalMachine.OpenSubKey(K2Configurator.PROXY_KEY));
        }

        [Fact]
        public void WritesManageExternal()
        {
            _client.WriteProxyRegistryKey(3);
            using (var key = ProxyKey())
            {
                Assert.Equal(3, key.GetValue(K2Configurator.MANAGEEXTERNAL_LABEL));
            }
        }

        [Fact]
        public void FindsAWritableProxyShare()
        {
            // On Mono under Linux, \\share\Proxy names a folder in the working directory.
            var share = Directory.CreateDirectory(@"\\share\Proxy");
            using (var key = ProxyKey())
            {
                key.SetValue(K2Configurator.PROXYSERVER_LABEL, "share");
            }
            try
            {
                Assert.Equal(String.Empty, _client.CheckConnectionToProxyServer());
                Assert.Empty(share.GetFiles());
            }
            finally
            {
                // Deleting the folder recursively in finally clears it even when an assertion
                // fails, so later runs start clean.
                share.Delete(true);
            }
        }

        [Fact]
        public void ReportsAMissingProxyShare()
        {
            using (var key = ProxyKey())
            {
                key.SetValue(K2Configurator.PROXYSERVER_LABEL, "nowhere");
            }
            // The message names the UNC path built from the server value, here \\nowhere\Proxy.
            Assert.Equal(@"Summit could not find \\nowhere\Proxy.", _client.CheckConnectionToProxyServer());
        }
    }
}
