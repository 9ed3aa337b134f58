using OPCDA;
using OPCDA.NET;

namespace Syrofen.SCADA.Domain.OPC
{
    /// <summary>
    /// OPC specific version of the Scada factory. Use this to create new datasources through the OPC NET API.
    /// </summary>
    public class OPCScadaFactory
    {
        /// <summary>
        /// Only static creation methods, so there are no instances.
        /// </summary>
        private OPCScadaFactory()
        { }

        /// <summary>
        /// Creates a new OPC Data source based on the synchronous OPC calls (slow, but safe)
        /// </summary>
        /// <param name="hostName"></param>
        /// <param name="serverName"></param>
        /// <returns></returns>
        public static DataSourceBase NewOPCDataSource(string hostName,string serverName)
        {
            // Defaults to reading from the server cache rather than the device.
            return NewOPCDataSource(hostName, serverName, false);
        }

        /// <summary>
        /// Creates a new OPCDataSource based on the asynchronous API calls, these are MUCH faster, but less safe
        /// when creating the connection.
        /// </summary>
        /// <param name="hostName"></param>
        /// <param name="serverName"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public static DataSourceBase NewOPCDataSourceWithAsyncWriting(string hostName, string serverName, int id)
        {
            return NewOPCDataSourceWithAsyncWriting(hostName, serverName, id, false);
        }

        /// <summary>
        /// Creates a new OPC Data source based on the synchronous OPC calls (slow, but safe). Can connect to device or cache.
        /// </summary>
        /// <param name="hostName"></param>
        /// <param name="serverName"></param>
        /// <param name="readFromDevice"></param>
        /// <returns></returns>
        public static DataSourceBase NewOPCDataSource(string hostName, string serverName, bool readFromDevice)
        {
            // readFromDevice picks OPC_DS_DEVICE. Otherwise the cache is used.
            return new OPCDataSource(new OPCDataSourceConnection(hostName, serverName, readFromDevice ? OPCDATASOURCE.OPC_DS_DEVICE : OPCDATASOURCE.OPC_DS_CACHE));
        }

        /// <summary>
        /// Creates a new OPCDataSource based on the asynchronous API calls, these are MUCH faster, but less safe
        /// when creating the connection. Can connect to device or cache.
        /// </summary>
        /// <param name="hostName"></param>
        /// <param name="serverName"></param>
        /// <param name="id"></param>
        /// <param name="readFromDevice"></param>
        /// <returns></returns>
        public static DataSourceBase NewOPCDataSourceWithAsyncWriting(string hostName, string serverName, int id, bool readFromDevice)
        {
            // The async connection still reads synchronously. Only batch writes go through the
            // async group, and if that group cannot be set up, writes fall back to the synchronous
            // path.
            return new OPCDataSource(new OPCAsyncDataConnection(hostName, serverName, readFromDevice ? OPCDATASOURCE.OPC_DS_DEVICE : OPCDATASOURCE.OPC_DS_CACHE), id);
        }
    }
}
