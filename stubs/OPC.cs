// Stand-in for the OPC DA client library (no registry serves it and it needs Windows COM/DCOM):
// the return codes of OPC DA, their descriptions and the list of hosts of the simulation.
using System.Collections.Generic;
using System.Linq;

namespace OPC
{
    /// <summary>
    /// The HRESULT codes that the simulated servers return.
    /// </summary>
    public static class HRESULTS
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        public const int OPC_E_INVALIDHANDLE = unchecked((int)0xC0040001);
        public const int OPC_E_BADTYPE = unchecked((int)0xC0040004);
        public const int OPC_E_UNKNOWNITEMID = unchecked((int)0xC0040007);
        public const int CO_E_CLASSSTRING = unchecked((int)0x800401F3);
        public const int RPC_S_SERVER_UNAVAILABLE = unchecked((int)0x800706BA);
        public const int E_ACCESSDENIED = unchecked((int)0x80070005);
        public const int E_INVALIDARG = unchecked((int)0x80070057);
        public const int E_FAIL = unchecked((int)0x80004005);

        public static bool Failed(int hresult)
        {
            return hresult < 0;
        }

        public static bool Succeeded(int hresult)
        {
            return hresult >= 0;
        }
    }

    /// <summary>
    /// Describes the HRESULT codes of HRESULTS.
    /// </summary>
    public static class ErrorDescriptions
    {
        public static string GetErrorDescription(int hresult)
        {
            switch (hresult)
            {
                case HRESULTS.S_OK: return "The operation succeeded.";
                case HRESULTS.S_FALSE: return "The operation failed for some of the items.";
                case HRESULTS.OPC_E_INVALIDHANDLE: return "The handle is not valid.";
                case HRESULTS.OPC_E_BADTYPE: return "The value cannot be converted to the item's data type.";
                case HRESULTS.OPC_E_UNKNOWNITEMID: return "The item ID is not known to the server.";
                case HRESULTS.CO_E_CLASSSTRING: return "The OPC server is not known on this host.";
                case HRESULTS.RPC_S_SERVER_UNAVAILABLE: return "The host cannot be reached.";
                case HRESULTS.E_ACCESSDENIED: return "Access is denied.";
                case HRESULTS.E_INVALIDARG: return "An argument is not valid.";
                case HRESULTS.E_FAIL: return "The operation failed.";
                default: return "Unknown error.";
            }
        }
    }
}

namespace OPC.Common
{
    /// <summary>
    /// Network functions of the stand-in.
    /// </summary>
    public static class ComApi
    {
        /// <summary>
        /// The hosts of the simulation file, this machine left out.
        /// </summary>
        public static IList<string> EnumComputers()
        {
            return OPCDA.NET.Simulation.Hosts.Keys.Where(host => host.Length > 0).ToList();
        }
    }
}
