/*
 * Connects to an OPC DA server on the local machine or on a named host, then reads, writes and
 * browses its items through one synchronous I/O group. Opening runs OpenImpl, which calls the base
 * open, BeforeOpenImpl, the overridable OpenImplCore and AfterOpenImpl in turn, and stops at the
 * first step that fails. OpenImplCore connects the lazily created server object and only then
 * builds the SyncIOGroup, so reads and writes, which look up an item in that group and add it when
 * missing, need a successful open first. Closing disconnects and drops both objects. Two static
 * helpers list servers and hosts without a connection.
 */
using System;
using System.Collections.Generic;
using Syrofen.Support.User;
using Syrofen.Support.Library;
using Syrofen.Support.Support;
using OPCDA;
using OPCDA.NET;
using OPC;

namespace Syrofen.SCADA.Domain.OPC
{
    /// <summary>
    /// Synchronous connection to an OPC DA server.
    /// </summary>
    public class OPCDataSourceConnection : OPCDataSourceConnectionBase
    {
        /// <summary>
        /// Created on first access through OPCServer and reset to null when a connect fails or the
        /// connection closes, so the next open starts with a fresh server object.
        /// </summary>
        private OpcServer m_opcServer;
        /// <summary>
        /// Set only after a connect has succeeded and cleared on close; the read and write methods
        /// dereference it directly, so they must be called on an open connection.
        /// </summary>
        private SyncIOGroup m_syncIOGroup;
        /// <summary>
        /// Fixed at construction and passed to every synchronous read; in device mode a read also
        /// adds an unknown item to the group before reading it.
        /// </summary>
        private OPCDATASOURCE m_opcDataSourceType;
        /// <summary>
        /// A null or empty host makes OpenImplCore use the single-argument connect, and the browser
        /// helper does the same for its own host argument.
        /// </summary>
        private string m_hostName;
        private string m_opcServerName;

        /// <summary>
        /// The base constructor for the OPCDataSourceConnection       
        /// </summary>
        /// <param name="hostName"></param>
        /// <param name="opcServerName"></param>
        public OPCDataSourceConnection(string hostName, string opcServerName)
            : this(hostName, opcServerName, OPCDATASOURCE.OPC_DS_CACHE)
        { }

        /// <summary>
        /// Constructor specifying the data source type.
        /// </summary>
        /// <param name="hostName"></param>
        /// <param name="opcServerName"></param>
        /// <param name="opcDataSourceType"></param>
        public OPCDataSourceConnection(string hostName,
            string opcServerName, OPCDATASOURCE opcDataSourceType)
        {
            // Values are only stored here; no server object is created and nothing connects until
            // the connection is opened.
            m_hostName = hostName;
            m_opcServerName = opcServerName;
            m_opcDataSourceType = opcDataSourceType;
        }

        #region Public (unclassified)

        /// <summary>
        /// Gets a list OPC servers on the specified host. Will search all
        /// servers on the current machine if hostName is blank or null.
        /// This uses the OPCServerBrowser.
        /// </summary>
        /// <param name="hostName"></param>
        /// <param name="messageHandler"></param>
        /// <returns></returns>
        public static IList<string> GetOPCServerList(string hostName, IMessageHandler messageHandler)
        {
            // Stays null when browsing throws, and the end of the method turns that into an empty
            // list.
            string[] serverList = null;
            OpcServerBrowser browser;
            try
            {
                // A blank host browses the current machine; any other value is passed to the
                // browser as the remote host.
                if (string.IsNullOrEmpty(hostName))
                {
                    browser = new OpcServerBrowser();//create a browser on the current machine.
                }
                else
                {
                    browser = new OpcServerBrowser(hostName);
                }

                browser.GetServerList(true, true, out serverList);
            }
            catch (System.InvalidCastException ex)
            {
                // A cast failure whose message contains this identifier gets a dedicated localized
                // warning; any other cast failure is shown and logged with its own message text.
                if (ex.Message.Contains("13486D50-4821-11D2-A494-3CB306C10000"))
                {
                    string message = TextManager.Current["OPCFoundationCoreComponentsNotFound"];
                    if (messageHandler != null)
                    {
                        messageHandler.ShowWarning(message);
                    }
                    EventLogger.Instance.LogEvent(message, true, true, ex);
                }
                else
                {
                    if (messageHandler != null)
                    {
                        messageHandler.ShowWarning(ex.Message);
                    }
                    EventLogger.Instance.LogEvent(ex.Message, true, true, ex);
                }
            }
            catch (Exception ex)
            {
                if (messageHandler != null)
                {
                    messageHandler.ShowWarning(ex.Message);
                }
                EventLogger.Instance.LogEvent(ex.Message, true, true, ex);
            }

            // Example: a browse that returns two server names gives a two-element list, while a
            // failure or a null array gives an empty one, so callers always receive a list and
            // never null.
            if (serverList == null)
            {
                return new List<string>();
            }
            else
            {
                IList<string> toReturn = new List<string>(serverList.Length);
                foreach (string item in serverList)
                {
                    toReturn.Add(item);
                }
                return toReturn;
            }
        }

        /// <summary>
        /// Returns a list of all hosts on the network. The list may be empty, however.
        /// An empty list will be returned if the EnumComputers() fails.
        /// </summary>
        /// <returns></returns>
        public static IList<string> GetHostList(IMessageHandler messageHandler)
        {
            try
            {
                // The enumeration result is returned as it is; both failure branches show a
                // warning when a handler is given, log the exception and return a new empty list
                // instead of rethrowing.
                return global::OPC.Common.ComApi.EnumComputers();
            }
            catch (System.InvalidCastException ex)
            {
                if (ex.Message.Contains("13486D50-4821-11D2-A494-3CB306C10000"))
                {
                    string message = TextManager.Current["OPCFoundationCoreComponentsNotFound"];
                    if (messageHandler != null)
                    {
                        messageHandler.ShowWarning(message);
                    }
                    EventLogger.Instance.LogEvent(message, true, true, ex);
                }
                else
                {
                    if (messageHandler != null)
                    {
                        messageHandler.ShowWarning(ex.Message);
                    }
                    EventLogger.Instance.LogEvent(ex.Message, true, true, ex);
                }
                return new List<string>();
            }
            catch(Exception ex)
            {
                if (messageHandler != null)
                {
                    messageHandler.ShowWarning(ex.Message);
                }
                EventLogger.Instance.LogEvent(ex.Message, true, true, ex);
                return new List<string>();
            }
        }
        #endregion

        #region internal Methods
        /// <summary>
        /// Returns a list of the signals that exist in the cache.
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        internal IEnumerable<ScadaSignal> ReadSignalsPresentInSource(string tableName)
        {
            // Runs lazily as an iterator: nothing is logged or browsed until the caller starts
            // enumerating, and stopping early leaves the rest of the server's item IDs unread.
            EventLogger.Instance.LogDebugEvent(":OPCDataSourceConnection::ReadSignalsPresentInSource() called for table '" + tableName + "'.", EventDetailsType.Debug);
            string tagName = null;
            string[] itemIdsOut = new string[1];
            System.Runtime.InteropServices.ComTypes.IEnumString enumString = null;

            try
            {
                // A flat browse with null filter strings is requested, and the server hands back a
                // COM string enumerator that the loop below walks.
                int returnCode = OPCServer.BrowseOPCItemIDs(OPCBROWSETYPE.OPC_FLAT, null, null, default(OPCACCESSRIGHTS), out enumString);
                if (HRESULTS.Failed(returnCode))
                {
                    string template = string.Format(" Error occurred when trying to browse server {0}.", this.OPCServerName);
                    this.HandleError(GetErrorDescription(returnCode) + template, null);
                    // C# does not allow yield return inside a try block that has a catch clause,
                    // so failures end the sequence here and the enumeration loop sits outside the
                    // try.
                    yield break;
                }
            }
            catch (Exception ex)
            {
                this.HandleError(ex, null);
                yield break;
            }

            // Next fetches one ID at a time into the one-slot array; a return of zero means an ID
            // was delivered, and any other code, including the end of the list, stops the loop.
            // Each ID becomes a signal tied to the given table name.
            while (enumString.Next(1, itemIdsOut, IntPtr.Zero) == 0)
            {
                tagName = itemIdsOut[0];
                yield return ScadaFactory.NewScadaSignal(tableName, tagName);
            }
        }

        /// <summary>
        /// Returns a list of the values in the cache.
        /// </summary>
        /// <param name="signalName"></param>
        /// <param name="fromDateTime"></param>
        /// <param name="toDateTime"></param>
        /// <returns></returns>
        internal IEnumerable<ISignalValue> ReadSignalValues(string signalName, DateTime fromDateTime, DateTime toDateTime)
        {
            // Also a lazy iterator; it yields at most one value, because a signal is read once per
            // enumeration and the date range is not used in the read.
            EventLogger.Instance.LogDebugEvent(":OPCDataSourceConnection::ReadSignalValues() called for signal '" + signalName + "'.", EventDetailsType.Debug);

            //try to retrieve the group item
            SyncIOGroup syncIOGroup = this.SyncIOGroup;

            OPCDA.NET.ItemDef opcItem = syncIOGroup.Item(signalName);
            if (opcItem == null)
            {
                // Only device mode adds a missing item; in cache mode an unknown name falls
                // straight through to the None result below.
                if (this.OPCDataSourceType == OPCDATASOURCE.OPC_DS_DEVICE)
                {
                    EventLogger.Instance.LogDebugEvent(":OPCDataSourceConnection::ReadSignalValues() Item not found in SyncIOGroup for signalName '" + signalName + "'. Adding to group name '" + syncIOGroup.OpcGrp.Name + "'.", EventDetailsType.Debug);
                    syncIOGroup.Add(signalName);
                    opcItem = syncIOGroup.Item(signalName);
                }
            }
            if (opcItem == null)
            {
                EventLogger.Instance.LogDebugEvent(":OPCDataSourceConnection::ReadSignalValues() ItemDef could not be obtained or added.", EventDetailsType.Debug);
                // A missing item is reported as one SignalValue.None element rather than as an
                // empty sequence, so callers can tell it apart from a failed read.
                yield return SignalValue.None;
                yield break;
            }

            OPCDA.NET.OPCItemState signalState = null;

            // Two checks must pass before a value is produced: the call's own return code and the
            // per-item error in the returned state. Either failure goes to HandleError and the
            // sequence ends with no element.
            int rc = syncIOGroup.Read(OPCDataSourceType, opcItem, out signalState);
            //for each signalState recovered to get make a signal value.
            if (HRESULTS.Succeeded(rc))
            {
                if (signalState != null)// another error check
                {
                    if (HRESULTS.Succeeded(signalState.Error))
                    {
                        // Quality is mapped from the OPC quality code before the value is
                        // converted, so it is kept whatever branch the conversion takes.
                        SignalValueQuality errorCondition = ScadaSupportLibrary.SignalValueQualityFrom(signalState.Quality);

                        object dataValue = signalState.DataValue;
                        // The raw value is normalized by the item's canonical data type, so
                        // callers receive a double, a bool, a DateTime, a string or a byte array.
                        switch (ScadaSupportLibrary.GetColumnDataType(opcItem.OpcIInfo.CanonicalDataType))
                        {
                            case ColumnDataType.Number:
                                dataValue = Convert.ToDouble(dataValue);
                                break;
                            case ColumnDataType.Text:
                                // Example: a text item holding "12.5" comes back as the double
                                // 12.5, while "abc" or "" stays a string. Double.TryParse here
                                // follows the current culture's number format.
                                double numDataValue;
                                //if the value can be converted straight to a double, we will keep the parsed double. 
                                //Note String.Empty/Whitespaces cannot be parsed successfully, so empty strings will
                                //fail, and the string will be retained.
                                if (Double.TryParse((string)dataValue, out numDataValue))
                                {
                                    dataValue = numDataValue;
                                }
                                break;
                            case ColumnDataType.TrueFalse:
                                dataValue = Convert.ToBoolean(dataValue);
                                break;
                            case ColumnDataType.DateTimeStamp:
                                dataValue = Convert.ToDateTime(dataValue);
                                break;
                            case ColumnDataType.ByteArray:
                                // Byte arrays are passed on unchanged.
                                break;
                            default:
                                // An unrecognized data type is reported, but execution still
                                // reaches the yield below, so the value is returned unconverted.
                                HandleError(TextManager.Current["ReadSignalValues_Problem",
                                    OPCServerName, signalName, TextManager.Current["UnhandledColumnDataType"]],
                                    null);
                                break;
                        }
                        //Note: here we convert the item timestamp to the local time. If instead you wish to
                        //represent the local machine time as UTC time you can do so by not including the .ToLocalTime() part.
                        yield return ScadaFactory.NewSignalValue(dataValue, signalState.TimeStampNet.ToLocalTime(), errorCondition);
                    }
                    else
                    {
                        HandleError(TextManager.Current["OPCReadSignalValues_Problem", GetErrorDescription(signalState.Error), signalName], null);
                    }
                }
            }
            else
            {
                HandleError(TextManager.Current["OPCReadSignalValues_Problem", GetErrorDescription(rc), signalName], null);
            }
        }

        /// <summary>
        /// This method, by default, writes the values one at a time to the cache.
        /// It is usually slow for a large group of values, but reliable.
        /// </summary>
        /// <param name="signalNames"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        internal bool WriteSignalValues(string[] signalNames, object[] values)
        {
            // Every signal is attempted even after one fails, and values is indexed in step with
            // signalNames, so it needs at least as many entries. Example: three names where only
            // the second write fails give three write attempts and a result of false.
            bool result = true;
            for (int i = 0; i < signalNames.Length; i++)
            {
                if (!WriteSignalValue(signalNames[i], values[i]))
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Writes a single signal value to the specified OPC source
        /// </summary>
        /// <param name="signalName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        internal bool WriteSignalValue(string signalName, object value)
        {
            EventLogger.Instance.LogDebugEvent(":OPCDataSourceConnection::WriteSignalValue() called for signal '" + signalName + "'.", EventDetailsType.Debug);
            EventLogger.Instance.LogDebugEvent(":OPCDataSourceConnection::WriteSignalValue() IsOpen: '" + this.IsOpen.ToString() + "'.", EventDetailsType.Debug);
            
            //try to retrieve the group item
            OPCDA.NET.ItemDef opcItem = SyncIOGroup.Item(signalName);
            // Unlike the read path, a missing item is added whatever the data source type is.
            if (opcItem == null)
            {
                EventLogger.Instance.LogDebugEvent(":OPCDataSourceConnection::WriteSignalValue() Item not found in SyncIOGroup.", EventDetailsType.Verbose);
                //try to add the item to the group
                SyncIOGroup.Add(signalName);
                opcItem = SyncIOGroup.Item(signalName);
            }
            if (opcItem == null)
            {
                EventLogger.Instance.LogDebugEvent(":OPCDataSourceConnection::WriteSignalValue() ItemDef could not be obtained.", EventDetailsType.Verbose);
                // This failure is only written to the debug log at verbose level and is not passed
                // to HandleError, so the caller learns of it only through the false result.
                return false;
            }

            // The write blocks until the server answers; only its return code decides the result.
            int returnCode = SyncIOGroup.Write(opcItem, value);
            EventLogger.Instance.LogDebugEvent(":OPCDataSourceConnection::WriteSignalValue() SyncIOGroup.Write returnCode: '" + returnCode.ToString() + "'.", EventDetailsType.Debug);
            if (HRESULTS.Succeeded(returnCode))
            {
                return true;
            }
            HandleError(TextManager.Current["OPCWriteSignalValue_Problem",
                        GetErrorDescription(returnCode), signalName],
                    null);
            return false;
        }
        #endregion

        #region overrides

        /// <summary>
        /// Virtual so that a subclass can run this connect first and then add its own setup. It
        /// returns false on any failure, and wasOpened becomes true only once the connect has
        /// succeeded and the group exists.
        /// </summary>
        protected virtual bool OpenImplCore(IMessageHandler messageHandler, out bool wasOpened)
        {
            wasOpened = false;

            try
            {
                int returnCode = 0;
                // A blank host connects to the named server on the local machine; otherwise the
                // host and server name are both passed.
                if (string.IsNullOrEmpty(this.HostName))
                {
                    returnCode = OPCServer.Connect(this.OPCServerName);
                }
                else
                {
                    returnCode = OPCServer.Connect(this.HostName, this.OPCServerName);
                }
                if (string.IsNullOrEmpty(this.HostName))
                {
                    EventLogger.Instance.LogDebugEvent(":OPCDataSourceConnection::OpenImplCore() connected to OPCServer name: '" + this.OPCServerName + "', returnCode: '" + returnCode.ToString() + "'.", EventDetailsType.Debug);
                }
                else
                {
                    EventLogger.Instance.LogDebugEvent(":OPCDataSourceConnection::OpenImplCore() connected to OPCServer name: '" + this.OPCServerName + "', HostName: '" + this.HostName + "', returnCode: '" + returnCode.ToString() + "'.", EventDetailsType.Debug);
                }
                // On a failed connect both fields are cleared, so IsOpen reports false and the
                // next OPCServer access builds a new server object.
                if (HRESULTS.Failed(returnCode))
                {
                    string message = TextManager.Current["OPCDataSourceConnection_ConnectionFailed", GetErrorDescription(returnCode), this.OPCServerName];
                    HandleError(message, messageHandler);
                    m_opcServer = null;
                    m_syncIOGroup = null;
                    return false;
                }
                //you must create the sync io group BEFORE you can begin checking items with item_related functions below.
                m_syncIOGroup = new SyncIOGroup(OPCServer);
                // These lines only log the server and group settings for diagnosis; none of them
                // change any state.
                EventLogger.Instance.LogDebugEvent(":OPCDataSourceConnection::OpenImplCore() OPCServer.ConnectThroughNIOS: '" + OPCServer.ConnectThroughNIOS.ToString() + "'.", EventDetailsType.Debug);
                EventLogger.Instance.LogDebugEvent(":OPCDataSourceConnection::OpenImplCore() OPCServer.DeclareV2: '" + OPCServer.DeclareV2.ToString() + "'.", EventDetailsType.Debug);
                EventLogger.Instance.LogDebugEvent(":OPCDataSourceConnection::OpenImplCore() OPCServer.ErrorsAsExecptions: '" + OPCServer.ErrorsAsExecptions.ToString() + "'.", EventDetailsType.Debug); 
                EventLogger.Instance.LogDebugEvent(":OPCDataSourceConnection::OpenImplCore() OPCServer.isConnectedDA: '" + OPCServer.isConnectedDA.ToString() + "'.", EventDetailsType.Debug); 
                EventLogger.Instance.LogDebugEvent(":OPCDataSourceConnection::OpenImplCore() OPCServer.KeepAliveEmulationThreadInterval: '" + OPCServer.KeepAliveEmulationThreadInterval.ToString() + "'.", EventDetailsType.Debug); 
                EventLogger.Instance.LogDebugEvent(":OPCDataSourceConnection::OpenImplCore() OPCServer.ServerName: '" + OPCServer.ServerName.ToString() + "'.", EventDetailsType.Debug); 
                EventLogger.Instance.LogDebugEvent(":OPCDataSourceConnection::OpenImplCore() SyncIOGroup.ClientHandle: '" + SyncIOGroup.ClientHandle.ToString() + "'.", EventDetailsType.Debug);
                OpcGroup group = SyncIOGroup.OpcGrp;
                EventLogger.Instance.LogDebugEvent(":OPCDataSourceConnection::OpenImplCore() OpcGroup.Active: '" + group.Active.ToString() + "'.", EventDetailsType.Debug); 
                EventLogger.Instance.LogDebugEvent(":OPCDataSourceConnection::OpenImplCore() OpcGroup.HandleClient: '" + group.HandleClient.ToString() + "'.", EventDetailsType.Debug); 
                EventLogger.Instance.LogDebugEvent(":OPCDataSourceConnection::OpenImplCore() OpcGroup.HandleServer: '" + group.HandleServer.ToString() + "'.", EventDetailsType.Debug); 
                EventLogger.Instance.LogDebugEvent(":OPCDataSourceConnection::OpenImplCore() OpcGroup.Name: '" + group.Name + "'.", EventDetailsType.Debug); 
                EventLogger.Instance.LogDebugEvent(":OPCDataSourceConnection::OpenImplCore() OpcGroup.UpdateRate: '" + group.UpdateRate.ToString() + "'.", EventDetailsType.Debug);
                wasOpened = true;
            }
            catch (System.InvalidCastException ex)
            {
                // The same identifier check as in the static helpers picks the dedicated localized
                // message; every other exception is reported as it is, and all of them return
                // false.
                if (ex.Message.Contains("13486D50-4821-11D2-A494-3CB306C10000"))
                {
                    string message = TextManager.Current["OPCFoundationCoreComponentsNotFound"];
                    HandleError(message, messageHandler);
                    return false;
                }
                HandleError(ex, messageHandler);
                return false;
            }
            catch (Exception ex)
            {
                HandleError(ex, messageHandler);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs base.OpenImpl, BeforeOpenImpl, OpenImplCore and AfterOpenImpl in that order and
        /// returns IsOpen at the first step that fails, so AfterOpenImpl runs only after a
        /// successful core open. Because OpenImplCore is virtual, a subclass version runs in its
        /// place here.
        /// </summary>
        protected override bool OpenImpl(IMessageHandler messageHandler, out bool wasOpened)
        {
            wasOpened = false;
            if (!base.OpenImpl(messageHandler, out wasOpened))
            {
                return this.IsOpen;
            }
            if (!BeforeOpenImpl())
            {
                return this.IsOpen;
            }

            if (!OpenImplCore(messageHandler,out wasOpened))
            {
                return this.IsOpen;
            }

            AfterOpenImpl();

            return true;
        }

        protected override TestConnectionResult TestConnectionPreValidation(IMessageHandler messageHandler)
        {
            // Only the server name is required; a blank host name passes, since it means the local
            // machine.
            if (StringLibrary.IsBlank(OPCServerName))
            {
                string message = TextManager.Current["TestConnection_ConnectionPropertiesIncomplete"];
                HandleInformation(message, messageHandler);
                return TestConnectionResult.Incomplete;
            }
            return TestConnectionResult.Success;
        }
        protected override void CloseImpl()
        {
            // With no server object there is nothing to disconnect, and the method returns before
            // base.CloseImpl runs.
            if (m_opcServer == null)
            {
                return;
            }
            try
            {
                OPCServer.Disconnect();
            }
            catch (Exception ex)
            {
                HandleError(ex, null);
            }
            finally
            {
                // The clearing sits in finally, so a disconnect that throws still leaves both
                // fields null and the base class closed.
                m_syncIOGroup = null;
                m_opcServer = null;
                base.CloseImpl();
            }
        }

        protected string GetErrorDescription(int hresult)
        {
            // Example: an hresult of -1 formats as "FFFFFFFF", so the text ends with "
            // (0xFFFFFFFF)" after the library's description; negative codes show their
            // two's-complement bits.
            return ErrorDescriptions.GetErrorDescription(hresult) + " (0x" + hresult.ToString("X") + ")";
        }
        #endregion

        /// <summary>
        /// Returns true if the OPCServer object exists and is connected.
        /// </summary>
        override public bool IsOpen
        {
            get
            {
                // Checks the field rather than the OPCServer property, so asking whether the
                // connection is open never creates a server object.
                if (m_opcServer == null)
                {
                    return false;
                }
                return OPCServer.isConnectedDA;
            }
        }

        #region public properties
        /// <summary>
        /// The OPC Server object that connects to the computer
        /// </summary>
        public OpcServer OPCServer
        {
            get
            {
                // Created on demand, so reading this property on a closed connection gives a new,
                // unconnected server instead of null.
                if (m_opcServer == null)
                {
                    m_opcServer = new OpcServer();
                }
                return m_opcServer;
            }
        }

        /// <summary>
        /// Gets the host name of the OPC Server
        /// </summary>
        public string HostName { get { return m_hostName; } }

        /// <summary>
        /// Gets the OPC Server Name
        /// </summary>
        public string OPCServerName { get { return m_opcServerName; } }

        /// <summary>
        /// Gets the Data Source type. Can be OPC_DS_CACHE or OPC_DS_DEVICE
        /// </summary>
        public OPCDATASOURCE OPCDataSourceType { get { return m_opcDataSourceType; } }

        /// <summary>
        /// Gets the syncIO group on this OPC datasource.
        /// </summary>
        private SyncIOGroup SyncIOGroup { get { return m_syncIOGroup; } }
        #endregion
    }
}
