// Stand-in for the OPC servers behind the OPC DA client library: simulated hosts, servers and
// items, read once a process from a plain text file (the format is in OPCSimulation.txt). The
// environment variable OPC_SIMULATION_FILE names the file; else OPCSimulation.txt beside the program.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using OPC;

namespace OPCDA.NET
{
    /// <summary>
    /// The simulated hosts and their servers.
    /// </summary>
    internal static class Simulation
    {
        private static readonly Dictionary<VarEnum, Type> s_types = new Dictionary<VarEnum, Type>
        {
            { VarEnum.VT_I2, typeof(short) },
            { VarEnum.VT_I4, typeof(int) },
            { VarEnum.VT_R4, typeof(float) },
            { VarEnum.VT_R8, typeof(double) },
            { VarEnum.VT_BOOL, typeof(bool) },
            { VarEnum.VT_BSTR, typeof(string) },
            { VarEnum.VT_DATE, typeof(DateTime) }
        };

        /// <summary>
        /// The servers by host ("" for this machine) and by name.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, SimServer>> Hosts =
            Load(Environment.GetEnvironmentVariable("OPC_SIMULATION_FILE") ?? Path.Combine(AppContext.BaseDirectory, "OPCSimulation.txt"));

        /// <summary>
        /// Converts a value to the .NET type of a canonical data type.
        /// </summary>
        public static object ChangeType(object value, VarEnum type)
        {
            return Convert.ChangeType(value, s_types[type], CultureInfo.InvariantCulture);
        }

        private static Dictionary<string, Dictionary<string, SimServer>> Load(string path)
        {
            var hosts = new Dictionary<string, Dictionary<string, SimServer>>(StringComparer.OrdinalIgnoreCase);
            var servers = new Dictionary<string, SimServer>(StringComparer.OrdinalIgnoreCase);
            hosts.Add("", servers);
            SimServer server = null;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#"))
                {
                    continue;
                }
                if (words[0] == "host")
                {
                    servers = new Dictionary<string, SimServer>(StringComparer.OrdinalIgnoreCase);
                    hosts.Add(words[1], servers);
                }
                else if (words[0] == "server")
                {
                    server = new SimServer(words.Length > 2 && words[2] == "nocallback");
                    servers.Add(words[1], server);
                }
                else
                {
                    VarEnum type = Enum.Parse<VarEnum>("VT_" + words[1]);
                    short quality = words.Length > 3 ? Convert.ToInt16(words[3], 16) : (short)0xC0;
                    server.Items.Add(words[0], new SimItem(type, ChangeType(words[2], type), quality));
                }
            }
            return hosts;
        }
    }

    /// <summary>
    /// A simulated server and its items.
    /// </summary>
    internal class SimServer
    {
        public readonly bool RefusesCallback;
        public readonly Dictionary<string, SimItem> Items = new Dictionary<string, SimItem>();

        public SimServer(bool refusesCallback)
        {
            RefusesCallback = refusesCallback;
        }
    }

    /// <summary>
    /// A simulated item. Written values stay for the life of the process.
    /// </summary>
    internal class SimItem
    {
        public readonly VarEnum CanonicalDataType;
        private readonly short m_quality;
        private object m_value;
        private DateTime m_timeStamp = DateTime.UtcNow;

        public SimItem(VarEnum canonicalDataType, object value, short quality)
        {
            CanonicalDataType = canonicalDataType;
            m_value = value;
            m_quality = quality;
        }

        public OPCItemState Read()
        {
            lock (this)
            {
                return new OPCItemState(HRESULTS.S_OK, m_quality, m_value, m_timeStamp);
            }
        }

        /// <summary>
        /// Keeps the value converted to the canonical data type; OPC_E_BADTYPE when it cannot be.
        /// </summary>
        public int Write(object value)
        {
            object converted;
            try
            {
                converted = Simulation.ChangeType(value, CanonicalDataType);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return HRESULTS.OPC_E_BADTYPE;
            }
            lock (this)
            {
                m_value = converted;
                m_timeStamp = DateTime.UtcNow;
            }
            return HRESULTS.S_OK;
        }
    }
}
