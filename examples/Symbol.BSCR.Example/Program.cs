/*
 * Builds a BSCR with the configuration-file download on, prints every status message and state
 * change as an indented line under the call that caused it, then calls each operation once and
 * prints what it returns. The order matters: Open comes before the version and download queries,
 * Enable(FP_READER) before the grab, and Disable and Close come last.
 */
using System;
using Symbol.BSCR;

namespace Symbol.BSCR.Example
{
    // Runs every operation of the BSCR class once and prints what comes back.
    class Program
    {
        static void Main()
        {
            BSCR bscr = new BSCR(true, 20);
            // Handlers are attached before Open so the events that Open raises are printed too.
            bscr.StatusUpdated += (s, e) => Console.WriteLine("  status: " + e.Message);
            bscr.BSCRStateChanged += (s, e) => Console.WriteLine("  BSCR state: " + e.State);
            bscr.FingerPrintStateChanged += (s, e) => Console.WriteLine("  fingerprint state: " + e.State);
            bscr.SmartCardReady += (s, e) => Console.WriteLine("  SmartCardReady");

            Console.WriteLine("Open(true): " + bscr.Open(true));
            Console.WriteLine("GetBSCRState: " + bscr.GetBSCRState());

            // Ref arguments must be assigned before the call; GetVersionInfo writes the results
            // back into them.
            int major = 0, minor = 0;
            string firmwareDate = "", versionText = "";
            Console.WriteLine("GetVersionInfo: " + bscr.GetVersionInfo(ref major, ref minor, ref firmwareDate, ref versionText));
            Console.WriteLine("  version " + versionText + ", firmware date " + firmwareDate);

            Console.WriteLine("DownloadFile: " + bscr.DownloadFile());
            string filename;
            int received, size;
            Console.WriteLine("GetDownloadInfo: " + bscr.GetDownloadInfo(out filename, out received, out size));
            // The filename can carry trailing NUL characters, so they are trimmed before printing.
            Console.WriteLine("  file " + filename.TrimEnd('\0') + ", received " + received + " of " + size + " bytes");

            Console.WriteLine("Enable(FP_READER): " + bscr.Enable(BSCR.Peripheral.FP_READER));
            Console.WriteLine("GetFingerprintState: " + bscr.GetFingerprintState());
            // The grab returns null when no usable image is available, so only whether one came
            // back is printed.
            Console.WriteLine("GrabFingerprintByteArray: " + (bscr.GrabFingerprintByteArray() == null ? "null" : "an image"));

            Console.WriteLine("Enable(SC_READER): " + bscr.Enable(BSCR.Peripheral.SC_READER));

            Console.WriteLine("SetAutoRecover(true, true): " + bscr.SetAutoRecover(true, true));
            Console.WriteLine("TimeoutSecs: " + bscr.TimeoutSecs);
            Console.WriteLine("Disable: " + bscr.Disable());
            Console.WriteLine("Close: " + bscr.Close());
            Console.WriteLine("GetBSCRState: " + bscr.GetBSCRState());
        }
    }
}
