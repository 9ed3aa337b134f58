// Stand-in for the OPC DA client library (no registry serves it and it needs Windows COM/DCOM):
// the OPC DA enumerations that the library's callers name.
namespace OPCDA
{
    /// <summary>
    /// Where a read takes its value from. The simulated device and cache hold the same value.
    /// </summary>
    public enum OPCDATASOURCE
    {
        OPC_DS_CACHE = 1,
        OPC_DS_DEVICE = 2
    }

    /// <summary>
    /// How a server's item IDs are browsed. The simulated servers have no branches.
    /// </summary>
    public enum OPCBROWSETYPE
    {
        OPC_FLAT = 3
    }

    /// <summary>
    /// Access rights filter of a browse; its default value filters nothing.
    /// </summary>
    public enum OPCACCESSRIGHTS
    {
    }
}
