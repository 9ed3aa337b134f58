using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using OPC;
using Syrofen.SCADA.Domain;
using Syrofen.Support.User;
using Xunit;

// The tests share the simulation's values and swap the standard error stream to read the log.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syrofen.SCADA.Domain.OPC.Tests
{
    /// <summary>
    /// Keeps the messages that the library shows.
    /// </summary>
    internal class RecordingMessageHandler : IMessageHandler
    {
        public readonly List<string> Shown = new List<string>();

        public void ShowWarning(string message)
        {
            Shown.Add(message);
        }

        public void ShowInformation(string message)
        {
            Shown.Add(message);
        }
    }

    /// <summary>
    /// Takes what the EventLogger writes to the standard error stream while it lives.
    /// </summary>
    internal sealed class LogCapture : IDisposable
    {
        private readonly TextWriter m_previous = Console.Error;
        private readonly StringWriter m_log = new StringWriter();

        public LogCapture()
        {
            Console.SetError(TextWriter.Synchronized(m_log));
        }

        public string Text
        {
            get { lock (Console.Error) { return m_log.ToString(); } }
        }

        public void Dispose()
        {
            Console.SetError(m_previous);
        }
    }

    internal static class Sim
    {
        // Servers and items of stubs/OPCSimulation.txt.
        public const string LocalServer = "Sim.Plant.1";
        public const string RemoteHost = "PLANT02";
        public const string RemoteServer = "Remote.Plant.1";
        public const string NoCallbackServer = "Remote.NoCallback.1";

        public static DataSourceBase Opened(DataSourceBase source)
        {
            Assert.True(source.Connection.Open(new RecordingMessageHandler()));
            return source;
        }

        public static ISignalValue[] Read(DataSourceBase source, string signalName)
        {
            return source.ReadSignalValues(signalName, DateTime.Now, DateTime.Now).ToArray();
        }

        /// <summary>
        /// The description that the connection gives of an HRESULT.
        /// </summary>
        public static string Describe(int hresult)
        {
            return ErrorDescriptions.GetErrorDescription(hresult) + " (0x" + hresult.ToString("X") + ")";
        }

        /// <summary>
        /// Waits, at most ten seconds, until the condition holds.
        /// </summary>
        public static bool Eventually(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(10))
                {
                    return false;
                }
                Thread.Sleep(10);
            }
            return true;
        }
    }
}
