/*
 * Calls FingerPrint's static tci.dll bindings directly, with no BSCR: the lookup of error text for
 * a return code, and three calls that fill buffers the caller supplies. No Sled is created here,
 * so the sensor is marked present explicitly first.
 */
using System;
using System.Text;
using Xunit;

namespace Symbol.BSCR.Tests
{
    public class FingerPrintTests
    {
        [Fact]
        public void ReturnCodeErrorMsgDescribesKnownCodesOnly()
        {
            Assert.Equal("Sensor has not been authentified.",
                FingerPrint.GetReturnCodeErrorMsg(FingerPrint.FingerPrintReturnCode.STERR_NOTAUTHORIZED));
            // A value outside the known return codes gives an empty string rather than an
            // exception.
            Assert.Equal("", FingerPrint.GetReturnCodeErrorMsg((FingerPrint.FingerPrintReturnCode)(-7)));
        }

        // The header's buffers and structures come back filled from tci.dll.
        [Fact]
        public void ReaderListRevisionAndEntropyComeBackFromTheLibrary()
        {
            Sled.TEST_SetSensorPresent(1);
            var list = new FingerPrint.ReaderListStruct();
            Assert.Equal(FingerPrint.FingerPrintReturnCode.STERR_OK, FingerPrint.STListReaders(ref list));
            Assert.Equal(1, list.totalReadersFound);
            // DeviceString is a NUL-padded char array, so it is trimmed before comparing.
            Assert.Equal("TCS2C", new string(list.reader_entry[0].DeviceString).TrimEnd('\0'));

            char[] revision = new char[16];
            var description = new StringBuilder(64);
            // Passing the StringBuilder's capacity tells the library how much description it may
            // write.
            Assert.Equal(FingerPrint.FingerPrintReturnCode.STERR_OK, FingerPrint.STGetTCIRevision(revision, description, description.Capacity));
            Assert.NotEqual("", new string(revision).TrimEnd('\0'));
            Assert.NotEqual("", description.ToString());

            // STGetEntropy is bracketed by STInitialize and STTerminate.
            FingerPrint.STInitialize(IntPtr.Zero, IntPtr.Zero);
            int size = 0;
            // A size query: an empty buffer gets STERR_BUFFER_TOO_SMALL and the needed size in
            // size, and a second call with a buffer of that size succeeds.
            Assert.Equal(FingerPrint.FingerPrintReturnCode.STERR_BUFFER_TOO_SMALL, FingerPrint.STGetEntropy(new byte[0], ref size));
            byte[] entropy = new byte[size];
            Assert.Equal(FingerPrint.FingerPrintReturnCode.STERR_OK, FingerPrint.STGetEntropy(entropy, ref size));
            Assert.Equal(entropy.Length, size);
            Assert.Contains(entropy, b => b != 0);
            FingerPrint.STTerminate();
        }
    }
}
