/*
 * Reads and writes a set of proxy settings kept as values under one registry key in
 * HKEY_LOCAL_MACHINE, and checks that each configured proxy server exposes a writable share
 * folder. One service object handles every call, so all registry reads and writes run under one
 * shared lock object. On a 64-bit process, writes go to both the native registry view and the
 * 32-bit view, so readers of either kind see the same values. The connection check first reads the
 * settings back, then probes each server's folder by creating a temporary file.
 */
using System;
using System.IO;
using System.ServiceModel;
using Atlas.SoftwareConfiguration.Services.Contracts;
using Microsoft.Win32;

namespace Atlas.SoftwareConfiguration.Services
{
    /// <summary>
    /// InstanceContextMode.Single means one object serves every call, which is why _locker is an
    /// instance field shared across callers.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class K2Configurator : IK2ClientConfiguration
    {

        /// <summary>
        /// If the key does not exist, the result is a newly constructed configuration with nothing
        /// filled in from the registry, not null.
        /// </summary>
        public K2ClientConfiguration RetrieveK2ClientConfiguration()
        {

            var configuration = new K2ClientConfiguration();
            lock (_locker)
            {
                using (var key = Registry.LocalMachine.OpenSubKey(PROXY_KEY))
                {
                    if (key != null)
                    {
                        foreach (var val in key.GetValueNames())
                        {
                            // Matching ignores case and works by substring, so any value whose
                            // name contains "proxyserver", such as ProxyServer or ProxyServer2,
                            // adds one entry, in the order GetValueNames returns them.
                            if (val.ToLower().Contains("proxyserver"))
                            {
                                configuration.ProxyServers.Add(key.GetValue(val).ToString());
                            }
                        }
                        // Each optional value is copied only when present, so a missing value
                        // leaves the configuration's own initial value in place.
                        if (key.GetValue(POOLID_LABEL) != null)
                        {
                            configuration.PoolId = key.GetValue(POOLID_LABEL).ToString();
                        }

                        if (key.GetValue(PROXYDOMAIN_LABEL) != null)
                        {
                            configuration.ProxyDomain = key.GetValue(PROXYDOMAIN_LABEL).ToString();
                        }

                        if (key.GetValue(PROXYUSER_LABEL) != null)
                        {
                            configuration.ProxyUser = key.GetValue(PROXYUSER_LABEL).ToString();
                        }

                        if (key.GetValue(PROXYPWD_LABEL) != null)
                        {
                            configuration.ProxyPassword = key.GetValue(PROXYPWD_LABEL).ToString();
                        }
                        
                    }
                }
            }
            return configuration;
        }

        /// <summary>
        /// The whole write runs under the lock, so a concurrent retrieve cannot observe a partly
        /// written set.
        /// </summary>
        public void WriteK2ClientConfiguration(K2ClientConfiguration configuration)
        {

            // A null configuration is ignored silently, with nothing written and no error raised.
            if (configuration == null)
            {
                return;
            }
            lock (_locker)
            {

                // CreateSubKey opens the key if it exists or creates it, so a write also works
                // when no settings have been stored yet.
                using (var key = Registry.LocalMachine.CreateSubKey(PROXY_KEY))
                {
                    if (key == null)
                    {
                        return;
                    }
                    // PoolId and ManageExternal are written unconditionally, while the three
                    // credential values are written only when non-empty, so an empty field leaves
                    // any previously stored value in place rather than clearing it.
                    key.SetValue(POOLID_LABEL, configuration.PoolId);
                    key.SetValue(MANAGEEXTERNAL_LABEL, configuration.ManageExternal);
                    
                    if (!String.IsNullOrEmpty(configuration.ProxyDomain))
                    {
                        key.SetValue(PROXYDOMAIN_LABEL, configuration.ProxyDomain);
                    }
                    if (!String.IsNullOrEmpty(configuration.ProxyUser))
                    {
                        key.SetValue(PROXYUSER_LABEL, configuration.ProxyUser);
                    }
                    if (!String.IsNullOrEmpty(configuration.ProxyPassword))
                    {
                        key.SetValue(PROXYPWD_LABEL, configuration.ProxyPassword);
                    }
                    // Only the first server in the list is stored, under the single ProxyServer
                    // name; an empty list leaves any existing value unchanged.
                    foreach (var server in configuration.ProxyServers)
                    {
                        key.SetValue(PROXYSERVER_LABEL, server);
                        break;
                    }
                    
                }

                // manageExternal value needs to get written to a registry key that both 32-bit and 64-bit Control Point both can read from.
                if (Environment.Is64BitProcess)
                {
                    // A 64-bit process opens the native view by default, so the 32-bit view is
                    // opened explicitly and the same values are repeated there.
                    using (RegistryKey view32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                        RegistryView.Registry32))
                    {
                        if (view32 == null)
                        {
                            // Returning here skips only the 32-bit copy, because the native key
                            // has already been written and closed.
                            return;
                        }

                        using (var key = view32.CreateSubKey(PROXY_KEY))
                        {
                            if (key != null)
                            {
                                key.SetValue(POOLID_LABEL, configuration.PoolId);
                                key.SetValue(MANAGEEXTERNAL_LABEL, configuration.ManageExternal);
                                if (!String.IsNullOrEmpty(configuration.ProxyDomain))
                                {
                                    key.SetValue(PROXYDOMAIN_LABEL, configuration.ProxyDomain);
                                }
                                if (!String.IsNullOrEmpty(configuration.ProxyUser))
                                {
                                    key.SetValue(PROXYUSER_LABEL, configuration.ProxyUser);
                                }
                                if (!String.IsNullOrEmpty(configuration.ProxyPassword))
                                {
                                    key.SetValue(PROXYPWD_LABEL, configuration.ProxyPassword);
                                }
                                foreach (var server in configuration.ProxyServers)
                                {
                                    key.SetValue(PROXYSERVER_LABEL, server);
                                    break;
                                }

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty string when every server passes or none is configured. When several
        /// fail, each failure overwrites the message, so only the last one is reported: if servers
        /// A and B both lack the folder, only B's message comes back.
        /// </summary>
        public string CheckConnectionToProxyServer()
        {
            var configuration = RetrieveK2ClientConfiguration();
            string serverMessage = String.Empty;
            
            foreach (var server in configuration.ProxyServers)
            {
                // For a server named srv1 this builds the UNC path \\srv1\Proxy.
                string folder = "\\\\" + server + "\\" + PROXYFOLDER;
                if (Directory.Exists(folder))
                {
                    // A folder that exists is tested by actually creating a file, so the result
                    // reflects the service account's rights rather than the folder's attributes
                    // alone.
                    if (!HasWriteAccessToFolder(folder))
                    {
                        serverMessage = "Summit does not have write access to " + folder + ".";                        
                    }
                }
                else
                {
                    serverMessage = "Summit could not find " + folder + ".";
                }
            }
            return serverMessage;
        }

        /// <summary>
        /// Sets only ManageExternal, in both registry views, and leaves the other proxy values
        /// untouched. It takes the same lock as the full write, so the two never interleave.
        /// </summary>
        public void WriteProxyRegistryKey(int regValue)
        {
            lock (_locker)
            {

                using (var key = Registry.LocalMachine.CreateSubKey(PROXY_KEY))
                {
                    if (key == null)
                    {
                        return;
                    }
                    key.SetValue(MANAGEEXTERNAL_LABEL, regValue);
                }

                // manageExternal value needs to get written to a registry key that both 32-bit and 64-bit Control Point both can read from.
                if (Environment.Is64BitProcess)
                {
                    using (RegistryKey view32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                        RegistryView.Registry32))
                    {
                        if (view32 == null)
                        {
                            return;
                        }

                        using (var key = view32.CreateSubKey(PROXY_KEY))
                        {
                            if (key != null)
                            {
                                key.SetValue(MANAGEEXTERNAL_LABEL, regValue);

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false only for UnauthorizedAccessException; any other exception from the probe
        /// propagates out through CheckConnectionToProxyServer.
        /// </summary>
        private bool HasWriteAccessToFolder(string folderPath)
        {
            // The random file name avoids clashing with an existing file, and the buffer size of 1
            // keeps the probe minimal.
            try
            {
                // Attempt to create a file in the folder, which is deleted again when it is closed. 
                // This will raise an exception if the path is read only or do not have access to write to it. 
                using (File.Create(Path.Combine(folderPath, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                {
                }
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Guards every registry access. The connection check takes it only inside the retrieve
        /// call, not around the folder probes.
        /// </summary>
        private Object _locker = new object();

        /// <summary>
        /// The path is relative to HKEY_LOCAL_MACHINE; on a 64-bit process it resolves in the
        /// native view unless it is opened through the 32-bit base key.
        /// </summary>
        public const String PROXY_KEY = @"Software\IxmeZo Group\Proxy";
        public const String POOLID_LABEL = "PoolId";
        public const String PROXYSERVER_LABEL = "ProxyServer";
        public const String MANAGEEXTERNAL_LABEL = "ManageExternal";
        public const String PROXYDOMAIN_LABEL = "ProxyDomain";
        public const String PROXYUSER_LABEL = "ProxyUser";
        /// <summary>
        /// Retrieve finds servers by matching part of the value name rather than through
        /// PROXYSERVER_LABEL, so extra server values written by other means are also read back.
        /// </summary>
        public const String PROXYPWD_LABEL = "ProxyPwd";
        // The expectation is that the directory needs in this format: <ProxyServer>\Proxy\
        public const String PROXYFOLDER = "Proxy";
    }
}
