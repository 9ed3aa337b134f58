// Stand-in for the OPC DA client library (no registry serves it and it needs Windows COM/DCOM):
// connects to and browses the simulated servers of Simulation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using OPC;

namespace OPCDA.NET
{
    /// <summary>
    /// A client's connection to one simulated OPC DA server.
    /// </summary>
    public class OpcServer
    {
        private SimServer m_server;
        private string m_serverName;
        private int m_lastHandle;

        /// <summary>
        /// Connects to a server on this machine.
        /// </summary>
        public int Connect(string serverName)
        {
            return Connect("", serverName);
        }

        public int Connect(string host, string serverName)
        {
            Dictionary<string, SimServer> servers;
            if (serverName == null)
            {
                return HRESULTS.E_INVALIDARG;
            }
            if (!Simulation.Hosts.TryGetValue(host, out servers))
            {
                return HRESULTS.RPC_S_SERVER_UNAVAILABLE;
            }
            if (!servers.TryGetValue(serverName, out m_server))
            {
                return HRESULTS.CO_E_CLASSSTRING;
            }
            m_serverName = serverName;
            return HRESULTS.S_OK;
        }

        public int Disconnect()
        {
            m_server = null;
            return HRESULTS.S_OK;
        }

        public bool isConnectedDA { get { return m_server != null; } }

        public string ServerName { get { return m_serverName; } }

        /// <summary>
        /// The stand-in connects in the process, never through NIOS.
        /// </summary>
        public bool ConnectThroughNIOS { get { return false; } }

        public bool DeclareV2 { get { return false; } }

        /// <summary>
        /// Failures are returned as HRESULTs, not thrown.
        /// </summary>
        public bool ErrorsAsExecptions { get { return false; } }

        /// <summary>
        /// In-process servers need no keep-alive thread.
        /// </summary>
        public int KeepAliveEmulationThreadInterval { get { return 0; } }

        internal SimServer Server { get { return m_server; } }

        internal int NextHandle()
        {
            return Interlocked.Increment(ref m_lastHandle);
        }

        public OpcGroup AddGroup(string name, bool active, int updateRate, int clientHandle)
        {
            return new OpcGroup(this, name, active, updateRate, clientHandle);
        }

        /// <summary>
        /// Lists every item ID of the server; the simulation has no branches, so the filters are not applied.
        /// </summary>
        public int BrowseOPCItemIDs(OPCBROWSETYPE browseType, string filter, VarEnum? dataTypeFilter,
            OPCACCESSRIGHTS accessRightsFilter, out IEnumString itemIDs)
        {
            itemIDs = null;
            if (m_server == null)
            {
                return HRESULTS.E_FAIL;
            }
            itemIDs = new ItemIDEnumerator(m_server.Items.Keys.ToArray());
            return HRESULTS.S_OK;
        }
    }

    /// <summary>
    /// Lists the servers on a simulated host.
    /// </summary>
    public class OpcServerBrowser
    {
        private string m_host;

        /// <summary>
        /// A browser of this machine.
        /// </summary>
        public OpcServerBrowser()
            : this("")
        { }

        public OpcServerBrowser(string host)
        {
            m_host = host;
        }

        /// <summary>
        /// Every simulated server speaks OPC DA 2.0 and 3.0. Throws, as a browse of an unreachable
        /// machine does, for a host the simulation does not have.
        /// </summary>
        public void GetServerList(bool da20, bool da30, out string[] serverList)
        {
            Dictionary<string, SimServer> servers;
            if (!Simulation.Hosts.TryGetValue(m_host, out servers))
            {
                throw Marshal.GetExceptionForHR(HRESULTS.RPC_S_SERVER_UNAVAILABLE);
            }
            serverList = servers.Keys.ToArray();
        }
    }

    /// <summary>
    /// Hands out item IDs one after another, as a COM string enumerator does.
    /// </summary>
    internal class ItemIDEnumerator : IEnumString
    {
        private readonly string[] m_itemIDs;
        private int m_next;

        public ItemIDEnumerator(string[] itemIDs)
        {
            m_itemIDs = itemIDs;
        }

        public int Next(int celt, string[] rgelt, IntPtr pceltFetched)
        {
            int fetched = 0;
            while (fetched < celt && m_next < m_itemIDs.Length)
            {
                rgelt[fetched++] = m_itemIDs[m_next++];
            }
            if (pceltFetched != IntPtr.Zero)
            {
                Marshal.WriteInt32(pceltFetched, fetched);
            }
            return fetched == celt ? HRESULTS.S_OK : HRESULTS.S_FALSE;
        }

        public int Skip(int celt)
        {
            int skipped = Math.Min(celt, m_itemIDs.Length - m_next);
            m_next += skipped;
            return skipped == celt ? HRESULTS.S_OK : HRESULTS.S_FALSE;
        }

        public void Reset()
        {
            m_next = 0;
        }

        public void Clone(out IEnumString ppenum)
        {
            ppenum = new ItemIDEnumerator(m_itemIDs) { m_next = m_next };
        }
    }
}
