// Stand-in for the DSI USB camera's device library (namespace Dsi), not the real driver: a plain
// simulated camera with the types and members Valvinex's DSI driver and its settings dialog call.
// One camera, "DSI0", is found. Its EEPROM starts erased and keeps what is written while the
// process runs; frames are computed from the exposure, gain and offset set on it.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Dsi
{
    public enum DsiBusSpeeds { BulkUsb11, BulkUsb20 }
    public enum DsiReadoutSpeed { Normal, Fast }
    public enum DsiReadoutMode { Normal, VdOnly }
    public enum DsiVddMode { Normal, Disabled }
    public enum DsiFlushMode { Normal }
    public enum DsiAdRegister { DsiAdConfiguration, PRS }
    public enum DsiDeviceError { NotOpen, ReadFailed, UsbGetDataIoctlFailed }

    public delegate void DsiDeviceNotifyBool(DsiDevice sender, bool val);

    public class DsiDeviceException : Exception
    {
        public readonly DsiDeviceError Error;

        public DsiDeviceException(DsiDeviceError error) : base("DSI device error: " + error)
        {
            Error = error;
        }
    }

    public static class Util
    {
        public static string[] GetDeviceNames()
        {
            return new string[] { "DSI0" };
        }
    }

    /// <summary>
    /// The simulated camera. Each row of a frame is RawWidth 16-bit pixels; the image window of
    /// ImgWidth x ImgHeight starts ImgOffsetY rows and ImgOffsetX pixels in. A colour sensor puts
    /// a 2x2 CMYG mosaic over the scene (cyan, yellow on even rows; green, magenta on odd rows).
    /// </summary>
    public class DsiDevice : IDisposable
    {
        private const int eepromSize = 64;
        private static readonly Dictionary<string, byte[]> eeproms = new Dictionary<string, byte[]>();

        private readonly string name;
        private readonly uint[] adRegisters = new uint[2];
        private readonly Random noise = new Random(1);
        private IntPtr frame = IntPtr.Zero;
        private int frameBytes;
        private volatile bool abortRequested;

        public event DsiDeviceNotifyBool NotifyAbortable;
        public event DsiDeviceNotifyBool NotifyExposing;
        public event DsiDeviceNotifyBool NotifyRemoved;

        public DsiDevice(string deviceName, bool reset)
        {
            name = deviceName;
            lock (eeproms)
            {
                if (!eeproms.ContainsKey(name))
                {
                    byte[] erased = new byte[eepromSize];
                    for (int i = 0; i < eepromSize; i++) erased[i] = 0xFF;
                    eeproms[name] = erased;
                }
            }
            RawWidth = 537;
            RawHeightEven = 253;
            RawHeightOdd = 252;
            RowCountEven = 253;
            RowCountOdd = 252;
            RawBpp = 2;
            ImgWidth = 508;
            ImgHeight = 488;
            ImgOffsetX = 23;
            ImgOffsetY = 13;
            Offset = 0;
            Gain = 0;
        }

        public bool DeviceReady { get; private set; }
        public int FirmwareVersion { get { return 0x104; } }
        public DsiBusSpeeds BusSpeed { get { return DsiBusSpeeds.BulkUsb20; } }
        public double Temp { get { return 15.0; } }

        public uint Gain { get; set; }
        /// <summary>Signed offset: 0..255 as is, 256 + n for -n.</summary>
        public uint Offset { get; set; }
        /// <summary>Exposure in 0.1 ms.</summary>
        public uint ExposureTime { get; set; }
        public DsiReadoutSpeed ReadoutSpeed { get; set; }
        public ushort NormalModeReadoutDelay { get; set; }
        public DsiReadoutMode ReadoutMode { get; set; }
        public DsiVddMode VddMode { get; set; }
        public DsiFlushMode FlushMode { get; set; }

        public int RawWidth { get; set; }
        public int RawHeightEven { get; set; }
        public int RawHeightOdd { get; set; }
        public ushort RowCountEven { get; set; }
        public ushort RowCountOdd { get; set; }
        public int RawBpp { get; set; }
        public int ImgWidth { get; set; }
        public int ImgHeight { get; set; }
        public int ImgOffsetX { get; set; }
        public int ImgOffsetY { get; set; }

        public void Open()
        {
            DeviceReady = true;
        }

        public void Close()
        {
            DeviceReady = false;
        }

        public void Dispose()
        {
            Close();
            if (frame != IntPtr.Zero)
                Marshal.FreeHGlobal(frame);
            frame = IntPtr.Zero;
        }

        public void ResetDevice()
        {
        }

        public uint GetAdRegister(DsiAdRegister reg)
        {
            return adRegisters[(int)reg];
        }

        public void SetAdRegister(DsiAdRegister reg, uint value)
        {
            adRegisters[(int)reg] = value;
        }

        public byte[] GetEepromData(int offset, int length)
        {
            checkOpen();
            byte[] data = new byte[length];
            lock (eeproms) Array.Copy(eeproms[name], offset, data, 0, length);
            return data;
        }

        public void SetEepromData(byte[] data, int offset)
        {
            checkOpen();
            lock (eeproms) Array.Copy(data, 0, eeproms[name], offset, data.Length);
        }

        public void AbortExposure()
        {
            abortRequested = true;
        }

        /// <summary>
        /// Exposes for ExposureTime and returns the frame: imgBuff holds rawSize bytes, rawWidth
        /// pixels a row; the image is imgWidth x imgHeight, starting at pixel imgStart (its first
        /// row) plus imgPad pixels into each row. msgBuff is empty. Exposures over a second report
        /// NotifyAbortable, and AbortExposure ends them with ReadFailed.
        /// </summary>
        public void GetImage(out IntPtr imgBuff, out IntPtr msgBuff, out int rawSize, out int imgSize,
            out int msgSize, out int rawWidth, out int imgOffset, out int imgWidth, out int imgHeight,
            out int imgStart, out int imgPad)
        {
            checkOpen();
            abortRequested = false;
            double seconds = ExposureTime / 10000.0;
            bool longExposure = seconds > 1;
            if (NotifyExposing != null) NotifyExposing(this, true);
            if (longExposure && NotifyAbortable != null) NotifyAbortable(this, true);
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end && !abortRequested)
                Thread.Sleep(Math.Max(0, Math.Min(20, (int)(end - DateTime.Now).TotalMilliseconds)));
            if (longExposure && NotifyAbortable != null) NotifyAbortable(this, false);
            if (NotifyExposing != null) NotifyExposing(this, false);
            if (abortRequested)
                throw new DsiDeviceException(DsiDeviceError.ReadFailed);

            int rows = RawHeightEven + RawHeightOdd;
            rawSize = RawWidth * rows * 2;
            if (frame == IntPtr.Zero || frameBytes != rawSize)
            {
                if (frame != IntPtr.Zero) Marshal.FreeHGlobal(frame);
                frame = Marshal.AllocHGlobal(rawSize);
                frameBytes = rawSize;
            }
            fillFrame(seconds, rows);
            imgBuff = frame;
            msgBuff = IntPtr.Zero;
            msgSize = 0;
            imgSize = ImgWidth * ImgHeight * 2;
            rawWidth = RawWidth;
            imgOffset = ImgOffsetX;
            imgWidth = ImgWidth;
            imgHeight = ImgHeight;
            imgStart = ImgOffsetY * RawWidth;
            imgPad = ImgOffsetX;
        }

        /// <summary>
        /// Background and a few stars, each a red, green, blue level scaled by exposure and gain,
        /// on a bias set by the offset, with read noise of 10 counts and photon noise of two
        /// electrons a count.
        /// </summary>
        private void fillFrame(double seconds, int rows)
        {
            short[] pix = new short[RawWidth * rows];
            int signedOffset = Offset > 255 ? -(int)(Offset - 256) : (int)Offset;
            double bias = 4000 + 128 * signedOffset;
            double gainFactor = (1 + 3 * Gain / 63.0) * (GetAdRegister(DsiAdRegister.PRS) == 88 ? 2 : 1);
            bool color = isColorSensor();
            double[,] stars = { { 0.3, 0.3, 40000, 1.0, 0.8, 0.6 }, { 0.6, 0.5, 20000, 0.6, 0.8, 1.0 }, { 0.45, 0.75, 10000, 1.0, 1.0, 1.0 } };
            for (int y = 0; y < ImgHeight; y++)
            {
                for (int x = 0; x < ImgWidth; x++)
                {
                    double r = 300, g = 300, b = 300; // sky glow, counts per second
                    for (int s = 0; s < stars.GetLength(0); s++)
                    {
                        double dx = x - stars[s, 0] * ImgWidth;
                        double dy = y - stars[s, 1] * ImgHeight;
                        double f = stars[s, 2] * Math.Exp(-(dx * dx + dy * dy) / 8.0);
                        r += f * stars[s, 3];
                        g += f * stars[s, 4];
                        b += f * stars[s, 5];
                    }
                    double level;
                    if (!color) level = (r + g + b) / 3;
                    else if ((y & 1) == 0) level = (x & 1) == 0 ? (g + b) / 2 : (r + g) / 2;
                    else level = (x & 1) == 0 ? g : (r + b) / 2;
                    double signal = level * seconds * gainFactor;
                    double gauss = Math.Sqrt(-2 * Math.Log(1 - noise.NextDouble())) * Math.Cos(2 * Math.PI * noise.NextDouble());
                    double v = bias + signal + gauss * Math.Sqrt(100 + signal / 2);
                    pix[(y + ImgOffsetY) * RawWidth + x + ImgOffsetX] = (short)(ushort)Math.Max(0, Math.Min(65535, v));
                }
            }
            Marshal.Copy(pix, 0, frame, pix.Length);
        }

        /// <summary>
        /// The sensor type is the text stored at EEPROM byte 8 (length byte, then characters);
        /// only the ICX254AL and ICX429ALL are monochrome.
        /// </summary>
        private bool isColorSensor()
        {
            byte[] e;
            lock (eeproms) e = eeproms[name];
            if (e[8] == 0xFF || e[8] > 19) return true;
            string ccd = System.Text.Encoding.ASCII.GetString(e, 9, e[8]);
            return ccd != "ICX254AL" && ccd != "ICX429ALL";
        }

        private void checkOpen()
        {
            if (!DeviceReady)
                throw new DsiDeviceException(DsiDeviceError.NotOpen);
        }
    }
}
