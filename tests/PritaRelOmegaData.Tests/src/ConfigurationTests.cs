/*
 * Checks how DefaultConfiguration turns settings files into typed values. The first test reads the
 * shipped app config through Load. The second edits a copy of DefaultConfig.config, saves it where
 * TestService keeps the per-machine file, and reads it through LoadFromProgramData. The file is
 * deleted before any assertion runs, so a failing check leaves nothing behind for the next test.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using WelmeTia.Omega.Data.Infrastructure.Configuration;
using Xunit;

namespace PritaRel.Omega.Data.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void LoadReadsEverySettingFromTheAppConfig()
        {
            var config = DefaultConfiguration.Load();

            Assert.Equal("Server=127.0.0.1,14331;Database=OnlineAk;User Id=omega;Password=omega", config.DataConnectionString);
            Assert.Equal(7110, config.TcpListenPort);
            Assert.Equal(20, config.TcpReadDelay);
            Assert.Equal(300, config.CheckAlivePeriod);
            Assert.True(config.LogReceivedMessages);
            Assert.False(config.LogResponseMessages);
            Assert.True(config.LogUnknownRequests);
            Assert.Equal("OnlineAk", config.DataSourceType);
            Assert.Equal("127.0.0.1", config.Ak2ServerIp);
            Assert.Equal("5081", config.Ak2Port);
            Assert.True(config.Ak2Debug);
            Assert.Null(config.TestEventIdentification);
            Assert.True(config.SendRemote.IsEnabled);
            Assert.Equal(new[] { IPAddress.Parse("127.0.0.1"), IPAddress.Parse("127.0.0.2") }, config.SendRemote.RemoteIp);
            Assert.Equal(7111, config.SendRemote.RemotePort);
            Assert.False(config.RemoteBoard.IsEnabled);
            Assert.Null(config.RemoteBoard.RemoteIp);
            Assert.False(config.UdpForwarder.IsEnabled);
        }

        [Fact]
        public void LoadFromProgramDataKeepsAnExistingFileAndReadsItsSections()
        {
            var xml = XDocument.Load(TestService.DefaultConfigPath);
            xml.Set("appSettings", "TcpListenPort", "7120");
            xml.Set("appSettings", "testEventIdentification", "77");
            xml.Set("remoteBoard", "IsEnabled", "true");
            xml.Set("remoteBoard", "RemoteIp", "127.0.0.1,127.0.0.3");
            xml.Root.Element("udpForwarder").SetAttributeValue("isEnabled", "true");
            xml.Root.Element("udpForwarder").Add(new XElement("endpoint", new XAttribute("ip", "127.0.0.4"), new XAttribute("port", "7121")));
            // With the sendRemote section gone, the loaded SendRemote reads as disabled with no
            // addresses.
            xml.Root.Element("sendRemote").Remove();
            Directory.CreateDirectory(TestService.ProgramDataFolder);
            xml.Save(TestService.ConfigPath);

            // The default path is passed, yet the values come from the edited file already at
            // ConfigPath, which is kept rather than overwritten.
            var config = DefaultConfiguration.LoadFromProgramData(TestService.DefaultConfigPath);
            File.Delete(TestService.ConfigPath);

            Assert.Equal(7120, config.TcpListenPort);
            // Neither value was edited, so both come from the copied default file and not from the
            // app config that Load reads.
            Assert.Equal("Ak2", config.DataSourceType);
            Assert.Null(config.DataConnectionString);
            Assert.Equal("77", config.TestEventIdentification);
            Assert.False(config.SendRemote.IsEnabled);
            Assert.Null(config.SendRemote.RemoteIp);
            Assert.Equal(new[] { IPAddress.Parse("127.0.0.1"), IPAddress.Parse("127.0.0.3") }, config.RemoteBoard.RemoteIp);
            // RemotePort was not edited, so 7012 is the default file's own value.
            Assert.Equal(7012, config.RemoteBoard.RemotePort);
            // The endpoint already in the file stays first and the added one follows it.
            Assert.Equal(new[] { "127.0.0.1:7013", "127.0.0.4:7121" }, config.UdpForwarder.Endpoints.Select(e => e.ToString()));
        }
    }
}
