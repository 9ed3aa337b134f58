/*
 * Lists the OPC hosts and the servers of the given host, then opens a data source on that server
 * and writes each command-line signal=value pair through it. It reads every named signal back
 * after writing. It then repeats the work on a second source opened with asynchronous writing,
 * checking the signals before writing them in one batch. Signal work starts only after Open
 * succeeds, and both connections are closed at the end. ConsoleMessageHandler prints the warnings
 * and information that the library calls report.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Syrofen.SCADA.Domain;
using Syrofen.SCADA.Domain.OPC;
using Syrofen.Support.User;

namespace Syrofen.SCADA.Example
{
    /// <summary>
    /// Shows the messages of the library on the console.
    /// </summary>
    internal class ConsoleMessageHandler : IMessageHandler
    {
        public void ShowWarning(string message)
        {
            Console.WriteLine("  warning shown: " + message);
        }

        public void ShowInformation(string message)
        {
            Console.WriteLine("  information shown: " + message);
        }
    }

    /// <summary>
    /// Uses the library as a SCADA application does: Example host server [signal=value ...]
    /// (an empty host is this machine).
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example <host, empty for this machine> <server> [signal=value ...]");
                return 1;
            }
            string host = args[0];
            string server = args[1];
            // Each extra argument must contain '=', or IndexOf gives -1 and Substring throws; for
            // "A=b=c" the name is "A" because the first '=' splits the pair.
            string[] names = args.Skip(2).Select(pair => pair.Substring(0, pair.IndexOf('='))).ToArray();
            // Values stay strings, so "A=b=c" gives "b=c"; names[i] and values[i] pair by index.
            object[] values = args.Skip(2).Select(pair => (object)pair.Substring(pair.IndexOf('=') + 1)).ToArray();
            var handler = new ConsoleMessageHandler();

            Console.WriteLine("GetHostList: " + string.Join(", ", OPCDataSourceConnection.GetHostList(handler)));
            Console.WriteLine("GetOPCServerList: " + string.Join(", ", OPCDataSourceConnection.GetOPCServerList(host, handler)));

            // The cast reaches members beyond DataSourceBase, such as WriteSignalValue and
            // CheckSignals.
            var source = (OPCDataSource)OPCScadaFactory.NewOPCDataSource(host, server);
            Console.WriteLine("TestConnection: " + source.Connection.TestConnection(handler));
            bool opened = source.Connection.Open(handler);
            Console.WriteLine("Open: " + opened);
            // Nothing has been opened yet when this fails, so there is nothing to close before
            // returning.
            if (!opened)
            {
                return 1;
            }
            Console.WriteLine("GetAvailableSignals: " + string.Join(", ", source.GetAvailableSignals().Select(signal => signal.SignalName)));
            for (int i = 0; i < names.Length; i++)
            {
                Console.WriteLine("WriteSignalValue " + names[i] + "=" + values[i] + ": " + source.WriteSignalValue(names[i], values[i]));
            }
            PrintValues(source, names);

            var asyncSource = (OPCDataSource)OPCScadaFactory.NewOPCDataSourceWithAsyncWriting(host, server, 1, true);
            opened = asyncSource.Connection.Open(handler);
            Console.WriteLine("Open (async writing): " + opened);
            // The first source is open here, so it is closed before leaving.
            if (!opened)
            {
                source.Connection.Close();
                return 1;
            }
            // Every signal is requested as text, matching the string values taken from the command
            // line.
            VarEnum[] types = names.Select(name => VarEnum.VT_BSTR).ToArray();
            int[] invalidSignalIndices;
            // The invalid indices are positions in names, so they also point into types and
            // values.
            bool valid = asyncSource.CheckSignals(names, types, out invalidSignalIndices);
            Console.WriteLine("CheckSignals: " + valid + ", invalid indices: [" + string.Join(", ", invalidSignalIndices) + "]");
            Console.WriteLine("WriteSignalsAsync: " + asyncSource.WriteSignalsAsync(names, types, values));
            PrintValues(asyncSource, names);

            source.Connection.Close();
            asyncSource.Connection.Close();
            Console.WriteLine("Closed: " + !source.Connection.IsOpen + ", " + !asyncSource.Connection.IsOpen);
            return 0;
        }

        private static void PrintValues(DataSourceBase source, string[] names)
        {
            foreach (string name in names)
            {
                // Both bounds come from DateTime.Now at the call, asking for the values of the
                // present moment.
                foreach (ISignalValue value in source.ReadSignalValues(name, DateTime.Now, DateTime.Now))
                {
                    // The null check keeps GetType from being called on a missing value, which
                    // prints "none" instead.
                    Console.WriteLine("ReadSignalValues " + name + ": " + value.Value + " (" + (value.Value == null ? "none" : value.Value.GetType().Name) + ", " + value.Quality + ", " + value.TimeStamp + ")");
                }
            }
        }
    }
}
