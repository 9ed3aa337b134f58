/*
 * Unit tests pin three behaviours of the support library: how a raw OPC quality byte maps to a
 * signal quality, how a COM variant type maps to a column data type, and that each listed text key
 * yields non-blank text. Every test calls static members directly and shares no state, so the
 * tests can run in any order.
 */
using System.Runtime.InteropServices;
using Syrofen.Support.User;
using Xunit;

namespace Syrofen.SCADA.Domain.OPC.Tests
{
    public class ScadaSupportLibraryTests
    {
        [Fact]
        public void QualityComesFromTheTwoQualityBitsOnly()
        {
            Assert.Equal(SignalValueQuality.Good, ScadaSupportLibrary.SignalValueQualityFrom(0xC0));
            // 0xD8 is 1101 1000; its top two bits are 11, as in 0xC0, so it stays Good even though
            // lower bits are set.
            Assert.Equal(SignalValueQuality.Good, ScadaSupportLibrary.SignalValueQualityFrom(0xD8));
            // 0x54 is 0101 0100; its top pair is 01, which gives Uncertain.
            Assert.Equal(SignalValueQuality.Uncertain, ScadaSupportLibrary.SignalValueQualityFrom(0x54));
            Assert.Equal(SignalValueQuality.Bad, ScadaSupportLibrary.SignalValueQualityFrom(0x18));
            // 0x80 has top pair 10, which is not read as Good and so maps to Bad.
            Assert.Equal(SignalValueQuality.Bad, ScadaSupportLibrary.SignalValueQualityFrom(0x80));
        }

        [Fact]
        public void ColumnDataTypeFollowsTheCanonicalType()
        {
            Assert.Equal(ColumnDataType.Number, ScadaSupportLibrary.GetColumnDataType(VarEnum.VT_UI2));
            Assert.Equal(ColumnDataType.Number, ScadaSupportLibrary.GetColumnDataType(VarEnum.VT_R4));
            // Only an array of single bytes is a byte array; an array of doubles, below, falls to
            // Unknown.
            Assert.Equal(ColumnDataType.ByteArray, ScadaSupportLibrary.GetColumnDataType(VarEnum.VT_ARRAY | VarEnum.VT_UI1));
            Assert.Equal(ColumnDataType.Unknown, ScadaSupportLibrary.GetColumnDataType(VarEnum.VT_ARRAY | VarEnum.VT_R8));
            Assert.Equal(ColumnDataType.Unknown, ScadaSupportLibrary.GetColumnDataType(VarEnum.VT_VARIANT));
        }

        [Fact]
        public void EveryTextKeyHasATextForItsArguments()
        {
            string[] keys =
            {
                "OPCValidItemsProducedNullResult", "OPCInvalidOPCTag", "OPCErrorOnAddingSignalToOpcGroup",
                "OPCErrorOnRemovingSignalFromOpcGroup", "OPCErrorWritingSignal", "DCOMConfigurationNotValidForRemoteAccess",
                "OPCFoundationCoreComponentsNotFound", "ReadSignalValues_Problem", "UnhandledColumnDataType",
                "OPCReadSignalValues_Problem", "OPCWriteSignalValue_Problem", "OPCDataSourceConnection_ConnectionFailed",
                "TestConnection_ConnectionPropertiesIncomplete", "OPCConnectionWithoutAsyncWriting"
            };
            foreach (string key in keys)
            {
                // Each key is looked up with three arguments, and the key is the failure message,
                // so a failing assert names the missing key.
                Assert.False(string.IsNullOrWhiteSpace(TextManager.Current[key, "a", "b", "c"]), key);
            }
        }
    }
}
