using System.Runtime.InteropServices;

namespace Syrofen.SCADA.Domain
{
    /// <summary>
    /// Maps the qualities and data types of OPC DA onto those of the SCADA domain.
    /// </summary>
    public class ScadaSupportLibrary
    {
        private const short OPCQualityMask = 0xC0;
        private const short OPCQualityGood = 0xC0;
        private const short OPCQualityUncertain = 0x40;

        private ScadaSupportLibrary()
        { }

        /// <summary>
        /// The quality of an OPC DA quality word, from its two quality bits.
        /// </summary>
        public static SignalValueQuality SignalValueQualityFrom(short opcQuality)
        {
            switch (opcQuality & OPCQualityMask)
            {
                case OPCQualityGood:
                    return SignalValueQuality.Good;
                case OPCQualityUncertain:
                    return SignalValueQuality.Uncertain;
                default:
                    return SignalValueQuality.Bad;
            }
        }

        /// <summary>
        /// The kind of data of a canonical OPC data type.
        /// </summary>
        public static ColumnDataType GetColumnDataType(VarEnum canonicalDataType)
        {
            switch (canonicalDataType)
            {
                case VarEnum.VT_I1:
                case VarEnum.VT_I2:
                case VarEnum.VT_I4:
                case VarEnum.VT_I8:
                case VarEnum.VT_INT:
                case VarEnum.VT_UI1:
                case VarEnum.VT_UI2:
                case VarEnum.VT_UI4:
                case VarEnum.VT_UI8:
                case VarEnum.VT_UINT:
                case VarEnum.VT_R4:
                case VarEnum.VT_R8:
                case VarEnum.VT_CY:
                case VarEnum.VT_DECIMAL:
                    return ColumnDataType.Number;
                case VarEnum.VT_BSTR:
                    return ColumnDataType.Text;
                case VarEnum.VT_BOOL:
                    return ColumnDataType.TrueFalse;
                case VarEnum.VT_DATE:
                    return ColumnDataType.DateTimeStamp;
                case VarEnum.VT_ARRAY | VarEnum.VT_UI1:
                    return ColumnDataType.ByteArray;
                default:
                    return ColumnDataType.Unknown;
            }
        }
    }
}
