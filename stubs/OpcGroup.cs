// Stand-in for the OPC DA client library (no registry serves it and it needs Windows COM/DCOM):
// a group of simulated items with batch validation and asynchronous writes.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using OPC;

namespace OPCDA.NET
{
    public delegate void WriteCompleteEventHandler(object sender, WriteCompleteEventArgs e);

    /// <summary>
    /// A group of items on a server. Each item added gets a server handle of its own.
    /// </summary>
    public class OpcGroup
    {
        private readonly OpcServer m_server;
        private readonly Dictionary<int, (SimItem Item, int HandleClient)> m_items = new Dictionary<int, (SimItem Item, int HandleClient)>();
        private bool m_callbackAdvised;

        internal OpcGroup(OpcServer server, string name, bool active, int updateRate, int clientHandle)
        {
            m_server = server;
            Name = name;
            Active = active;
            UpdateRate = updateRate;
            HandleClient = clientHandle;
            HandleServer = server.NextHandle();
        }

        /// <summary>
        /// Raised on another thread when an asynchronous write has finished, once the callback is advised.
        /// </summary>
        public event WriteCompleteEventHandler WriteCompleted;

        public bool Active { get; set; }
        public int HandleClient { get; private set; }
        public int HandleServer { get; private set; }
        public string Name { get; private set; }
        public int UpdateRate { get; private set; }

        /// <summary>
        /// Checks the items against the server without adding them: S_FALSE when some are unknown.
        /// </summary>
        public int ValidateItems(OPCItemDef[] items, out OPCItemResult[] results)
        {
            return Resolve(items, out results, false);
        }

        public int AddItems(OPCItemDef[] items, out OPCItemResult[] results)
        {
            return Resolve(items, out results, true);
        }

        /// <summary>
        /// Keeps the values of the items with the given server handles later, on another thread.
        /// </summary>
        public int Write(int[] serverHandles, object[] values, int transactionID, out int cancelID, out int[] errors)
        {
            var writes = new List<(SimItem Item, int HandleClient, object Value)>();
            int returnCode = HRESULTS.S_OK;
            cancelID = m_server.NextHandle();
            errors = new int[serverHandles.Length];
            for (int i = 0; i < serverHandles.Length; i++)
            {
                (SimItem Item, int HandleClient) entry;
                errors[i] = Find(serverHandles[i], out entry);
                if (HRESULTS.Failed(errors[i]))
                {
                    returnCode = HRESULTS.S_FALSE;
                    continue;
                }
                writes.Add((entry.Item, entry.HandleClient, values[i]));
            }
            if (writes.Count > 0)
            {
                Task.Run(() =>
                {
                    var results = new OPCWriteResult[writes.Count];
                    for (int i = 0; i < writes.Count; i++)
                    {
                        results[i] = new OPCWriteResult(writes[i].HandleClient, writes[i].Item.Write(writes[i].Value));
                    }
                    WriteCompleteEventHandler handler = WriteCompleted;
                    if (m_callbackAdvised && handler != null)
                    {
                        handler(this, new WriteCompleteEventArgs(results));
                    }
                });
            }
            return returnCode;
        }

        public int RemoveItems(int[] serverHandles, out int[] errors)
        {
            int returnCode = HRESULTS.S_OK;
            errors = new int[serverHandles.Length];
            for (int i = 0; i < serverHandles.Length; i++)
            {
                if (!m_items.Remove(serverHandles[i]))
                {
                    errors[i] = HRESULTS.OPC_E_INVALIDHANDLE;
                    returnCode = HRESULTS.S_FALSE;
                }
            }
            return returnCode;
        }

        /// <summary>
        /// Lets the server call back; a server that refuses it throws, as DCOM that is not set up does.
        /// </summary>
        public void AdviseIOPCDataCallback()
        {
            if (m_server.Server.RefusesCallback)
            {
                throw Marshal.GetExceptionForHR(HRESULTS.E_ACCESSDENIED);
            }
            m_callbackAdvised = true;
        }

        /// <summary>
        /// The simulated item of a server handle of this group, with the client's handle of it.
        /// </summary>
        internal int Find(int serverHandle, out (SimItem Item, int HandleClient) entry)
        {
            entry = default;
            if (!m_server.isConnectedDA)
            {
                return HRESULTS.E_FAIL;
            }
            return m_items.TryGetValue(serverHandle, out entry) ? HRESULTS.S_OK : HRESULTS.OPC_E_INVALIDHANDLE;
        }

        private int Resolve(OPCItemDef[] items, out OPCItemResult[] results, bool add)
        {
            results = null;
            SimServer server = m_server.Server;
            if (server == null)
            {
                return HRESULTS.E_FAIL;
            }
            int returnCode = HRESULTS.S_OK;
            results = new OPCItemResult[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                SimItem item;
                if (!server.Items.TryGetValue(items[i].ItemID, out item))
                {
                    results[i] = new OPCItemResult(HRESULTS.OPC_E_UNKNOWNITEMID, 0, VarEnum.VT_EMPTY);
                    returnCode = HRESULTS.S_FALSE;
                    continue;
                }
                int handle = 0;
                if (add)
                {
                    handle = m_server.NextHandle();
                    m_items.Add(handle, (item, items[i].HandleClient));
                }
                results[i] = new OPCItemResult(HRESULTS.S_OK, handle, item.CanonicalDataType);
            }
            return returnCode;
        }
    }

    /// <summary>
    /// An item to validate or add to a group. The stand-in converts written values to the item's
    /// canonical data type, so the requested type is not kept.
    /// </summary>
    public class OPCItemDef
    {
        public OPCItemDef(string itemID, bool active, int clientHandle, VarEnum requestedDataType)
        {
            ItemID = itemID;
            HandleClient = clientHandle;
        }

        public string ItemID { get; private set; }
        internal int HandleClient { get; private set; }
    }

    /// <summary>
    /// The result of validating or adding one item.
    /// </summary>
    public class OPCItemResult
    {
        public OPCItemResult(int error, int handleServer, VarEnum canonicalDataType)
        {
            Error = error;
            HandleServer = handleServer;
            CanonicalDataType = canonicalDataType;
        }

        public int Error { get; private set; }
        public int HandleServer { get; private set; }
        public VarEnum CanonicalDataType { get; private set; }
    }

    /// <summary>
    /// The result of writing one item asynchronously.
    /// </summary>
    public class OPCWriteResult
    {
        public OPCWriteResult(int handleClient, int error)
        {
            HandleClient = handleClient;
            Error = error;
        }

        public int HandleClient { get; private set; }
        public int Error { get; private set; }
    }

    public class WriteCompleteEventArgs : System.EventArgs
    {
        public WriteCompleteEventArgs(OPCWriteResult[] results)
        {
            res = results;
        }

        public OPCWriteResult[] res { get; private set; }
    }
}
