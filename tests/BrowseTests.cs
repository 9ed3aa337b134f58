/*
 * Tests the static browse calls of OPCDataSourceConnection and a source's GetAvailableSignals
 * against the hosts, servers and items of the simulation, including an unknown host and a
 * connection that was never opened.
 */
using System.Linq;
using OPC;
using Xunit;

namespace Syrofen.SCADA.Domain.OPC.Tests
{
    public class BrowseTests
    {
        [Fact]
        public void GetHostListGivesTheHostsOfTheSimulation()
        {
            // Only the named remote host is expected; the local machine, kept under "" in
            // Simulation.Hosts, is not among them.
            Assert.Equal(new[] { Sim.RemoteHost }, OPCDataSourceConnection.GetHostList(new RecordingMessageHandler()));
        }

        [Fact]
        public void GetOPCServerListGivesTheServersOfAHostAndNoneOfAnUnreachableOne()
        {
            var handler = new RecordingMessageHandler();
            Assert.Equal(new[] { Sim.LocalServer }, OPCDataSourceConnection.GetOPCServerList("", handler));
            Assert.Equal(new[] { Sim.RemoteServer, Sim.NoCallbackServer }, OPCDataSourceConnection.GetOPCServerList(Sim.RemoteHost, handler));
            Assert.Empty(handler.Shown);

            using (var log = new LogCapture())
            {
                // The stub browser throws for a host the simulation lacks, so the list is empty,
                // and exactly one warning carrying the code 0x800706BA is both shown and logged.
                Assert.Empty(OPCDataSourceConnection.GetOPCServerList("NOHOST", handler));
                string warning = Assert.Single(handler.Shown);
                Assert.Contains("0x800706BA", warning);
                Assert.Contains(warning, log.Text);
            }
        }

        [Fact]
        public void GetAvailableSignalsListsTheItemsOfTheServer()
        {
            DataSourceBase source = Sim.Opened(OPCScadaFactory.NewOPCDataSource(Sim.RemoteHost, Sim.RemoteServer));
            ScadaSignal[] signals = source.GetAvailableSignals().ToArray();
            Assert.Equal(new[] { "Line.Speed", "Line.Running" }, signals.Select(signal => signal.SignalName));
            // Simulated items have no table, so every signal's TableName is the empty string.
            Assert.All(signals, signal => Assert.Equal("", signal.TableName));
        }

        [Fact]
        public void GetAvailableSignalsOfAConnectionThatIsNotOpenIsEmptyAndLogged()
        {
            using (var log = new LogCapture())
            {
                // The source was never opened, so the stub's BrowseOPCItemIDs finds no server and
                // returns E_FAIL, which is logged with the server name.
                Assert.Empty(OPCScadaFactory.NewOPCDataSource("", Sim.LocalServer).GetAvailableSignals());
                Assert.Contains(Sim.Describe(HRESULTS.E_FAIL) + " Error occurred when trying to browse server " + Sim.LocalServer, log.Text);
            }
        }
    }
}
