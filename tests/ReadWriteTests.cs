/*
 * Tests single-signal writes and reads of a source on the local simulated server. They cover
 * conversion of written strings, refusals for bad values and unknown items, canonical-type
 * conversion and quality of device reads, cache reads before an item joins the group, and a read
 * after the server is disconnected. Written values stay in the simulation for the life of the
 * process, so tests that check Tank.Level's value write it first.
 */
using System;
using System.Linq;
using OPC;
using Syrofen.Support.User;
using Xunit;

namespace Syrofen.SCADA.Domain.OPC.Tests
{
    public class ReadWriteTests
    {
        [Fact]
        public void WriteSignalValueConvertsTheValueAndItReadsBack()
        {
            var source = (OPCDataSource)Sim.Opened(OPCScadaFactory.NewOPCDataSource("", Sim.LocalServer, true));
            // SimItem.Write stores the string converted to the item's canonical type, so the read
            // gives back the double 42.5.
            Assert.True(source.WriteSignalValue("Tank.Level", "42.5"));
            Assert.Equal(42.5, Assert.Single(Sim.Read(source, "Tank.Level")).Value);
        }

        [Fact]
        public void WriteSignalValueFailsForAValueOfTheWrongTypeOrAnUnknownItem()
        {
            var source = (OPCDataSource)Sim.Opened(OPCScadaFactory.NewOPCDataSource("", Sim.LocalServer));
            using (var log = new LogCapture())
            {
                // "high" fails that conversion, so the write is refused with OPC_E_BADTYPE and
                // logged with the item name.
                Assert.False(source.WriteSignalValue("Tank.Level", "high"));
                Assert.Contains(TextManager.Current["OPCWriteSignalValue_Problem", Sim.Describe(HRESULTS.OPC_E_BADTYPE), "Tank.Level"], log.Text);
            }
            Assert.False(source.WriteSignalValue("No.Such.Item", 1));
        }

        [Fact]
        public void DeviceReadConvertsByCanonicalTypeAndKeepsTheQuality()
        {
            DataSourceBase source = Sim.Opened(OPCScadaFactory.NewOPCDataSource("", Sim.LocalServer, true));
            // Each row gives what a device read should yield. Tank.Count's 7 comes back as the
            // double 7.0, while the text, bool and date keep their types. Valve.Position and
            // Flow.Rate carry qualities set in the simulation file instead of the default 0xC0.
            var expected = new (string, object, SignalValueQuality)[]
            {
                ("Tank.Count", 7.0, SignalValueQuality.Good),
                ("Tank.Setpoint", 40.5, SignalValueQuality.Good),
                ("Tank.Name", "North", SignalValueQuality.Good),
                ("Pump.Running", true, SignalValueQuality.Good),
                ("Pump.Started", new DateTime(2026, 1, 5, 8, 30, 0), SignalValueQuality.Good),
                ("Valve.Position", 55.0, SignalValueQuality.Uncertain),
                ("Flow.Rate", 0.0, SignalValueQuality.Bad)
            };
            foreach (var (signalName, value, quality) in expected)
            {
                ISignalValue signalValue = Assert.Single(Sim.Read(source, signalName));
                Assert.Equal(value, signalValue.Value);
                Assert.Equal(quality, signalValue.Quality);
                // The stub stamps items in UTC and the source hands back local time; the range
                // holds because each stamp is set when the simulation loaded or the item was last
                // written.
                Assert.Equal(DateTimeKind.Local, signalValue.TimeStamp.Kind);
                Assert.InRange(signalValue.TimeStamp, DateTime.Now.AddHours(-1), DateTime.Now);
            }
        }

        [Fact]
        public void CacheReadGivesNoneUntilTheItemIsInTheGroup()
        {
            var source = (OPCDataSource)Sim.Opened(OPCScadaFactory.NewOPCDataSource("", Sim.LocalServer));
            // Before any write this source has no group item for Tank.Level, so the cache read
            // gives the shared SignalValue.None; after the write, the same read gives 17.0.
            Assert.Same(SignalValue.None, Assert.Single(Sim.Read(source, "Tank.Level")));
            Assert.True(source.WriteSignalValue("Tank.Level", 17));
            Assert.Equal(17.0, Assert.Single(Sim.Read(source, "Tank.Level")).Value);
        }

        [Fact]
        public void ReadThatTheServerFailsGivesNothingAndIsLogged()
        {
            var source = (OPCDataSource)Sim.Opened(OPCScadaFactory.NewOPCDataSource("", Sim.LocalServer));
            // Writing first puts Tank.Level in the group, so the read below goes to the server
            // instead of giving SignalValue.None.
            Assert.True(source.WriteSignalValue("Tank.Level", 18));
            ((OPCDataSourceConnection)source.Connection).OPCServer.Disconnect();
            using (var log = new LogCapture())
            {
                // After the disconnect the read fails with E_FAIL and gives an empty sequence, not
                // SignalValue.None, and the HRESULT is logged with the item name.
                Assert.Empty(Sim.Read(source, "Tank.Level"));
                Assert.Contains(TextManager.Current["OPCReadSignalValues_Problem", Sim.Describe(HRESULTS.E_FAIL), "Tank.Level"], log.Text);
            }
        }
    }
}
