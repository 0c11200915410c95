/*
 * Builds the service's read-only settings object, either from the standard application config
 * through ConfigurationManager or from an XML file in the machine-wide common application data
 * folder. Load reads flat appSettings, the connection string named main and three named sections.
 * LoadFromProgramData first makes sure the data-folder file exists by copying a supplied default,
 * then parses it with LINQ to XML. It passes that one XDocument to each sub-configuration's
 * LoadFromXDocument. A sub-configuration stays disabled with null addresses unless its section
 * exists and enables it, and LoadXmlSectionIntoDictionary is the shared key/value reader for the
 * XML path.
 */
namespace WelmeTia.Omega.Data.Infrastructure.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    using WelmeTia.Omega.Data.Infrastructure.Interfaces;

    /// <summary>
    /// Properties have private setters and are assigned only inside the two static factories below,
    /// so the returned object's own values cannot be changed from outside.
    /// </summary>
    public class DefaultConfiguration : IConfiguration
    {
        public string DataConnectionString { get; private set; }

        public int TcpListenPort { get; private set; }

        public int TcpReadDelay { get; private set; }

        public int CheckAlivePeriod { get; private set; }

        public bool LogReceivedMessages { get; private set; }

        public bool LogResponseMessages { get; private set; }

        public bool LogUnknownRequests { get; private set; }

        public string DataSourceType { get; private set; }

        public string Ak2Port { get; private set; }

        public string Ak2ServerIp { get; private set; }

        public bool Ak2Debug { get; private set; }

        public ISendRemoteConfiguration SendRemote { get; private set; }

        public IRemoteBoardConfiguration RemoteBoard { get; private set; }

        public IUDPForwarderConfiguration UdpForwarder { get; private set; }

        public string TestEventIdentification { get; private set; }

        public static IConfiguration Load()
        {
            // Requires a connection string named main. The appSettings reads that follow tolerate
            // missing keys: AppSettings returns null, Convert.ToInt32 turns null into 0 and
            // Convert.ToBoolean turns null into false.
            var config = new DefaultConfiguration
                             {
                                 DataConnectionString = ConfigurationManager.ConnectionStrings["main"].ConnectionString
                             };
            var settings = ConfigurationManager.AppSettings;
            config.TcpListenPort = Convert.ToInt32(settings["TcpListenPort"]);
            config.TcpReadDelay = Convert.ToInt32(settings["TcpReadDelay"]);
            config.CheckAlivePeriod = Convert.ToInt32(settings["CheckAlivePeriod"]);
            // Booleans must be spelled True or False, in any letter case; values such as 1 or yes
            // make Convert.ToBoolean throw FormatException.
            config.LogReceivedMessages = Convert.ToBoolean(settings["LogReceivedMessages"]);
            config.LogResponseMessages = Convert.ToBoolean(settings["LogResponseMessages"]);
            config.LogUnknownRequests = Convert.ToBoolean(settings["LogUnknownRequests"]);
            // Stored as written in the config, whereas LoadFromProgramData always stores the Ak2
            // constant.
            config.DataSourceType = settings["dataSourceType"];
            config.Ak2Port = settings["ak2Port"];
            config.Ak2ServerIp = settings["ak2ServerIp"];
            config.Ak2Debug = Convert.ToBoolean(settings["ak2Debug"]);
            config.SendRemote = DefaultSendRemoteConfiguration.Load();
            config.UdpForwarder = DefaultUDPForwarderConfiguration.Load();
            config.RemoteBoard = DefaultRemoteBoardConfiguration.Load();
            // A missing value and an empty value both become null, so consumers need only a null
            // check.
            config.TestEventIdentification = !string.IsNullOrEmpty(settings["testEventIdentification"]) ? settings["testEventIdentification"] : null;
            return config;
        }

        /// <summary>
        /// The data-folder file takes precedence. defaultConfigLocation is read only when that file
        /// does not yet exist, so later changes to the default are not picked up once a copy is in
        /// place.
        /// </summary>
        public static IConfiguration LoadFromProgramData(string defaultConfigLocation)
        {
            var programDataConfigLocation = GetProgramDataConfigLocation();
            EnsureProgramDataConfigExists(programDataConfigLocation, defaultConfigLocation);
            var xmlConfig = XDocument.Load(programDataConfigLocation);
            // Unlike AppSettings, this dictionary throws KeyNotFoundException for a missing key,
            // so every key read below must be present in the file; testEventIdentification is the
            // only one guarded by ContainsKey.
            var settings = LoadXmlSectionIntoDictionary(xmlConfig.Root.Element("appSettings"));

            // DataConnectionString is not assigned on this path and stays null, and DataSourceType
            // ignores the file and is always Ak2.
            return new DefaultConfiguration
            {
                TcpListenPort = Convert.ToInt32(settings["TcpListenPort"]),
                TcpReadDelay = Convert.ToInt32(settings["TcpReadDelay"]),
                CheckAlivePeriod = Convert.ToInt32(settings["CheckAlivePeriod"]),
                LogReceivedMessages = Convert.ToBoolean(settings["LogReceivedMessages"]),
                LogResponseMessages = Convert.ToBoolean(settings["LogResponseMessages"]),
                LogUnknownRequests = Convert.ToBoolean(settings["LogUnknownRequests"]),
                DataSourceType = WelmeTia.Omega.Data.Infrastructure.Enumerations.DataSourceType.Ak2,
                Ak2Port = settings["ak2Port"],
                Ak2ServerIp = settings["ak2ServerIp"],
                Ak2Debug = Convert.ToBoolean(settings["ak2Debug"]),
                SendRemote = DefaultSendRemoteConfiguration.LoadFromXDocument(xmlConfig),
                UdpForwarder = DefaultUDPForwarderConfiguration.LoadFromXDocument(xmlConfig),
                RemoteBoard = DefaultRemoteBoardConfiguration.LoadFromXDocument(xmlConfig),
                TestEventIdentification = settings.ContainsKey("testEventIdentification") && !string.IsNullOrEmpty(settings["testEventIdentification"]) ? settings["testEventIdentification"] : null
            };
        }

        /// <summary>
        /// Creates the folder, including missing parents, and copies the default only when no file
        /// exists, so an existing data-folder file is never overwritten.
        /// </summary>
        private static void EnsureProgramDataConfigExists(string programDataConfigLocation, string defaultConfigLocation)
        {
            if (!File.Exists(programDataConfigLocation))
            {
                var programDataConfigFolder = Path.GetDirectoryName(programDataConfigLocation);
                if (!Directory.Exists(programDataConfigFolder))
                {
                    Directory.CreateDirectory(programDataConfigFolder);
                }

                // The copy target is rebuilt from the folder plus a fixed file name. That name
                // must stay equal to the last segment in GetProgramDataConfigLocation, or
                // XDocument.Load would look for a file that was never created.
                File.Copy(defaultConfigLocation, Path.Combine(programDataConfigFolder, "Configuration.config"));
            }
        }

        private static string GetProgramDataConfigLocation()
        {
            // Resolves to a fixed subfolder chain under the machine-wide common application data
            // folder, so all accounts on the machine read the same file.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Example Vendor", "PritaRel", "OmegaData", "Configuration.config");
        }

        /// <summary>
        /// Each child element with key and value attributes becomes one entry; for example, key
        /// TcpListenPort with value 5000 maps TcpListenPort to the string 5000. Element names are
        /// not checked, so every child counts.
        /// </summary>
        public static Dictionary<string, string> LoadXmlSectionIntoDictionary(XElement sectionElement)
        {
            // A missing section yields null rather than an empty map, and the sub-configuration
            // loaders treat null as disabled.
            if (sectionElement == null)
            {
                return null;
            }

            // Every child must carry both attributes, or reading Value throws
            // NullReferenceException. A repeated key makes ToDictionary throw ArgumentException,
            // and key matching is case-sensitive.
            return sectionElement.Elements()
                                 .ToDictionary(se => se.Attribute("key").Value, se => se.Attribute("value").Value);
        }
    }

    /// <summary>
    /// Without a section, or with IsEnabled false, the defaults stay: disabled, RemoteIp null and
    /// RemotePort 0.
    /// </summary>
    public class DefaultSendRemoteConfiguration : ISendRemoteConfiguration
    {
        public bool IsEnabled { get; set; }

        public System.Net.IPAddress[] RemoteIp { get; set; }

        public int RemotePort { get; set; }

        public static ISendRemoteConfiguration Load()
        {
            var config = new DefaultSendRemoteConfiguration();
            // The section must be declared with a handler that returns a Hashtable, otherwise this
            // cast throws InvalidCastException. An undeclared section gives null and keeps the
            // defaults.
            var section = (System.Collections.Hashtable)System.Configuration.ConfigurationManager.GetSection("sendRemote");
            if (section != null)
            {
                // A missing IsEnabled entry is a null object, which Convert.ToBoolean turns into
                // false.
                config.IsEnabled = Convert.ToBoolean(section["IsEnabled"]);
                if (config.IsEnabled)
                {
                    // RemoteIp is a comma-separated list, so two entries give a two-element array.
                    // An empty entry, such as one left by a trailing comma, makes IPAddress.Parse
                    // throw FormatException.
                    config.RemoteIp = ((string)section["RemoteIp"])?.Split(',')
                                                                        .Select(p => System.Net.IPAddress.Parse(p))
                                                                        .ToArray();
                    // A missing RemotePort becomes 0 through Convert.ToInt32 of null.
                    config.RemotePort = Convert.ToInt32((string)section["RemotePort"]);
                }
            }

            return config;
        }

        /// <summary>
        /// Same rules as Load, but the IsEnabled key must exist, and once it is true so must
        /// RemoteIp and RemotePort, because the dictionary indexer throws on a missing key.
        /// </summary>
        public static ISendRemoteConfiguration LoadFromXDocument(XDocument xmlConfig)
        {
            var config = new DefaultSendRemoteConfiguration();
            var section = DefaultConfiguration.LoadXmlSectionIntoDictionary(xmlConfig.Root.Element("sendRemote"));
            if (section != null)
            {
                config.IsEnabled = Convert.ToBoolean(section["IsEnabled"]);
                if (config.IsEnabled)
                {
                    config.RemoteIp = section["RemoteIp"]?.Split(',')
                                                                        .Select(p => System.Net.IPAddress.Parse(p))
                                                                        .ToArray();
                    config.RemotePort = Convert.ToInt32(section["RemotePort"]);
                }
            }

            return config;
        }
    }

    /// <summary>
    /// IsEnabled stays false and Endpoints null unless LoadFromXDocument finds an enabled section.
    /// </summary>
    public class DefaultUDPForwarderConfiguration : IUDPForwarderConfiguration
    {
        public bool IsEnabled { get; private set; }

        public IEnumerable<System.Net.IPEndPoint> Endpoints { get; private set; }

        /// <summary>
        /// The app-config path has no forwarder settings, so forwarding is always disabled when
        /// configuration comes from Load.
        /// </summary>
        public static IUDPForwarderConfiguration Load()
        {
            return new DefaultUDPForwarderConfiguration();
        }

        public static IUDPForwarderConfiguration LoadFromXDocument(XDocument xmlConfig)
        {
            var config = new DefaultUDPForwarderConfiguration();
            // This section uses attributes directly rather than key/value children: an isEnabled
            // attribute on the section, and one endpoint child per target with ip and port
            // attributes.
            var section = xmlConfig.Root.Element("udpForwarder");
            if (section != null)
            {
                // The section must carry isEnabled, with a lower-case i unlike the IsEnabled key
                // of the other sections, or reading Value throws.
                config.IsEnabled = Convert.ToBoolean(section.Attribute("isEnabled").Value);
                if (config.IsEnabled)
                {
                    var endpoints = section.Elements("endpoint")
                                     .Select(el => new System.Net.IPEndPoint(System.Net.IPAddress.Parse(el.Attribute("ip").Value), Convert.ToInt32(el.Attribute("port").Value)));
                    // ToArray parses every endpoint now, so a bad ip or port fails during loading
                    // rather than later when Endpoints is enumerated. A section with no endpoint
                    // children gives an empty array.
                    config.Endpoints = endpoints.ToArray();
                }
            }

            return config;
        }
    }

    /// <summary>
    /// Same shape and loading rules as DefaultSendRemoteConfiguration, read from the remoteBoard
    /// section instead.
    /// </summary>
    public class DefaultRemoteBoardConfiguration : IRemoteBoardConfiguration
    {
        public bool IsEnabled { get; set; }

        public System.Net.IPAddress[] RemoteIp { get; set; }

        public int RemotePort { get; set; }

        public static IRemoteBoardConfiguration Load()
        {
            var config = new DefaultRemoteBoardConfiguration();
            var section = (System.Collections.Hashtable)System.Configuration.ConfigurationManager.GetSection("remoteBoard");
            if (section != null)
            {
                config.IsEnabled = Convert.ToBoolean(section["IsEnabled"]);
                if (config.IsEnabled)
                {
                    config.RemoteIp = ((string)section["RemoteIp"])?.Split(',')
                                                                        .Select(p => System.Net.IPAddress.Parse(p))
                                                                        .ToArray();
                    config.RemotePort = Convert.ToInt32((string)section["RemotePort"]);
                }
            }

            return config;
        }

        public static IRemoteBoardConfiguration LoadFromXDocument(XDocument xmlConfig)
        {
            var config = new DefaultRemoteBoardConfiguration();
            var section = DefaultConfiguration.LoadXmlSectionIntoDictionary(xmlConfig.Root.Element("remoteBoard"));
            if (section != null)
            {
                config.IsEnabled = Convert.ToBoolean(section["IsEnabled"]);
                if (config.IsEnabled)
                {
                    config.RemoteIp = section["RemoteIp"]?.Split(',')
                                                                        .Select(p => System.Net.IPAddress.Parse(p))
                                                                        .ToArray();
                    config.RemotePort = Convert.ToInt32(section["RemotePort"]);
                }
            }

            return config;
        }
    }
}
