/*
 * Test fixture: the constructor resets the tci.dll hooks (authentication refused, sensor present,
 * no finger), creates a BSCR with the given download flag, closes it, and only then attaches
 * recorders. Because the recorders are attached after Close, the lists start empty. Dispose closes
 * the BSCR again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Symbol.BSCR.Tests
{
    // A BSCR on a freshly closed sled, with every event it raises recorded,
    // and the calls that only tests make to the tci.dll and coredll.dll stand-ins.
    public class Sled : IDisposable
    {
        /// <summary>
        /// The grab image size is taken from the TCS2C window limits; FingerImage and the bitmap
        /// checks both use it.
        /// </summary>
        public const int Width = (int)FingerPrint.MAX_WINDOW_SIZE.XMAX.TCS2C;
        public const int Height = (int)FingerPrint.MAX_WINDOW_SIZE.YMAX.TCS2C;

        [DllImport("tci.dll")]
        public static extern void TEST_AcceptAuthentication(int accept);
        [DllImport("tci.dll")]
        public static extern void TEST_SetSensorPresent(int present);
        [DllImport("tci.dll")]
        public static extern void TEST_LayFinger(byte[] image);
        [DllImport("coredll.dll")]
        public static extern int TEST_LiveSections();

        public readonly BSCR Bscr;
        public readonly List<BSCR.State> States = new List<BSCR.State>();
        public readonly List<BSCR.FingerPrintState> FingerPrintStates = new List<BSCR.FingerPrintState>();
        public readonly List<string> Messages = new List<string>();
        public int SmartCardReadyCount;

        public Sled(bool fDownload = false)
        {
            // The hooks are static calls that are not tied to any Sled, so every constructor sets
            // them back to the same starting point.
            TEST_AcceptAuthentication(0);
            TEST_SetSensorPresent(1);
            TEST_LayFinger(null);
            Bscr = new BSCR(fDownload, 20);
            Bscr.Close();
            Bscr.BSCRStateChanged += (s, e) => States.Add(e.State);
            Bscr.FingerPrintStateChanged += (s, e) => FingerPrintStates.Add(e.State);
            Bscr.StatusUpdated += (s, e) => Messages.Add(e.Message);
            Bscr.SmartCardReady += (s, e) => SmartCardReadyCount++;
        }

        public static byte[] FingerImage()
        {
            byte[] image = new byte[Width * Height];
            for (int i = 0; i < image.Length; i++)
            {
                // Gives a varied pattern that stays below 251, so the byte cast never wraps; for
                // example, i = 9 gives 279 % 251 = 28.
                image[i] = (byte)(i * 31 % 251);
            }
            return image;
        }

        public bool Said(string text)
        {
            // Substring match, so a message only has to contain the text.
            return Messages.Exists(m => m.Contains(text));
        }

        public void Dispose()
        {
            Bscr.Close();
        }
    }
}
