// Stand-in for the OPC DA client library (no registry serves it and it needs Windows COM/DCOM):
// synchronous reads and writes of simulated items through a group of their own.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using OPC;

namespace OPCDA.NET
{
    /// <summary>
    /// A group of items that are read and written one at a time, waiting for the server.
    /// </summary>
    public class SyncIOGroup
    {
        private readonly OpcGroup m_group;
        private readonly Dictionary<string, ItemDef> m_items = new Dictionary<string, ItemDef>();

        public SyncIOGroup(OpcServer server)
        {
            m_group = server.AddGroup("SyncIOGroup", true, 0, 0);
        }

        public int ClientHandle { get { return m_group.HandleClient; } }

        public OpcGroup OpcGrp { get { return m_group; } }

        /// <summary>
        /// The item of the group, null when it is not in the group.
        /// </summary>
        public ItemDef Item(string itemID)
        {
            ItemDef item;
            m_items.TryGetValue(itemID, out item);
            return item;
        }

        public int Add(string itemID)
        {
            OPCItemResult[] results;
            int returnCode = m_group.AddItems(new[] { new OPCItemDef(itemID, true, 0, VarEnum.VT_EMPTY) }, out results);
            if (returnCode != HRESULTS.S_OK)
            {
                return HRESULTS.Failed(returnCode) ? returnCode : results[0].Error;
            }
            m_items[itemID] = new ItemDef(results[0]);
            return HRESULTS.S_OK;
        }

        /// <summary>
        /// Reads an item of the group; the simulated device and cache hold the same value.
        /// </summary>
        public int Read(OPCDATASOURCE source, ItemDef item, out OPCItemState state)
        {
            (SimItem Item, int HandleClient) entry;
            state = null;
            int returnCode = m_group.Find(item.OpcIInfo.HandleServer, out entry);
            if (HRESULTS.Succeeded(returnCode))
            {
                state = entry.Item.Read();
            }
            return returnCode;
        }

        public int Write(ItemDef item, object value)
        {
            (SimItem Item, int HandleClient) entry;
            int returnCode = m_group.Find(item.OpcIInfo.HandleServer, out entry);
            return HRESULTS.Succeeded(returnCode) ? entry.Item.Write(value) : returnCode;
        }
    }

    /// <summary>
    /// An item of a SyncIOGroup.
    /// </summary>
    public class ItemDef
    {
        public ItemDef(OPCItemResult info)
        {
            OpcIInfo = info;
        }

        public OPCItemResult OpcIInfo { get; private set; }
    }

    /// <summary>
    /// What a read gives of an item; TimeStampNet is in UTC.
    /// </summary>
    public class OPCItemState
    {
        public OPCItemState(int error, short quality, object dataValue, DateTime timeStampNet)
        {
            Error = error;
            Quality = quality;
            DataValue = dataValue;
            TimeStampNet = timeStampNet;
        }

        public int Error { get; private set; }
        public short Quality { get; private set; }
        public object DataValue { get; private set; }
        public DateTime TimeStampNet { get; private set; }
    }
}
