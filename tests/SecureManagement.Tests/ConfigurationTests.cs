/*
 * Writes config.xml through ConfManager and checks SecManagementNeeded: it is true only for an
 * address that parses and a port of at least 1024. When the file is missing the answer is false,
 * and the file is then recreated with port 0.
 */
using System.IO;
using SecureManagement;
using Xunit;

// config.xml in the working directory, UDP port 5002 and ArchiveHasher's folder are shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SecureManagement.Tests
{
    public class ConfigurationTests
    {
        internal static void WriteConfig(string a_ip, int a_port)
        {
            var conf = new ConfManager();
            conf.connConfig.IpAddr = a_ip;
            conf.connConfig.Port = a_port;
            conf.connConfig.ReconnectInterval = 200;
            conf.WriteXml();
        }

        [Fact]
        public void MissingConfigIsWrittenWithDefaultsAndRefused()
        {
            // Deleting the file makes SecManager write one with defaults, which the ConfManager
            // read below sees as Port 0.
            File.Delete(new MachineConfig().ConfigPath);

            Assert.False(new SecManager().SecManagementNeeded());
            Assert.Equal(0, new ConfManager().connConfig.Port);
        }

        [Fact]
        public void ConfigNeedsAnAddressThatParsesAndAPortFrom1024()
        {
            WriteConfig("127.0.0.1", 1024);
            Assert.True(new SecManager().SecManagementNeeded());

            // 80 is below 1024 and is refused, while 1024 itself passed above.
            WriteConfig("127.0.0.1", 80);
            Assert.False(new SecManager().SecManagementNeeded());

            WriteConfig("no address", 5000);
            Assert.False(new SecManager().SecManagementNeeded());
        }
    }
}
