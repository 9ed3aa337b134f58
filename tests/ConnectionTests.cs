/*
 * Tests opening, reopening, closing and testing the connections that each OPCScadaFactory method
 * makes, and what is shown when the server or host is unknown. Expected messages are built from
 * TextManager texts and Sim.Describe, so they match the connection's wording of an HRESULT,
 * including the hex code.
 */
using OPC;
using OPCDA;
using Syrofen.Support.User;
using Xunit;

namespace Syrofen.SCADA.Domain.OPC.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void EachFactoryMethodMakesASourceThatOpensAndCloses()
        {
            // Each tuple pairs a factory call with the expected data source type and connection
            // kind: a trailing true selects device reads and its absence selects the cache, and
            // only the WithAsyncWriting calls make an OPCAsyncDataConnection.
            var sources = new[]
            {
                (OPCScadaFactory.NewOPCDataSource("", Sim.LocalServer), OPCDATASOURCE.OPC_DS_CACHE, false),
                (OPCScadaFactory.NewOPCDataSource("", Sim.LocalServer, true), OPCDATASOURCE.OPC_DS_DEVICE, false),
                (OPCScadaFactory.NewOPCDataSourceWithAsyncWriting(Sim.RemoteHost, Sim.RemoteServer, 1), OPCDATASOURCE.OPC_DS_CACHE, true),
                (OPCScadaFactory.NewOPCDataSourceWithAsyncWriting(Sim.RemoteHost, Sim.RemoteServer, 2, true), OPCDATASOURCE.OPC_DS_DEVICE, true)
            };
            foreach (var (source, dataSourceType, asyncWriting) in sources)
            {
                var handler = new RecordingMessageHandler();
                var connection = (OPCDataSourceConnection)source.Connection;
                Assert.Equal(dataSourceType, connection.OPCDataSourceType);
                Assert.Equal(asyncWriting, connection is OPCAsyncDataConnection);

                Assert.True(connection.Open(handler));
                Assert.True(connection.IsOpen);
                // A second Open on a connection that is already open also returns true and shows
                // nothing.
                Assert.True(connection.Open(handler));
                connection.Close();
                Assert.False(connection.IsOpen);
                Assert.Empty(handler.Shown);
            }
        }

        [Fact]
        public void OpenOfAnUnknownServerOrHostFailsAndShowsWhy()
        {
            // An unknown server on this machine fails with CO_E_CLASSSTRING, and an unknown host
            // fails with RPC_S_SERVER_UNAVAILABLE; these are the codes OpcServer.Connect returns.
            // In both cases the message names the server.
            var failures = new[]
            {
                (OPCScadaFactory.NewOPCDataSource("", "No.Such.Server"), "No.Such.Server", HRESULTS.CO_E_CLASSSTRING),
                (OPCScadaFactory.NewOPCDataSourceWithAsyncWriting("NOHOST", Sim.RemoteServer, 1), Sim.RemoteServer, HRESULTS.RPC_S_SERVER_UNAVAILABLE)
            };
            foreach (var (source, serverName, hresult) in failures)
            {
                var handler = new RecordingMessageHandler();
                string expected = TextManager.Current["OPCDataSourceConnection_ConnectionFailed", Sim.Describe(hresult), serverName];

                Assert.False(source.Connection.Open(handler));
                Assert.False(source.Connection.Open(handler));
                Assert.False(source.Connection.IsOpen);
                // Each failed Open shows the message again, so two attempts give two equal
                // entries.
                Assert.Equal(new[] { expected, expected }, handler.Shown);
            }
            // A failed connect leaves AsyncInitializeFailed false, unlike the refused callback in
            // AsyncWriteTests, where the connect itself succeeds.
            Assert.False(((OPCAsyncDataConnection)failures[1].Item1.Connection).AsyncInitializeFailed);
            // Open also accepts a null message handler.
            Assert.True(OPCScadaFactory.NewOPCDataSource("", Sim.LocalServer).Connection.Open(null));
        }

        [Fact]
        public void TestConnectionNeedsAServerNameThenOpensAndClosesAgain()
        {
            var handler = new RecordingMessageHandler();
            // A server name made only of a space counts as missing, so TestConnection returns
            // Incomplete and shows the incomplete-properties text.
            Assert.Equal(TestConnectionResult.Incomplete, OPCScadaFactory.NewOPCDataSource("", " ").Connection.TestConnection(handler));
            Assert.Equal(new[] { TextManager.Current["TestConnection_ConnectionPropertiesIncomplete"] }, handler.Shown);

            var connection = OPCScadaFactory.NewOPCDataSource("", Sim.LocalServer).Connection;
            // TestConnection succeeds on a closed connection and leaves it closed; on an open one
            // it leaves it open.
            Assert.Equal(TestConnectionResult.Success, connection.TestConnection(handler));
            Assert.False(connection.IsOpen);
            connection.Open(handler);
            Assert.Equal(TestConnectionResult.Success, connection.TestConnection(handler));
            Assert.True(connection.IsOpen);

            // A failing test also accepts a null handler and reports Failed.
            Assert.Equal(TestConnectionResult.Failed, OPCScadaFactory.NewOPCDataSource("", "No.Such.Server").Connection.TestConnection(null));
        }
    }
}
