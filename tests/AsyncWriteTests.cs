/*
 * Tests the async-writing data source against the simulated remote host. They cover CheckSignals
 * reporting unknown items by index, batch calls after the server is disconnected, background
 * writes that are polled with Sim.Eventually, a source made without async writing, and a server
 * that refuses the callback. Each test opens its own source through Sim.Opened. LogCapture only
 * takes what is written while it lives, so every call whose logging is checked sits inside its
 * using block.
 */
using System.Linq;
using System.Runtime.InteropServices;
using OPC;
using Syrofen.Support.User;
using Xunit;

namespace Syrofen.SCADA.Domain.OPC.Tests
{
    public class AsyncWriteTests
    {
        /// <summary>
        /// Four string types, one for each name in the largest call; Take(n) cuts the array so the
        /// names and types passed always have the same length.
        /// </summary>
        private static readonly VarEnum[] s_types = { VarEnum.VT_BSTR, VarEnum.VT_BSTR, VarEnum.VT_BSTR, VarEnum.VT_BSTR };

        /// <summary>
        /// The trailing true makes the connection read from the device rather than the cache, as
        /// ConnectionTests asserts; Sim.Opened has already asserted that Open returned true.
        /// </summary>
        private static OPCDataSource OpenedAsync(string serverName)
        {
            return (OPCDataSource)Sim.Opened(OPCScadaFactory.NewOPCDataSourceWithAsyncWriting(Sim.RemoteHost, serverName, 1, true));
        }

        [Fact]
        public void CheckSignalsGivesTheIndicesOfUnknownItems()
        {
            OPCDataSource source = OpenedAsync(Sim.RemoteServer);
            int[] invalid;
            // With only known items CheckSignals returns true, and the out array is empty rather
            // than null.
            Assert.True(source.CheckSignals(new[] { "Line.Speed", "Line.Running" }, s_types.Take(2).ToArray(), out invalid));
            Assert.Empty(invalid);

            using (var log = new LogCapture())
            {
                Assert.False(source.CheckSignals(new[] { "Line.Speed", "Bogus", "Line.Running", "Other" }, s_types, out invalid));
                // Indices are positions in the array passed in: Bogus is at 1 and Other at 3,
                // while Line.Speed at 0 and Line.Running at 2 are valid.
                Assert.Equal(new[] { 1, 3 }, invalid);
                Assert.Contains(TextManager.Current["OPCInvalidOPCTag", "Bogus", Sim.RemoteServer], log.Text);
                Assert.Contains(TextManager.Current["OPCInvalidOPCTag", "Other", Sim.RemoteServer], log.Text);
            }
        }

        [Fact]
        public void BatchCallsTakeEverySignalAsFailedWhenTheServerGivesNoResults()
        {
            OPCDataSource source = OpenedAsync(Sim.RemoteServer);
            ((OPCDataSourceConnection)source.Connection).OPCServer.Disconnect();
            // Once the stub server is disconnected, every item counts as invalid, so both indices
            // 0 and 1 come back, and the null-result message is logged with the server name.
            using (var log = new LogCapture())
            {
                int[] invalid;
                Assert.False(source.CheckSignals(new[] { "Line.Speed", "Line.Running" }, s_types.Take(2).ToArray(), out invalid));
                Assert.Equal(new[] { 0, 1 }, invalid);
                Assert.Contains(TextManager.Current["OPCValidItemsProducedNullResult", Sim.RemoteServer], log.Text);

                // The write fails as a whole, and the log holds the E_FAIL description joined to
                // the add-to-group text naming Line.Running.
                Assert.False(source.WriteSignalsAsync(new[] { "Line.Speed", "Line.Running" }, s_types.Take(2).ToArray(), new object[] { "1", "true" }));
                Assert.Contains(Sim.Describe(HRESULTS.E_FAIL) + TextManager.Current["OPCErrorOnAddingSignalToOpcGroup", "Line.Running"], log.Text);
            }
        }

        [Fact]
        public void WriteSignalsAsyncWritesTheValuesInTheBackground()
        {
            OPCDataSource source = OpenedAsync(Sim.RemoteServer);
            // WriteSignalsAsync returns before the values land, so the reads are polled for up to
            // ten seconds; the strings are expected back as the double 8.5 and the bool true.
            Assert.True(source.WriteSignalsAsync(new[] { "Line.Speed", "Line.Running" }, s_types.Take(2).ToArray(), new object[] { "8.5", "true" }));
            Assert.True(Sim.Eventually(() => Equals(Sim.Read(source, "Line.Speed")[0].Value, 8.5)
                && Equals(Sim.Read(source, "Line.Running")[0].Value, true)));
        }

        [Fact]
        public void WriteSignalsAsyncLogsAValueThatCannotBeWritten()
        {
            OPCDataSource source = OpenedAsync(Sim.RemoteServer);
            using (var log = new LogCapture())
            {
                // "fast" cannot be converted, so SimItem.Write gives OPC_E_BADTYPE; the call still
                // returns true, and the failure shows up later in the log as the decimal HRESULT
                // with signal index "0".
                Assert.True(source.WriteSignalsAsync(new[] { "Line.Speed" }, s_types.Take(1).ToArray(), new object[] { "fast" }));
                string expected = TextManager.Current["OPCErrorWritingSignal", HRESULTS.OPC_E_BADTYPE.ToString(), "0"];
                Assert.True(Sim.Eventually(() => log.Text.Contains(expected)));
            }
        }

        [Fact]
        public void SourceWithoutAsyncWritingChecksNothingAndWritesNothing()
        {
            // Without async writing, CheckSignals marks every index invalid, even the known
            // Line.Speed, and WriteSignalsAsync returns false with a fixed log message.
            var source = (OPCDataSource)Sim.Opened(OPCScadaFactory.NewOPCDataSource(Sim.RemoteHost, Sim.RemoteServer));
            using (var log = new LogCapture())
            {
                int[] invalid;
                Assert.False(source.CheckSignals(new[] { "Line.Speed", "Bogus" }, s_types.Take(2).ToArray(), out invalid));
                Assert.Equal(new[] { 0, 1 }, invalid);
                Assert.False(source.WriteSignalsAsync(new[] { "Line.Speed" }, s_types.Take(1).ToArray(), new object[] { "9" }));
                Assert.Contains("OPC Connection doesn't support async writing", log.Text);
            }
        }

        [Fact]
        public void ServerThatRefusesTheCallbackGetsOneSynchronousWriteASignal()
        {
            var handler = new RecordingMessageHandler();
            DataSourceBase source = OPCScadaFactory.NewOPCDataSourceWithAsyncWriting(Sim.RemoteHost, Sim.NoCallbackServer, 1, true);
            // The async group exists before the callback is refused, so the connection reports open.
            Assert.True(source.Connection.Open(handler));
            // The only message shown is the DCOM configuration text, and the connection flags that
            // its async start failed.
            Assert.Equal(new[] { TextManager.Current["DCOMConfigurationNotValidForRemoteAccess"] }, handler.Shown);
            Assert.True(((OPCAsyncDataConnection)source.Connection).AsyncInitializeFailed);

            // With the async path failed, each value is written synchronously, so both read back
            // at once without polling; the bool true is passed as is, not as a string.
            Assert.True(((OPCDataSource)source).WriteSignalsAsync(new[] { "Line.Speed", "Line.Running" }, s_types.Take(2).ToArray(), new object[] { "9.5", true }));
            Assert.Equal(9.5, Sim.Read(source, "Line.Speed")[0].Value);
            Assert.Equal(true, Sim.Read(source, "Line.Running")[0].Value);
        }
    }
}
