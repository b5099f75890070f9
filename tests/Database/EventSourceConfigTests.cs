/*
 * Checks three things: that event source configs read from the reset sample database keep their
 * types and values, that the ini file yields a connection string through its mask, and that
 * IniFile reads and writes sections and keys. The database tests share the Andromeda collection
 * and reset the rows first. The connection string test changes the shared ini file and puts its
 * text back in finally blocks, so later tests see it unchanged.
 */
using System.IO;
using System.Linq;
using AndromedaConfigDotNet;
using AndromedaEventSourceConfig;
using Xunit;

namespace Tests.Database
{
    [Collection("Andromeda")]
    public class EventSourceConfigTests
    {
        public EventSourceConfigTests()
        {
            AndromedaDatabase.Reset();
        }

        [Fact]
        public void FetchersReadTheSampleSourcesOfTheirType()
        {
            // The CML fetcher returns only the two CML rows, in this order; Jupiter comes from its
            // own fetcher below.
            var cml = AndromedaEventSourceConfigFetcher.GetConfigFromDB();
            Assert.Equal(new[] { "CML GSM 1", "CML GSM 2" }, cml.Select(c => c.Name));
            // Types and channel types are compared by reference, so each one is a single shared
            // instance.
            Assert.All(cml, c => Assert.Same(EventSourceType.CmlEventSourceType, c.EventSourceType));

            var second = cml[1];
            Assert.Equal(18202, second.Port);
            Assert.Equal("0.0.0.0", second.Host);
            Assert.Equal(1000u, second.ObjectNumberShift);
            Assert.Equal(30u, second.PingInterval);
            Assert.Same(ChannelType.Ethernet, second.ChannelType);
            Assert.Equal(string.Empty, second.Description);
            Assert.True(second.Enabled);
            // A freshly read config is not marked for a service restart.
            Assert.False(second.ServiceWillRestarted);

            var jupiter = JupiterEventSource.GetJupiterEventSourceConfig().Single();
            Assert.Equal("Jupiter", jupiter.Name);
            Assert.Same(EventSourceType.JupiterEventSourceType, jupiter.EventSourceType);
            Assert.Equal(18301, jupiter.Port);
        }

        [Fact]
        public void ConnectionStringFollowsTheIniMask()
        {
            var ini = AndromedaIniFile.Instance;
            string serverName = ini.GetIniFile().IniReadValue("SQLServer", "ServerName", null);
            // The six mask fields are filled in order with PostgreSQL, the server name, andromeda,
            // postgres, the password postgres and tcp.
            Assert.Equal(string.Format("Provider=PostgreSQL;Persist Security Info=True;Data Source={0};Initial Catalog=andromeda;User ID=postgres;Password=postgres;Network Library=tcp;", serverName),
                ini.GetDBConnectionString());

            string path = ini.GetIniFile().Path, text = File.ReadAllText(path);
            // Removing the UserPassword entry from the file leaves the password empty; the next
            // call already sees the changed file without any reload.
            File.WriteAllText(path, text.Replace("UserPassword=postgres", ""));
            try
            {
                Assert.Contains(";Password=;", ini.GetDBConnectionString());
            }
            finally
            {
                File.WriteAllText(path, text);
            }

            // A mask with only two placeholders takes the first two values, the provider and then
            // the server name, so it is position that counts, not the key names.
            ini.WriteString("SQLServer", "SQLConnStringMask2", "Data Source=%s;Initial Catalog=%s;");
            try
            {
                Assert.Equal("Data Source=PostgreSQL;Initial Catalog=" + serverName + ";", ini.GetDBConnectionString());
            }
            finally
            {
                // Writes back the six-field mask that the first assert relied on.
                ini.WriteString("SQLServer", "SQLConnStringMask2", "Provider=%s;Persist Security Info=True;Data Source=%s;Initial Catalog=%s;User ID=%s;Password=%s;Network Library=%s;");
            }
        }
    }

    /// <summary>
    /// Uses its own temporary file, so it needs no database and no collection.
    /// </summary>
    public class IniFileTests
    {
        [Fact]
        public void ReadsAndWritesSectionsAndKeys()
        {
            string path = Path.GetTempFileName();
            // The temp file is deleted so that IniFile starts with no file and reads return the
            // default.
            File.Delete(path);
            using (var ini = new IniFile(path))
            {
                Assert.Equal("dflt", ini.IniReadValue("Network Parameters", "Event Server Port", "dflt"));

                ini.IniWriteValue("Network Parameters", "Event Server Port", "12000");
                ini.IniWriteValue("SQLServer", "ServerName", "db");
                ini.IniWriteValue("Network Parameters", "Event Server Host", "127.0.0.1");
                // Section and key names match regardless of case: this overwrites the first entry,
                // which keeps its original spelling in the file.
                ini.IniWriteValue("network parameters", "EVENT SERVER PORT", "12001");

                Assert.Equal("12001", ini.IniReadValue("Network Parameters", "Event Server Port", null));
                Assert.Equal("127.0.0.1", ini.IniReadValue("NETWORK PARAMETERS", "event server host", null));
                Assert.Equal("db", ini.IniReadValue("SQLServer", "ServerName", null));
                // Keys are looked up only within their own section.
                Assert.Equal("dflt", ini.IniReadValue("SQLServer", "Event Server Port", "dflt"));
                // The file is already written at this point, with no spaces around =, sections in
                // first-write order and each section's keys in write order.
                Assert.Equal(new[] { "[Network Parameters]", "Event Server Port=12001", "Event Server Host=127.0.0.1", "[SQLServer]", "ServerName=db" },
                    File.ReadAllLines(path));
            }
            File.Delete(path);
        }
    }
}
