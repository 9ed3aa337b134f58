using System;
using System.Collections.Generic;
using Syrofen.Support.User;
using Syrofen.Support.Support;
using OPC;
using OPCDA;
using OPCDA.NET;
using System.Runtime.InteropServices;


namespace Syrofen.SCADA.Domain.OPC
{
    /// <summary>
    /// Asynchronous version of the OPCDataSourceConnection
    /// Maintains an OpcGroup that can be use for asynchronous writing of data.
    /// Currently only supports write calls.
    /// </summary>
    public class OPCAsyncDataConnection : OPCDataSourceConnection
    {
        #region Fields
        /// <summary>
        /// Group created in OpenImplCore after the synchronous connection succeeds; null until then
        /// and after CloseImpl. IsOpen reports false while it is null.
        /// </summary>
        private OpcGroup m_opcGroup;
        /// <summary>
        /// Filled by the Write call and then updated per item by WriteCompleteHandler, indexed by
        /// the client handle the server reports back.
        /// </summary>
        private int[] m_writeResults;
        /// <summary>
        /// Set true before the async setup starts and false only once it finishes, so any exception
        /// during setup leaves it true and writes fall back to the synchronous path.
        /// </summary>
        private bool m_asyncInitializeFailed = false;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor using the default data source type (cache)
        /// </summary>
        /// <param name="hostName"></param>
        /// <param name="opcServerName"></param>
        public OPCAsyncDataConnection(string hostName, string opcServerName)
            : base(hostName, opcServerName)
        {
        }

        /// <summary>
        /// Constructor specifying the data source type
        /// </summary>
        /// <param name="hostName"></param>
        /// <param name="opcServerName"></param>
        /// <param name="opcDataSourceType"></param>
        public OPCAsyncDataConnection(string hostName, string opcServerName, OPCDATASOURCE opcDataSourceType)
            : base(hostName, opcServerName, opcDataSourceType)
        {
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// Tests to see if the signalNames can be added to cache
        /// </summary>
        /// <param name="signalNames"></param>
        /// <param name="signalVarTypes"></param>
        /// <returns></returns>
        internal bool CheckSignals(string[] signalNames, VarEnum[] signalVarTypes, out int[] invalidSignalIndices)
        {
            // Stays empty when the server accepts every item, so callers can test the length
            // instead of checking for null.
            invalidSignalIndices = new int[0];
            bool result = true;
            //Determine by result of all tests
            //net api item definition
            OPCItemDef[] tags = new OPCItemDef[signalNames.Length];
            OPCItemResult[] validationResults;
            for (int i = 0; i < signalNames.Length; i++)
            {
                //Can't be sure of the access path.
                tags[i] = new OPCItemDef(signalNames[i], true, 0, signalVarTypes[i]);
            }
            // Only validates against the async group and adds nothing to it. It needs OpenImplCore
            // to have created the group first, or OpcGroup is null here.
            int returnCode = OpcGroup.ValidateItems(tags, out validationResults);
            if (returnCode != 0)
            {
                // Per-item errors are only looked at when the overall return code is non-zero. A
                // zero code means every signal is taken as valid.
                List<int> invalidList = new List<int>(signalNames.Length);
                if (validationResults == null)
                {
                    // With no per-item results there is no way to tell which tags failed, so every
                    // index is reported as invalid.
                    string message = TextManager.Current["OPCValidItemsProducedNullResult", OPCServer.ServerName];
                    HandleError(message, null);
                    //Create mock invalid type int array
                    for (int i = 0; i < signalNames.Length; i++)
                    {
                        invalidList.Add(i);
                    }
                    result = false;
                }
                else
                {
                    for (int i = 0; i < signalNames.Length; i++)
                    {
                        // Assumes the result array lines up index for index with signalNames.
                        if (validationResults[i].Error != 0)
                        {
                            string message = TextManager.Current["OPCInvalidOPCTag", signalNames[i], OPCServer.ServerName];
                            HandleError(message, null);
                            invalidList.Add(i);
                            result = false;
                        }
                    }
                }
                //Finally set the collection we made with all the invalid representations
                invalidSignalIndices = invalidList.ToArray();
            }
            return result;
        }

        /// <summary>
        /// Performs a asynchronous write of values to the current OPCGroup.
        /// This method fails if the OpcGroup is void. The user should: 
        ///     1) Open this connection first in asynchronous mode.
        ///     2) Call OpenImplCore(messageHandler, out wasOpened);
        /// </summary>
        /// <param name="signalNames"></param>
        /// <param name="signalVarTypes"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        internal bool WriteSignalsAsync(string[] signalNames, VarEnum[] signalVarTypes, object[] values)
        {
            // If the async group could not be set up, this falls back to one synchronous write per
            // signal instead of failing the batch.
            if (AsyncInitializeFailed)
            {
                EventLogger.Instance.LogDebugEvent(":OPCAsyncDataConnection::WriteSignalsAsync() Using non async write for: '" + this.OPCServerName + "'.", EventDetailsType.Debug);
                //If the async group didn't work just use the less efficient write.
                return WriteSignalValues(signalNames, values);
            }

            //net api item definition
            OPCItemDef[] tags = new OPCItemDef[signalNames.Length];
            OPCItemResult[] arrValidations;
            for (int i = 0; i < signalNames.Length; i++)
            {
                //Can't be sure of the access path.
                tags[i] = new OPCItemDef(signalNames[i], true, i, signalVarTypes[i]);
            }
            //Set the active state to false before adding the items
            OpcGroup.Active = false;
            // The group is made inactive while items are added and made active again in the
            // finally, so it is reactivated even on the early return.
            int returnCode = 0;
            try
            {
                returnCode = OpcGroup.AddItems(tags, out arrValidations);
                if (HRESULTS.Failed(returnCode))
                {
                    // Reports each rejected tag by its item ID (every tag when the server gives no
                    // per-item results), then gives up on the whole batch. No items are written.
                    for (int i = 0; i < tags.Length; i++)
                    {
                        if (arrValidations == null || arrValidations[i].Error != 0)
                        {
                            string message = TextManager.Current["OPCErrorOnAddingSignalToOpcGroup", tags[i].ItemID];
                            HandleError(GetErrorDescription(returnCode) + message, null);
                        }
                    }
                    return false;
                }
            }
            finally
            {
                OpcGroup.Active = true;
            }
            // Entries with no valid server handle are left at 0 and are still passed to Write and
            // RemoveItems.
            int[] serverItemHandles = new int[arrValidations.Length];
            m_writeResults = new int[arrValidations.Length];

            for (int i = 0; i < arrValidations.Length; i++)
            {
                if (arrValidations[i].HandleServer > 0)
                    serverItemHandles[i] = arrValidations[i].HandleServer;
            }

            int cancelID;
            // The transaction ID is 1 on every call, so completions from separate batches cannot
            // be told apart by it.
            returnCode = OpcGroup.Write(serverItemHandles, values, 1, out cancelID, out m_writeResults);
            if (HRESULTS.Failed(returnCode))
            {
                // The message key names removal even though this failure comes from the write
                // step. It is formatted with the signal count rather than a tag. The added items are
                // removed again so that they do not pile up in the group.
                string message = TextManager.Current["OPCErrorOnRemovingSignalFromOpcGroup", signalNames.Length.ToString()];
                HandleError(GetErrorDescription(returnCode) + message, null);
                OpcGroup.RemoveItems(serverItemHandles, out _);
                return false;
            }
            int[] arrErrors = new int[serverItemHandles.Length];
            // Items are removed straight after the write is queued, so the group is empty again
            // before the next batch. The return value only says whether queueing and removal
            // worked, not whether each value reached the device.
            returnCode = OpcGroup.RemoveItems(serverItemHandles, out arrErrors);
            if (HRESULTS.Failed(returnCode))
            {
                for (int i = 0; i < arrValidations.Length; i++)
                {
                    if (arrErrors[i] != 0)
                    {
                        string message = TextManager.Current["OPCErrorOnRemovingSignalFromOpcGroup", tags[i].ItemID];
                        HandleError(GetErrorDescription(returnCode) + message, null);
                    }
                }
                return false;
            }
            return true;
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Runs on the server callback once an async write finishes. It logs each per-item error
        /// and stores the codes in WriteResults.
        /// </summary>
        private void WriteCompleteHandler(object sender, WriteCompleteEventArgs e)
        {
            // A completion that arrives after CloseImpl finds WriteResults null and is ignored.
            if (WriteResults == null)
            {
                EventLogger.Instance.LogDebugEvent(":OPCAsyncDataConnection::WriteCompleteHandler() WriteResults null for: '" + this.OPCServerName + "'.", EventDetailsType.Debug);
                return;
            }
            EventLogger.Instance.LogDebugEvent(":OPCAsyncDataConnection::WriteCompleteHandler() WriteResults results length: '" + e.res.Length.ToString() + "'.", EventDetailsType.Debug);
            for (int i = 0; i < e.res.Length; i++)
            {
                int clientIndex = e.res[i].HandleClient;
                if (e.res[i].Error != 0)
                {

                    string message = TextManager.Current["OPCErrorWritingSignal", e.res[i].Error.ToString(), e.res[i].HandleClient.ToString()];
                    HandleError(message, null);
                }
                // A client handle outside the bounds of WriteResults is logged and skipped instead
                // of throwing on the callback thread.
                try
                {
                    WriteResults[clientIndex] = e.res[i].Error;
                }
                catch
                {
                    EventLogger.Instance.LogDebugEvent(":OPCAsyncDataConnection::WriteCompleteHandler() WriteResults set failed for index: '" + clientIndex.ToString() + "'.", EventDetailsType.Debug);
                }
            }
        }

        #endregion

        #region Overridden Methods
        /// <summary>
        /// The Async version first performs the synchronous initialization and then creates a second group
        /// that is used for validation and asynchronous writes.
        /// </summary>
        /// <param name="messageHandler"></param>
        /// <param name="wasOpened"></param>
        /// <returns></returns>
        protected override bool OpenImplCore(IMessageHandler messageHandler, out bool wasOpened)
        {
            wasOpened = false;
            //This attempts synchronous initialization
            if (!base.OpenImplCore(messageHandler, out wasOpened))
            {
                // If the synchronous open fails, the async group is never created and
                // AsyncInitializeFailed stays at its previous value.
                return this.IsOpen;
            }

            //Beginning asynchronous initialization
            m_asyncInitializeFailed = true;
            try
            {
                int clientHandle = 1;
                // The group name is blank, and it is active with the connection's update rate and
                // client handle 1.
                m_opcGroup = OPCServer.AddGroup("", true, OPCUpdateRate, clientHandle);//if true, attempt to start by default. 
                OpcGroup.WriteCompleted += new WriteCompleteEventHandler(WriteCompleteHandler);
                // Registers the data callback. Without it, WriteCompleted is never raised for
                // async writes.
                OpcGroup.AdviseIOPCDataCallback();
                m_asyncInitializeFailed = false;
                EventLogger.Instance.LogDebugEvent(":OPCAsyncDataConnection::OpenImplCore() Successfully initialized async for : '" + this.OPCServerName + "'.", EventDetailsType.Debug);
            }
            catch (Exception ex)
            {
                // COM access-denied and OPC error codes in the message are shown as a DCOM
                // configuration problem rather than the raw exception.
                if (ex.Message.Contains("0x800402") || ex.Message.Contains("0x80070005"))
                {
                    string message = TextManager.Current["DCOMConfigurationNotValidForRemoteAccess"];
                    HandleError(message, messageHandler);
                    return this.IsOpen;
                }
                HandleError(ex, messageHandler);
                return this.IsOpen;
            }
            // Because the group is now set, this is true only if the server is still connected.
            return this.IsOpen;
        }

        protected override void CloseImpl()
        {
            try
            {
                if (OpcGroup != null)
                {
                    // The handler is only detached when setup got as far as attaching it. The new
                    // delegate removes the existing one because it has the same target and method.
                    if (!AsyncInitializeFailed)
                    {
                        OpcGroup.WriteCompleted -= new WriteCompleteEventHandler(WriteCompleteHandler);
                    }
                }
            }
            catch (Exception ex)
            {
                HandleError(ex, null);
            }
            finally
            {
                m_opcGroup = null;
                m_writeResults = null;
            }
            // The async group is cleared before the base disconnects the server.
            base.CloseImpl();
        }
        #endregion

        /// <summary>
        /// Returns true if the OpenImpl has succeeded and the group was created properly
        /// </summary>
        public override bool IsOpen
        {
            get
            {
                // Open needs both a connected server and a created async group.
                bool result = base.IsOpen;
                if (!result)
                {
                    return false;
                }
                if (OpcGroup == null)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// An asynchronous value must be initialized after the synchronous has succeeded
        /// asynchronousInitializeFailed will be true if the asynchronous initialize has failed, and
        /// false if it succeeded or has not been invoked at all yet.
        /// </summary>
        public bool AsyncInitializeFailed
        {
            get { return m_asyncInitializeFailed; }
        }

        #region private properties
        private OpcGroup OpcGroup
        {
            get
            {
                return m_opcGroup;
            }
        }

        private int[] WriteResults
        {
            get
            {
                return m_writeResults;
            }
        }
        #endregion


    }
}
