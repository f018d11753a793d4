/*
 * xUnit tests that drive each BSCR operation through a Sled, which records every event the BSCR
 * raises. Each test makes a fresh Sled in a using block, so Dispose closes the BSCR even when an
 * assertion fails. The tci.dll test hooks (authentication, finger) are set before Open and Enable,
 * because the reader consults them while it starts. The last test uses a real Form on its own
 * thread instead, to check that events are delivered on that form's thread.
 */
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Symbol.BSCR.Tests
{
    // One test for each operation that the BSCR class offers.
    public class BSCRTests
    {
        [Fact]
        public void OpenAndClose()
        {
            using (var sled = new Sled())
            {
                Assert.Equal(BSCR.Status.S_SUCCESS, sled.Bscr.Open(false));
                // The sequence is compared exactly, so an extra, missing or reordered state change
                // fails the test.
                Assert.Equal(new[] { BSCR.State.OPENING, BSCR.State.POWERED_ON, BSCR.State.OPEN }, sled.States.ToArray());
                Assert.Equal(BSCR.State.OPEN, sled.Bscr.GetBSCRState());
                // Said matches substrings, so these texts only have to appear inside some status
                // message.
                Assert.True(sled.Said("Using Native DLL!"));
                Assert.True(sled.Said("Powering on BSCR."));

                Assert.Equal(BSCR.Status.S_SUCCESS, sled.Bscr.Close());
                Assert.Equal(BSCR.State.CLOSED, sled.States[sled.States.Count - 1]);
                Assert.Equal(BSCR.State.CLOSED, sled.Bscr.GetBSCRState());
            }
        }

        [Fact]
        public void VersionInfo()
        {
            using (var sled = new Sled())
            {
                sled.Bscr.Open(true);
                int major = 0, minor = 0;
                string firmwareDate = null, versionText = null;
                Assert.Equal(BSCR.Status.S_SUCCESS, sled.Bscr.GetVersionInfo(ref major, ref minor, ref firmwareDate, ref versionText));
                // The text form is the two numbers joined by a dot; for example, major 1 and minor
                // 2 must give "1.2".
                Assert.Equal(major + "." + minor, versionText);
                // Trimming NULs first means a buffer holding only padding still counts as empty.
                Assert.NotEqual("", firmwareDate.TrimEnd('\0'));
            }
        }

        [Fact]
        public void CalibrationDownload()
        {
            // fDownload goes to the BSCR constructor; DownloadConfigFile reflects it, and Open
            // then reports DOWNLOAD_START.
            using (var sled = new Sled(fDownload: true))
            {
                Assert.True(sled.Bscr.DownloadConfigFile);
                sled.Bscr.Open(false);
                Assert.True(sled.Said("DOWNLOAD_START"));

                Assert.Equal(BSCR.Status.S_SUCCESS, sled.Bscr.DownloadFile());
                string filename;
                int received, size;
                Assert.Equal(BSCR.Status.S_SUCCESS, sled.Bscr.GetDownloadInfo(out filename, out received, out size));
                Assert.NotEqual("", filename.TrimEnd('\0'));
                Assert.True(size > 0);
                // Received equal to size means the whole file arrived.
                Assert.Equal(size, received);
            }
        }

        [Fact]
        public void FingerprintReaderOpensWhenEnabledAndClosesWithTheSled()
        {
            using (var sled = new Sled())
            {
                // Without accepted authentication, the reader stops at Initialized; ErrorPathTests
                // covers that case.
                Sled.TEST_AcceptAuthentication(1);
                sled.Bscr.Open(false);
                Assert.Equal(BSCR.Status.S_SUCCESS, sled.Bscr.Enable(BSCR.Peripheral.FP_READER));
                Assert.Equal(new[] {
                    BSCR.FingerPrintState.Initializing, BSCR.FingerPrintState.Initialized,
                    BSCR.FingerPrintState.Authenticated, BSCR.FingerPrintState.Opening,
                    BSCR.FingerPrintState.Opened, BSCR.FingerPrintState.Ready }, sled.FingerPrintStates.ToArray());
                Assert.Equal(BSCR.FingerPrintState.Ready, sled.Bscr.GetFingerprintState());

                // Close of the BSCR also takes the fingerprint reader to Closed.
                sled.Bscr.Close();
                Assert.Equal(BSCR.FingerPrintState.Closed, sled.Bscr.GetFingerprintState());
            }
        }

        [Fact]
        public void GrabFingerprint()
        {
            using (var sled = new Sled())
            {
                // The finger is laid before Open and Enable, so the grab after Enable finds it.
                byte[] image = Sled.FingerImage();
                Sled.TEST_AcceptAuthentication(1);
                Sled.TEST_LayFinger(image);
                sled.Bscr.Open(false);
                sled.Bscr.Enable(BSCR.Peripheral.FP_READER);

                Assert.Equal(image, sled.Bscr.GrabFingerprintByteArray());
                using (Bitmap bitmap = sled.Bscr.GrabFingerprintBitmap())
                {
                    Assert.Equal(Sled.Width, bitmap.Width);
                    Assert.Equal(Sled.Height, bitmap.Height);
                    // Samples every 97th pixel in row-major order: index i is column i % Width of
                    // row i / Width, so i = Width + 3 is column 3 of row 1.
                    for (int i = 0; i < image.Length; i += 97)
                    {
                        Color pixel = bitmap.GetPixel(i % Sled.Width, i / Sled.Width);
                        // Each image byte is a gray level, so R, G and B must all equal it.
                        Assert.Equal(new[] { image[i], image[i], image[i] }, new[] { pixel.R, pixel.G, pixel.B });
                    }
                }
                // Once the bitmap is disposed, the count from coredll.dll's TEST_LiveSections must
                // be back to zero.
                Assert.Equal(0, Sled.TEST_LiveSections());
            }
        }

        [Fact]
        public void SmartCardReader()
        {
            using (var sled = new Sled())
            {
                Sled.TEST_AcceptAuthentication(1);
                sled.Bscr.Open(false);
                Assert.Equal(BSCR.Status.S_SUCCESS, sled.Bscr.Enable(BSCR.Peripheral.SC_READER));
                // SmartCardReadyCount accumulates: SC_READER raises the event once and leaves the
                // fingerprint reader Closed, and BOTH_READER then raises it a second time and
                // brings the fingerprint reader to Ready.
                Assert.Equal(1, sled.SmartCardReadyCount);
                Assert.Equal(BSCR.FingerPrintState.Closed, sled.Bscr.GetFingerprintState());

                Assert.Equal(BSCR.Status.S_SUCCESS, sled.Bscr.Enable(BSCR.Peripheral.BOTH_READER));
                Assert.Equal(2, sled.SmartCardReadyCount);
                Assert.Equal(BSCR.FingerPrintState.Ready, sled.Bscr.GetFingerprintState());

                Assert.Equal(BSCR.Status.S_SUCCESS, sled.Bscr.Disable());
                // Unlike Close, Disable leaves the BSCR itself OPEN.
                Assert.Equal(BSCR.State.OPEN, sled.Bscr.GetBSCRState());
            }
        }

        [Fact]
        public void EventsReachTheCallersFormThread()
        {
            var form = new Form();
            var shown = new ManualResetEvent(false);
            var opened = new ManualResetEvent(false);
            int formThread = 0, handlerThread = 0;
            form.Shown += (s, e) => shown.Set();
            // The form's message loop runs on this separate thread, and formThread records that
            // thread's id.
            var ui = new Thread(() => { formThread = Thread.CurrentThread.ManagedThreadId; Application.Run(form); });
            ui.Start();
            // Waits, for at most 10 s, until the form is shown and its loop is running before the
            // BSCR is built on it.
            Assert.True(shown.WaitOne(10000));

            var bscr = new BSCR(form);
            // Closes first so that Open starts from the closed state, as it does in Sled.
            bscr.Close();
            bscr.BSCRStateChanged += (s, e) =>
            {
                if (e.State == BSCR.State.OPEN)
                {
                    handlerThread = Thread.CurrentThread.ManagedThreadId;
                    opened.Set();
                }
            };
            bscr.Open(false);
            // The handler runs on the form's thread, so the test waits for its signal instead of
            // assuming it ran inside Open.
            Assert.True(opened.WaitOne(10000));
            Assert.Equal(formThread, handlerThread);

            bscr.Close();
            // The form belongs to the ui thread, so Close is posted there; closing it ends
            // Application.Run and lets Join return.
            form.BeginInvoke(new MethodInvoker(form.Close));
            ui.Join();
        }
    }
}
