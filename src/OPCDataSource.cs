using System;
using System.Linq;
using Syrofen.Support.Database;
using System.Collections.Generic;
using Syrofen.Support.User;
using System.Runtime.InteropServices;
using Syrofen.SCADA.Domain.OPC;
using Syrofen.Support.Support;

namespace Syrofen.SCADA.Domain.OPC
{
	/// <summary>
	/// Data source that reads and writes signals through an OPCDataSourceConnection.
	/// </summary>
	public class OPCDataSource : DataSourceBase
	{
		private int m_id;

		/// <summary>
		/// Constructor used by scenario processing
		/// </summary>
		public OPCDataSource(IDataSourceConnection dataSourceConnection)
			: this(dataSourceConnection, 0)
		{

		}

		/// <summary>
		/// Constructor
		/// </summary>
		public OPCDataSource(IDataSourceConnection dataSourceConnection, int id)
			: base(dataSourceConnection)
		{
			m_id = id;
		}

		public override IEnumerable<ScadaSignal> GetAvailableSignals()
		{
			return OPCConnection.ReadSignalsPresentInSource(TableName);
		}

		/// <summary> Read signal data. </summary>
		/// <param name="signalName">Signal to retrieve.</param>
		/// <param name="fromDateTime">Requested time period to retrieve.</param>
		/// <param name="toDateTime">Requested time period to retrieve.</param>
		/// <returns>Requested signal data.</returns>
		public override IEnumerable<ISignalValue> ReadSignalValues(string signalName,
			DateTime fromDateTime, DateTime toDateTime)
		{
			return ReadSignalValues(signalName, fromDateTime, toDateTime, false);
		}

		/// <summary>
		/// Check if signals are valid, i.e. can successfully be saved 
		/// </summary>
		/// <param name="signalNames"> Name od signals to be checked </param>
		/// <param name="signalVarTypes"> Type of values which should be saved to check signals</param>
		public bool CheckSignals(string[] signalNames, VarEnum[] signalVarTypes, out int[] invalidSignalIndices)
		{
            // Batch checking is only available on an OPCAsyncDataConnection; any other connection
            // falls through to the error path below.
            if (OPCConnection is OPCAsyncDataConnection)
			{
				return ((OPCAsyncDataConnection)OPCConnection).CheckSignals(signalNames, signalVarTypes, out invalidSignalIndices);
			}
			else
			{
                var message = TextManager.Current["OPCConnectionWithoutAsyncWriting"];
                // After reporting the error, the check returns false with every index invalid,
                // as the connection cannot write in the background.
                HandleError("OPC Connection doesn't support async writing");
				invalidSignalIndices = Enumerable.Range(0, signalNames.Length).ToArray();
				return false;
			}
		}		
				
		/// <summary>
		/// Write value for specified signal.		
		/// </summary>
		/// <param name="signalName">Signal to write.</param>
		/// <param name="value"> Value to write.</param>
		/// <returns>True if writing was successfull.</returns>
		public bool WriteSignalValue(string signalName, object value)
		{
			return OPCConnection.WriteSignalValue(signalName,value);
		}

		/// <summary>
		/// Write values for specified signals.		
		/// </summary>
		/// <param name="signalNames">Name of signals to write.</param>
		/// <param name="signalVarTypes"> Types of values which should be written at specified signals.</param>
		/// <param name="values"> Values to write.</param>
		/// <returns>True if writing was successfull.</returns>
		public bool WriteSignalsAsync(string[] signalNames, VarEnum[] signalVarTypes, object[] values)
		{
            // Batch writing is only available on an OPCAsyncDataConnection; any other connection
            // reports an error and returns false without writing anything.
            if (OPCConnection is OPCAsyncDataConnection)
			{
				return ((OPCAsyncDataConnection)OPCConnection).WriteSignalsAsync(signalNames, signalVarTypes, values);
			}
			else
			{
                var message = TextManager.Current["OPCConnectionWithoutAsyncWriting"];
                HandleError("OPC Connection doesn't support async writing");
				return false;
			}
		}

		/// <summary> Read signal data. </summary>
		/// <param name="signalName">Signal to retrieve.</param>
		/// <param name="fromDateTime">Requested time period to retrieve.</param>
		/// <param name="toDateTime">Requested time period to retrieve.</param>
        /// <param name="isRealtime"> Define if we want to cache values from data base for next reading and if stored cached values could be used (only for realtime automation)</param>
		/// <returns>Requested signal data.</returns>
		protected override IEnumerable<ISignalValue> ReadSignalValues(string signalName,
			DateTime fromDateTime, DateTime toDateTime, bool isRealtime)
		{
            // The isRealtime flag is ignored here, so realtime and non-realtime reads both go
            // straight to the connection with no caching.
            return OPCConnection.ReadSignalValues(signalName, fromDateTime, toDateTime);			
		}

		public override string TableName
		{
			// This source has no table, so the signal list is requested with an empty table name
			// and setting a name always throws.
			get { return String.Empty; }
			set { throw new NotSupportedException("OPCDataSource does not support setting the TableName."); }
		}

		/// <summary>
		/// For usage by automation calculations ONLY.
		/// </summary>
		public int ID
		{
			get { return m_id; }
		}

		/// <summary>
		/// Narrows the base connection with an "as" cast, so a connection of another type gives
		/// null and every member that goes through this property then fails with a
		/// NullReferenceException.
		/// </summary>
		private OPCDataSourceConnection OPCConnection
		{
			get { return Connection as OPCDataSourceConnection; }
		}
	}
}
