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
            Assert.Equal("", FingerPrint.GetReturnCodeErrorMsg((FingerPrint.FingerPrintReturnCode)(-7)));
        }
    }
}
