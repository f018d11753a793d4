/*
 * Tests for the failure branches: Enable before Open, a sensor that refuses authentication, an
 * absent sensor, and grabs that find no usable image. Sled's constructor refuses authentication,
 * marks the sensor present and lays no finger, so each test switches on only the condition it
 * needs.
 */
using Xunit;

namespace Symbol.BSCR.Tests
{
    // The checks and error paths beneath those operations.
    public class ErrorPathTests
    {
        [Fact]
        public void EnableBeforeOpenIsNotReady()
        {
            using (var sled = new Sled())
            {
                Sled.TEST_AcceptAuthentication(1);
                // Enable before Open returns E_NOT_READY and raises no state events of either
                // kind.
                Assert.Equal(BSCR.Status.E_NOT_READY, sled.Bscr.Enable(BSCR.Peripheral.FP_READER));
                Assert.Empty(sled.States);
                Assert.Empty(sled.FingerPrintStates);
            }
        }

        [Fact]
        public void UnauthenticatedReaderStaysInitializedAndCannotGrab()
        {
            using (var sled = new Sled())
            {
                // A finger is laid so that the null grabs below come from the reader not being
                // ready, not from a missing finger.
                Sled.TEST_LayFinger(Sled.FingerImage());
                sled.Bscr.Open(false);
                sled.Bscr.Enable(BSCR.Peripheral.FP_READER);
                Assert.Equal(BSCR.FingerPrintState.Initialized, sled.Bscr.GetFingerprintState());
                Assert.True(sled.Said("could not be authenticated. Return code: STERR_NOTAUTHORIZED Return code description: Sensor has not been authentified."));

                // Clearing the log leaves only the messages the two grabs produce.
                sled.Messages.Clear();
                Assert.Null(sled.Bscr.GrabFingerprintByteArray());
                Assert.Null(sled.Bscr.GrabFingerprintBitmap());
                // Each grab, whether as a byte array or as a bitmap, adds the same message once.
                Assert.Equal(new[] { "Unable to grab fingerprint, fingerprint reader not ready.",
                    "Unable to grab fingerprint, fingerprint reader not ready." }, sled.Messages.ToArray());
            }
        }

        [Fact]
        public void MissingSensorGivesUpAfterTheInitTimeout()
        {
            using (var sled = new Sled())
            {
                // A value of 0 must read back as 3000.
                sled.Bscr.FingerPrintInitTimeout = 0;
                Assert.Equal(3000, sled.Bscr.FingerPrintInitTimeout);

                Sled.TEST_SetSensorPresent(0);
                // The timeout is in milliseconds: 1000 appears in the message as "1 seconds".
                sled.Bscr.FingerPrintInitTimeout = 1000;
                sled.Bscr.Open(false);
                sled.Bscr.Enable(BSCR.Peripheral.FP_READER);
                Assert.True(sled.Said("Fingerprint reader was not initialized after 1 seconds. Return code: STERR_NODEVICE"));
                Assert.NotEqual(BSCR.FingerPrintState.Ready, sled.Bscr.GetFingerprintState());
            }
        }

        [Fact]
        public void GrabWithoutFingerOrOfABlankImageIsNull()
        {
            using (var sled = new Sled())
            {
                Sled.TEST_AcceptAuthentication(1);
                sled.Bscr.Open(false);
                sled.Bscr.Enable(BSCR.Peripheral.FP_READER);
                // The Sled laid no finger, so the grab returns null.
                Assert.Null(sled.Bscr.GrabFingerprintByteArray());

                byte[] image = Sled.FingerImage();
                // Changing only the first and last bytes to 80 must make the grab return null.
                image[0] = 80;
                image[image.Length - 1] = 80;
                Sled.TEST_LayFinger(image);
                Assert.Null(sled.Bscr.GrabFingerprintByteArray());
            }
        }
    }
}
