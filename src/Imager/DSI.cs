/*
 * Drives a DSI camera through the Dsi library. InitImager opens the device and reads its identity
 * from the EEPROM: the serial, the CCD part number and the name. It also loads the stored user
 * settings and picks the sensor geometry and color handling from the CCD number. Property setters
 * save values under keys that start with the device Name and push them to the device, and
 * SetDSIModes works out the readout speed, readout mode and VDD mode again whenever the exposure
 * time or a threshold changes. imageThread loops while live: it pulls raw frames into strchImg,
 * applies dark subtraction, color math and processors, and raises each result from one of two
 * alternating display buffers. AbortImaging stops that loop and waits for imagerStatus to become
 * Idle.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Forms;
using System.Threading;

using Dsi;
using Valvinex.Imaging;

namespace Valvinex.Imager
{
    public class DSI : AImager
    {
        public override event StatusHandler OnStatus;
        public override event CCDTempHandler OnCCDTempChange;

        /// <summary>
        /// The EEPROM holds three fields at these byte offsets: the serial at bytes 0–7, the CCD
        /// part number at 8–27 and the name at 28–59. The two string fields start with a length
        /// byte, so each holds one character fewer than its length.
        /// </summary>
        private const int serOffset = 0;
        private const int serLength = 8;
        private const int ccdOffset = serOffset + serLength;
        private const int ccdLength = 20;
        private const int namOffset = ccdOffset + ccdLength;
        private const int namLength = 32;

        /// <summary>
        /// These suffixes are appended to Name to build the settings keys, so cameras with
        /// different stored names keep separate settings.
        /// </summary>
        private const string clrHueStr = "_clrHue";
        private const string clrSatStr = "_clrSat";
        private const string highGainStr = "_highGain";
        private const string exposureTimeStr = "_exposureTime";

        /// <summary>
        /// Gain maps linearly onto the device register as raw = gain * 63 + 0. Gain 1.0 writes 63,
        /// and raw 63 reads back as 1.0.
        /// </summary>
        private const double gainOs = 0;
        private const double gainFac = 63.0;
        /// <summary>
        /// Offset maps value * 510 - 255 to a signed raw value, so 0.0 gives -255, 0.5 gives 0 and
        /// 1.0 gives 255. The Offset property stores negative values in sign-and-magnitude form on
        /// the device.
        /// </summary>
        private const double offsetOs = -255;
        private const double offsetFac = 510.0;

        private const string gainStr = "_Gain";
        private const string offsetStr = "_Offset";
        private const string colorAlgStr = "_colorAlg";
        private const string normReadoutDelayStr = "_normReadoutDelay";
        private const string fastReadoutDelayStr = "_fastReadoutDelay";
        private const string darkTempDeltaStr = "_darkTempDelta";

        private double clrHue = 0;
        private double clrSat = 1;
        private ValvinexImage.mathType colorAlg = ValvinexImage.mathType.ColorNTSC;

        public Dsi.DsiDevice dsi;
        private DSIControlDialog cntlDlg;

        private int normReadoutDelay = 7;
        private int fastReadoutDelay = 2;
        private double darkTempDelta = 5;

        private ulong serialNum = 0;
        private double expLimFlushMode = .5;

        /// <summary>
        /// These are the two display buffers that imageThread alternates between, and
        /// currentImageIdx names the one filled last. The array stays null until the first frame
        /// arrives, so reading CurrentImage before then throws.
        /// </summary>
        private ValvinexImage[] currentImage;
        private bool highGain;
        private int colorBalNextImageCnt;
        /// <summary>
        /// InitImager sets this from the bus speed. When it is true, SetDSIModes forces normal
        /// readout with a delay of 20.
        /// </summary>
        private bool USB1 = false;
        private int chipNum;
        private int satCount = 0;
        private string cCDNumber;
        /// <summary>
        /// These thresholds are compared with exposureTime in SetDSIModes and ReadoutDelay. An
        /// exposure below a threshold selects the first of that threshold's two modes.
        /// </summary>
        private double expLimReadoutSpeed;
        private double expLimReadoutMode;
        private double expLimVDDMode;
        /// <summary>
        /// This is the horizontal scale used when filling the display buffers. Any value below .9
        /// turns on resampling, and the ICX429 sensors set it to 1.0.
        /// </summary>
        private double hScale = .7815384615384615;

        private DateTime lastTime = DateTime.Now;

        /// <summary>
        /// Counts consecutive USB transfer failures and is reset by every good frame.
        /// </summary>
        private int tFailCnt = 0;
        /// <summary>
        /// Mirrors the device's NotifyAbortable events. It decides whether an exposure change
        /// restarts imaging and whether AbortImaging calls AbortExposure.
        /// </summary>
        private bool abortable = false;

        private int lastImageIdx;
        private int currentImageIdx;
        /// <summary>
        /// Holds the full-resolution frame converted from raw data. It is kept after capture stops
        /// so that color balance changes can be applied again to the last frame.
        /// </summary>
        private ValvinexImage strchImg;

        public DSI()
        {
            // The constructor only creates the settings store and the dark subtractor; no device
            // is opened until InitImager runs.
            userSettings = new UserSettings();

            expLimReadoutMode = 0.9;
            expLimReadoutSpeed = 0.9;
            expLimVDDMode = 10;

            darkSub = new DarkSub();
        }

        // Allow for graceful exit without uncaughthandler errors
        //
        public override void Dispose()
        {
            CloseImager();
        } // Dispose()


        /// <summary>
        /// Closes and disposes the device and forgets it, so the next InitImager opens it anew.
        /// Errors are shown to the user instead of thrown, so Dispose and disconnect never raise.
        /// </summary>
        private void CloseImager()
        {
            // no DSI connected returns null
            //
            if (dsi != null)
            {
                try
                {
                    dsi.Close();
                    dsi.Dispose();
                }
                catch (System.Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.ToString());
                }
                dsi = null;
            }
        } // CloseImager()

        public override void disconnect()
        {
            CloseImager();
        }

        /// <summary>
        /// Reports the firmware version only while a device is open.
        /// </summary>
        public override string Version
        {
            get
            {
                if (dsi != null)
                {
                    return dsi.FirmwareVersion.ToString();
                }
                else
                {
                    return "No Imager";
                }
            }
        }

        public override ADCtype ADCSelect
        {
            get
            {
                return base.ADCSelect;
            }
            set
            {
                base.ADCSelect = value;
            }
        }

        public override string[] ImagerList()
        {
            return Dsi.Util.GetDeviceNames();
        }

        /// <summary>
        /// The dialog is created once and kept. Later calls only show and focus the same instance,
        /// so it keeps the Name it was given on the first call.
        /// </summary>
        public override void ControlDialog(System.Windows.Forms.Form parent)
        {
            if (cntlDlg == null)
            {
                cntlDlg = new DSIControlDialog();
                cntlDlg.Owner = parent;
                cntlDlg.DsiImager = this;
                cntlDlg.Text = this.Name;
                cntlDlg.Show();
            }
            else
            {
                cntlDlg.Visible = true;
                cntlDlg.Focus();
            }
        }

        public override ValvinexImage CurrentImage
        {
            get
            {
                return currentImage[currentImageIdx];
            }
        }

        /// <summary>
        /// Hue is saved with three decimals and only applied to frames in imageThread for color
        /// sensors; it is not sent to the device.
        /// </summary>
        public double ClrHue
        {
            get
            {
                return clrHue;
            }
            set
            {
                clrHue = value;
                userSettings.SetValue(this.Name + clrHueStr, clrHue.ToString("F3"));
            }
        }

        public double ClrSat
        {
            get
            {
                return clrSat;
            }
            set
            {
                clrSat = value;
                userSettings.SetValue(this.Name + clrSatStr, clrSat.ToString("F3"));
            }
        }

        /// <summary>
        /// The value is saved first and then written to the A/D PRS register. Any error, including
        /// having no open device, is ignored, so the saved value still stands for InitImager to
        /// apply later.
        /// </summary>
        public bool HighGain
        {
            get { return highGain; }
            set
            {
                highGain = value;
                userSettings.SetValue(this.Name + highGainStr, highGain.ToString());
                try
                {
                    if (highGain)
                    {
                        dsi.SetAdRegister(Dsi.DsiAdRegister.PRS, 88);
                    }
                    else
                    {
                        dsi.SetAdRegister(Dsi.DsiAdRegister.PRS, 216);
                    }
                }
                catch (Exception ex) { }
            }
        }


        /// <summary>
        /// The exposure is saved with five decimals and reaches the device through SetDSIModes.
        /// </summary>
        public override double ExposureTime
        {
            get { return exposureTime; }
            set
            {
                exposureTime = value;
                userSettings.SetValue(this.Name + exposureTimeStr, exposureTime.ToString("F5"));

                // When the device reports that it can abort, the running capture is stopped so the
                // new modes apply, and restarted only if it was live before. live is read first
                // because AbortImaging clears it.
                if (abortable)
                {
                    bool restart = live;
                    AbortImaging();
                    SetDSIModes();
                    if (restart)
                    {
                        BeginImaging(true);
                    }
                }
                else
                {
                    SetDSIModes();
                }

                if (cntlDlg != null)
                {
                    cntlDlg.RRLdelay();
                }
            }
        }

        /// <summary>
        /// Reports Timed whenever a device is open and None otherwise. The setter ignores the value
        /// it is given.
        /// </summary>
        public override ExposureType ExposureSetting
        {
            get
            {
                if (dsi != null)
                {
                    exposureSetting = ExposureType.Timed;
                }
                else
                {
                    exposureSetting = ExposureType.None;
                }
                return exposureSetting;
            }
            set
            {
            }
        }


        /// <summary>
        /// Reads the device register and refreshes the cached gain from it. With no device, or when
        /// the read fails, the last cached value is returned.
        /// </summary>
        public override double Gain
        {
            get
            {
                if (dsi != null)
                {
                    try
                    {
                        UInt32 rawGain = (UInt32)dsi.Gain;
                        gain = (rawGain - gainOs) / gainFac;
                    }
                    catch (Exception ex) { }
                }
                return gain;
            }
            set
            {
                gain = value;
                userSettings.SetValue(this.Name + gainStr, gain.ToString("F3"));
                if (dsi != null)
                {
                    try
                    {
                        // The cast truncates, so gain 0.5 gives 31.5, which becomes 31.
                        dsi.Gain = (uint)(gain * gainFac + gainOs);
                    }
                    catch (Exception ex) { }
                }
            }
        }

        public override double Offset
        {
            get
            {
                if (dsi != null)
                {
                    try
                    {
                        // Raw values above 255 are sign-and-magnitude negatives. For example, 383
                        // becomes -(383 - 256) = -127, and then (-127 + 255) / 510 ≈ 0.251.
                        int rawOffset = (int)dsi.Offset;
                        if (rawOffset > byte.MaxValue)
                        {
                            rawOffset = (rawOffset - 256) * -1;
                        }
                        offset = (rawOffset - offsetOs) / offsetFac;
                    }
                    catch (Exception ex) { }
                }
                return offset;
            }
            set
            {
                offset = value;
                userSettings.SetValue(this.Name + offsetStr, offset.ToString("F3"));
                if (dsi != null)
                {
                    try
                    {
                        // Offset 0.25 gives 127.5 - 255 = -127.5, which truncates to -127 and is
                        // stored as 127 + 256 = 383. Non-negative results are written unchanged.
                        int tempOffset = (int)(offset * offsetFac + offsetOs);
                        if (tempOffset < 0)
                            tempOffset = (tempOffset * -1) + 256;
                        dsi.Offset = (uint)tempOffset;
                    }
                    catch (Exception ex) { }
                }
            }
        }


        /// <summary>
        /// While the capture thread runs, this only sets the flag so imageThread balances the next
        /// frame. Otherwise it balances the last frame in strchImg at once and sends it again,
        /// which needs at least one captured frame and an existing myThread.
        /// </summary>
        public override bool ColorBalNextImage
        {
            get { return colorBalNextImage; }
            set
            {
                if (myThread.IsAlive)
                {
                    colorBalNextImage = value;
                    colorBalNextImageCnt = 2;
                }
                else
                {
                    strchImg.ColorBalNextImage = true;
                    strchImg.IsColor = true;
                    strchImg.math(ColorAlg, 0);
                    redGreenScl = strchImg.RedGreenScl;
                    blueGreenScl = strchImg.BlueGreenScl;
                    colorAndSendImage();
                }
            }
        }

        /// <summary>
        /// While capturing, a new scale is only stored, because imageThread applies it to each
        /// frame. When idle with a color sensor, the last frame is recolored and sent again at
        /// once.
        /// </summary>
        public override double RedGreenScl
        {
            get { return redGreenScl; }
            set
            {
                redGreenScl = value;
                if (isColor && !myThread.IsAlive)
                {
                    colorAndSendImage();
                }
            }
        }

        public override double BlueGreenScl
        {
            get { return blueGreenScl; }
            set
            {
                blueGreenScl = value;
                if (isColor && !myThread.IsAlive)
                {
                    colorAndSendImage();
                }
            }
        }

        /// <summary>
        /// Recolors strchImg with the current scales, prepares the current display buffer from it
        /// and fills that buffer by horizontal scaling. It then raises the new-image event. The
        /// buffer index is not flipped, so the event carries the same image object as the last
        /// frame.
        /// </summary>
        private void colorAndSendImage()
        {
            strchImg.RedGreenScl = redGreenScl;
            strchImg.BlueGreenScl = blueGreenScl;
            strchImg.math(ColorAlg, 0);
            currentImage[currentImageIdx].IsColor = strchImg.IsColor;
            currentImage[currentImageIdx].MaxIntensity = strchImg.MaxIntensity;
            currentImage[currentImageIdx].math(ValvinexImage.mathType.Copy, 0);
            strchImg.math(ValvinexImage.mathType.HorzScale, currentImage[currentImageIdx], 0, 0, false, hScale);
            SendOnNewImage(this, new ImageEventArgs(CurrentImage));
        }


        /// <summary>
        /// Opens the named device, or the first one found when the name is "0", and reuses a device
        /// that is already open. It returns ImagerError when no device is present. Any exception
        /// shows a message, closes the device and returns BadConnection.
        /// </summary>
        public override ErrorCode InitImager(string ImagerName)
        {
            try
            {
                if (dsi == null)
                {
                    string[] deviceNames = Dsi.Util.GetDeviceNames();
                    if (deviceNames.Length == 0)
                        return ErrorCode.ImagerError;
                    if (ImagerName == "0")
                    {
                        dsi = new Dsi.DsiDevice(deviceNames[0], false);
                    }
                    else
                    {
                        dsi = new Dsi.DsiDevice(ImagerName, false);
                    }
                    dsi.Open();
                }
                // NotifyAbortable feeds the abortable field. The other two handlers do nothing.
                dsi.NotifyAbortable += new Dsi.DsiDeviceNotifyBool(dsi_NotifyAbortable);
                dsi.NotifyExposing += new Dsi.DsiDeviceNotifyBool(dsi_NotifyExposing);
                dsi.NotifyRemoved += new Dsi.DsiDeviceNotifyBool(dsi_NotifyRemoved);
                // USB1 must be set before getSettings, because the ExposureTime setter called
                // there runs SetDSIModes, which reads it.
                if (dsi.BusSpeed == DsiBusSpeeds.BulkUsb11)
                {
                    USB1 = true;
                }
                else
                {
                    USB1 = false;
                }
                // Settings keys begin with Name, which is read from the EEPROM on first use, so
                // the device must already be open here.
                getSettings();
                imagerStatus = ImagerStatusType.Idle;
                
                // A serial whose eight bytes are all 0xFF reads as ulong.MaxValue. It is replaced
                // with bytes built from the current time and then read back.
                getSerialNum();
                if (serialNum == ulong.MaxValue) // Uninitialized serial number
                {
                    setSerialNum();
                    getSerialNum();
                }
                // A blank CCD field reads as "None". Assigning CCDNumber writes ICX404AK to the
                // EEPROM, so later opens find it.
                getCCDNumber();
                if (cCDNumber == "None")
                    CCDNumber = "ICX404AK";
                
                // ICX254AL is set up as mono and ICX404AK as color. Any other part number leaves
                // isColor as it was.
                if (CCDNumber == "ICX254AL")
                {
                    isColor = false;
                    chipNum = 254;
                }
                else if (CCDNumber == "ICX404AK")
                {
                    isColor = true;
                    chipNum = 404;
                }
                // ICX429 variants override the library's frame geometry before any frame is read,
                // turn off horizontal scaling and force high gain. They also raise the
                // fast-readout threshold to 3600, so exposures below 3600 use fast readout.
                if (CCDNumber.Substring(0, 6) == "ICX429")
                {
                    chipNum = 429;
                    //  initialize new settings first!
                    //    kluge by changing members of dsi object
                    dsi.RawHeightEven = 299;
                    dsi.RawHeightOdd = 298;
                    dsi.RowCountEven = (ushort)dsi.RawHeightEven;
                    dsi.RowCountOdd = (ushort)dsi.RawHeightOdd;
                    dsi.RawWidth = 795;
                    hScale = 1.0;
                    dsi.RawBpp = 2;

                    dsi.ImgHeight = 577;
                    dsi.ImgWidth = 748;
                    dsi.ImgOffsetX = 30; 
                    dsi.ImgOffsetY = 13;

                    expLimVDDMode = 10;

                    // Only ICX429ALL is treated as mono; every other ICX429 name counts as color.
                    if (CCDNumber == "ICX429ALL")
                    {
                        isColor = false;
                    }
                    else
                    {
                        isColor = true;
                    }
                    HighGain = true;
                    ExpLimReadoutSpeed = 3600;
                }
                else
                {
                    //restore high gainsetting
                    HighGain = highGain;
                    // Other sensors get the standard image height and offsets. The high gain
                    // loaded by getSettings was applied to the device just above.
                    dsi.ImgHeight = 488;
                    dsi.ImgOffsetX = 23;
                    dsi.ImgOffsetY = 13;
                }
                return ErrorCode.NoError;
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString());
                CloseImager();
                return ErrorCode.BadConnection;
            }
        }

        public ValvinexImage.mathType ColorAlg
        {
            get
            {
                return colorAlg;
            }

            set
            {
                colorAlg = value;
                // The algorithm is stored as its integer value, and getSettings casts it back.
                userSettings.SetValue(this.Name + colorAlgStr, ((int)value).ToString());
            }
        }

        /// <summary>
        /// The delay is saved and written straight to the device's readout delay, whichever readout
        /// speed is active. SetDSIModes chooses between the two delays on its next call. Errors,
        /// such as having no open device, are ignored after the value is saved.
        /// </summary>
        public int NormReadoutDelay
        {
            get
            {
                return normReadoutDelay;
            }
            set
            {
                try
                {
                    normReadoutDelay = value;
                    userSettings.SetValue(this.Name + normReadoutDelayStr, normReadoutDelay.ToString());
                    dsi.NormalModeReadoutDelay = (ushort)normReadoutDelay;
                }
                catch (System.Exception ex) { }
            }
        }

        /// <summary>
        /// Writes the same device register as NormReadoutDelay. The fast delay differs only in when
        /// SetDSIModes chooses it.
        /// </summary>
        public int FastReadoutDelay
        {
            get
            {
                return fastReadoutDelay;
            }
            set
            {
                try
                {
                    fastReadoutDelay = value;
                    userSettings.SetValue(this.Name + fastReadoutDelayStr, fastReadoutDelay.ToString());
                    dsi.NormalModeReadoutDelay = (ushort)fastReadoutDelay;
                }
                catch (System.Exception ex) { }
            }
        }
        
        /// <summary>
        /// Passed to dark subtraction as MaxTempDiff for each frame.
        /// </summary>
        public double DarkTempDelta
        {
            get
            {
                return darkTempDelta;
            }
            set
            {
                try
                {
                    darkTempDelta = value;
                    userSettings.SetValue(this.Name + darkTempDeltaStr, darkTempDelta.ToString());
                }
                catch (System.Exception ex) { }
            }
        }

        /// <summary>
        /// Routes to the delay SetDSIModes would use for the current exposure. With the default
        /// threshold of 0.9, an exposure of 0.5 uses FastReadoutDelay and 2.0 uses
        /// NormReadoutDelay.
        /// </summary>
        public int ReadoutDelay
        {
            get
            {
                if (exposureTime < expLimReadoutSpeed)
                {
                    return FastReadoutDelay;
                }
                else
                {
                    return NormReadoutDelay;
                }
            }
            set
            {
                if (exposureTime < expLimReadoutSpeed)
                {
                    FastReadoutDelay = value;
                }
                else
                {
                    NormReadoutDelay = value;
                }
            }
        }

        /// <summary>
        /// Loads each setting in its own try, so a missing or unparsable entry falls back to its
        /// default without affecting the rest. Parsed delays, the color algorithm, the dark delta
        /// and high gain go to fields only. Gain, offset, hue, saturation and exposure go through
        /// setters that save them again and push them to the device. Every fallback except high
        /// gain also goes through a setter, so defaults get saved.
        /// </summary>
        private void getSettings()
        {
            try
            {
                // The delays load before ExposureTime below, whose SetDSIModes call writes one of
                // them to the device.
                normReadoutDelay = int.Parse(userSettings.GetValue(this.Name + normReadoutDelayStr));
            }
            catch (System.Exception ex)
            {
                NormReadoutDelay = 5;
            }
            try
            {
                fastReadoutDelay = int.Parse(userSettings.GetValue(this.Name + fastReadoutDelayStr));
            }
            catch (System.Exception ex)
            {
                FastReadoutDelay = 2;
            }
            try
            {
                colorAlg = (ValvinexImage.mathType)int.Parse(userSettings.GetValue(this.Name + colorAlgStr));
            }
            catch (System.Exception ex)
            {
                ColorAlg = ValvinexImage.mathType.ColorNTSC;
            }
            try
            {
                Gain = double.Parse(userSettings.GetValue(this.Name + gainStr));
            }
            catch (System.Exception ex)
            {
                Gain = 1.0;
            }
            try
            {
                Offset = double.Parse(userSettings.GetValue(this.Name + offsetStr));
            }
            catch (System.Exception ex)
            {
                Offset = .5;
            }
            try
            {
                ClrHue = double.Parse(userSettings.GetValue(this.Name + clrHueStr));
            }
            catch (System.Exception ex)
            {
                ClrHue = 0;
            }
            try
            {
                ClrSat = double.Parse(userSettings.GetValue(this.Name + clrSatStr));
            }
            catch (System.Exception ex)
            {
                ClrSat = 1.0;
            }
            try
            {
                double expTime = double.Parse(userSettings.GetValue(this.Name + exposureTimeStr));
                // A stored exposure above 1.0 is capped at 1.0 when the imager starts.
                if (expTime > 1.0)
                {
                    expTime = 1.0;
                }
                ExposureTime = expTime;
            }
            catch (System.Exception ex)
            {
                ExposureTime = .001;
            }
            try
            {
                darkTempDelta = double.Parse(userSettings.GetValue(this.Name + darkTempDeltaStr));
            }
            catch (System.Exception ex)
            {
                this.DarkTempDelta = 5.0;
            }
            try
            {
                // High gain is only recorded here. InitImager applies it through HighGain after
                // choosing the sensor.
                highGain = bool.Parse(userSettings.GetValue(this.Name + highGainStr));
            }
            catch (System.Exception ex)
            {
                highGain = false;
            }
        }


        public override ulong SerialNum
        {
            get
            {
                return serialNum;
            }
        }

        /// <summary>
        /// Assembles the eight bytes little-endian, with byte 0 as the lowest. For example, bytes
        /// 01 02 followed by zeros give 0x0201 = 513. If the EEPROM read throws, serialNum keeps
        /// its earlier value.
        /// </summary>
        private void getSerialNum()
        {
            try
            {
                byte[] serial = dsi.GetEepromData(serOffset, serLength);
                serialNum = 0;
                for (int i = 0; i < serLength; i++)
                {
                    serialNum += ((ulong)(serial[i]) << (i * 8));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a serial from the current time: bytes 0–1 from the milliseconds, then second,
        /// minute, hour, day, month and two-digit year. Write errors are ignored, and InitImager
        /// reads the EEPROM again afterwards.
        /// </summary>
        private void setSerialNum()
        {
            byte[] serial = new byte[serLength];
            DateTime now = DateTime.Now;

            serial[0] = (byte)(now.Millisecond / 256);
            serial[1] = (byte)(now.Millisecond % 256);
            serial[2] = (byte)(now.Second);
            serial[3] = (byte)(now.Minute);
            serial[4] = (byte)(now.Hour);
            serial[5] = (byte)(now.Day);
            serial[6] = (byte)(now.Month);
            serial[7] = (byte)(now.Year % 100);
            try
            {
                dsi.SetEepromData(serial, serOffset);
            }
            catch
            {
            }
        }

        public override string Name
        {
            get
            {
                // The name is read from the EEPROM only while the cached name is empty and the
                // device is ready. After that the cached value is returned without touching the
                // device.
                if (string.IsNullOrEmpty(name) && dsi != null && dsi.DeviceReady)

                {
                    name = getString(namOffset, namLength);
                }
                return this.name;
            }
            set
            {
                name = value;
                // Names containing NoName stay in memory only. Other names are written to the
                // EEPROM, cut to 31 characters.
                if (name.IndexOf(NoName) == -1 && dsi != null && dsi.DeviceReady)
                {
                    setString(name, namOffset, namLength);
                }

            }
        }

        public override string CCDNumber
        {
            get
            {
                return cCDNumber;
            }
            // Assigning a CCD number writes it to the EEPROM at once.
            set
            {
                cCDNumber = value;
                setCCDNumber();
            }
        }


        private void getCCDNumber()
        {
            cCDNumber = getString(ccdOffset, ccdLength);
        }


        private void setCCDNumber()
        {
            setString(cCDNumber, ccdOffset, ccdLength);
        }

        /// <summary>
        /// Reads a length-prefixed field: byte 0 is the character count, followed by one byte per
        /// character, so a count of 3 followed by A, B and C gives "ABC". If any of the first three
        /// bytes is 0xFF, the field counts as unset and "None" is returned.
        /// </summary>
        string getString(int offset, int length)
        {
            Char[] snR;
            byte[] snB = dsi.GetEepromData(offset, length);
            if (snB[0] == 0xFF || snB[1] == 0xFF || snB[2] == 0xFF)
            {
                return "None";
            }
            else
            {
                snR = new Char[snB[0]];
                for (int i = 0; i < snB[0]; i++)
                {
                    snR[i] = (Char)(snB[i + 1]);
                }
            }
            return (new string(snR));
        }

        /// <summary>
        /// Cuts the text to length - 1 characters to leave room for the count byte, then writes the
        /// count and the characters, keeping only the low byte of each char. Only the used bytes
        /// are written; older bytes after them stay but fall outside the count that getString
        /// reads.
        /// </summary>
        void setString(String sDat, int offset, int length)
        {
            if (sDat.Length > (length - 1))
                sDat = sDat.Substring(0, (length - 1));
            byte[] snB = new byte[sDat.Length + 1];
            snB[0] = (byte)sDat.Length;
            for (int i = 0; i < sDat.Length; i++)
            {
                snB[i + 1] = (byte)(sDat[i]);
            }
            dsi.SetEepromData(snB, offset);
        }

        public double ExpLimReadoutSpeed
        {
            get
            {
                return expLimReadoutSpeed;
            }
            set
            {
                // Each threshold setter applies the thresholds to the device at once through
                // SetDSIModes.
                expLimReadoutSpeed = value;
                SetDSIModes();
            }
        }

        public double ExpLimReadoutMode
        {
            get
            {
                return expLimReadoutMode;
            }
            set
            {
                expLimReadoutMode = value;
                SetDSIModes();
            }
        }

        public double ExpLimVDDMode
        {
            get
            {
                return expLimVDDMode;
            }
            set
            {
                expLimVDDMode = value;
                SetDSIModes();
            }
        }

        public double ExpLimFlushMode
        {
            get
            {
                return expLimFlushMode;
            }
            set
            {
                expLimFlushMode = value;
                SetDSIModes();
            }
        }

        /// <summary>
        /// Sends the exposure time and sets readout speed, readout mode and VDD mode by comparing
        /// exposureTime with the thresholds. It does nothing when no device is open and ignores
        /// device errors. With the defaults 0.9, 0.9 and 10: 0.5 gives fast readout, Normal mode
        /// and normal VDD; 2.0 gives normal speed, VdOnly and normal VDD; 15 gives normal speed,
        /// VdOnly and VDD disabled.
        /// </summary>
        void SetDSIModes()
        {
            if (dsi != null)
            {
                try
                {
                    // The device receives exposureTime × 10000, rounded, so 0.001 becomes 10 and
                    // 1.5 becomes 15000.
                    dsi.ExposureTime = (UInt32)(Math.Round((exposureTime * 10000), 0));

                    // USB 1.1 always uses normal readout speed, with a delay of 20.
                    if (USB1)
                    {
                        dsi.ReadoutSpeed = DsiReadoutSpeed.Normal;
                        dsi.NormalModeReadoutDelay = 20;
                    }
                    else if (exposureTime < expLimReadoutSpeed)
                    {
                        dsi.ReadoutSpeed = DsiReadoutSpeed.Fast;
                        dsi.NormalModeReadoutDelay = (ushort)fastReadoutDelay;
                    }
                    else
                    {
                        dsi.ReadoutSpeed = DsiReadoutSpeed.Normal;
                        dsi.NormalModeReadoutDelay = (ushort)normReadoutDelay;
                    }

                    if (exposureTime < expLimReadoutMode)
                    {
                        dsi.ReadoutMode = DsiReadoutMode.Normal;
                    }
                    else
                    {
                        dsi.ReadoutMode = DsiReadoutMode.VdOnly;
                    }

                    if (exposureTime < expLimVDDMode)
                    {
                        dsi.VddMode = DsiVddMode.Normal;
                    }
                    else
                    {
                        dsi.VddMode = DsiVddMode.Disabled;
                    }

                    dsi.FlushMode = DsiFlushMode.Normal;

                }
                catch { }
            }
        }


        /// <summary>
        /// Raised from the capture thread after auto balance updates the scales, so handlers run on
        /// that thread.
        /// </summary>
        public delegate void ColorBalHandler();
        public event ColorBalHandler OnColorBalChange;

        /// <summary>
        /// Runs on the capture thread until live is cleared or abort is set. Each pass tries to
        /// fetch one frame and then either raises a new-image event or drops the frame.
        /// </summary>
        protected override void imageThread()
        {
            IntPtr imgBuff;
            IntPtr msgBuff;
            int rawSize;
            int imgSize;
            int msgSize;
            int imgWidth;
            int imgOffset;
            int imgPad;
            int rawWidth;
            int rawHeight;
            int imgStart;

            // Before the first frame of a new run, the buffer about to be filled takes over the
            // stretch limits of the one shown last.
            if (currentImage != null)
            {
                currentImage[(currentImageIdx + 1) % 2].LoStretch = currentImage[currentImageIdx].LoStretch;
                currentImage[(currentImageIdx + 1) % 2].HiStretch = currentImage[currentImageIdx].HiStretch;
            }
            do
            {
                try
                {
                    dsi.GetImage(out imgBuff,
                        out msgBuff,
                        out rawSize,
                        out imgSize,
                        out msgSize,
                        out rawWidth,
                        out imgOffset,
                        out rawHeight,
                        out imgWidth,
                        out imgStart,
                        out imgPad);

                    tFailCnt = 0;

                    // initialize memory for new number of pixels
                    if (currentImage == null)
                    {
                        // The buffers are sized from the first frame: its height divided by
                        // hScale, minus 4 when scaling. For example, a height of 500 with the
                        // default hScale gives 639.76, which becomes 639 and then 635. With hScale
                        // 1.0, a height of 299 stays 299. The stretch is reset to the full 0–65535
                        // range with gamma 1.
                        currentImage = new ValvinexImage[2];
                        int newSiz;

                        newSiz = (int)(rawHeight / hScale);
                        if (hScale < .9)
                        {
                            newSiz -= 4;
                        }
                        currentImage[0] = new ValvinexImage(newSiz, imgWidth, newSiz);
                        currentImage[1] = new ValvinexImage(newSiz, imgWidth, newSiz);
                        lastImageIdx = 0;
                        currentImageIdx = 0;
                        loStretch = 0;
                        hiStretch = 65535;
                        gamma = 1;
                    }
                    else if (currentImageIdx == 0)
                    {
                        // Later frames flip between the two buffers, so filling this frame does
                        // not overwrite the image handed out with the previous event.
                        currentImageIdx = 1;
                    }
                    else
                    {
                        currentImageIdx = 0;
                    }

                    if (strchImg == null)
                    {
                        strchImg = new ValvinexImage(rawHeight, imgWidth, rawHeight);
                    }

                    // m1 starts as the full-resolution frame, and the processors below may replace
                    // it because they receive it by ref.
                    ValvinexImage m1 = strchImg;
                    m1.MaxIntensity = UInt16.MaxValue;
                    m1.ConvFromDSI(imgBuff, msgBuff, rawSize, rawWidth, imgStart, imgPad, isColor);

                    double t1;
                    t1 = dsi.Temp;
                    // The temperature is always kept; the event is raised only when it changes
                    // and a handler is attached.
                    if (t1 != CCDtemp && OnCCDTempChange != null)
                    {
                      CCDtemp = t1;
                      OnCCDTempChange(this, t1);
                    }
                    CCDtemp = t1;

                    // The stats record the exposure, a single-frame stack and the sensor
                    // temperature. Color sensors are labelled with a CMYG mosaic.
                    m1.theStats.Exposure = exposureTime;
                    m1.theStats.numStacked = 1;
                    m1.theStats.temperature = CCDtemp;
                    if (isColor)
                    {
                      m1.theStats.camera = String.Format("DSI-{0}", Name);
                      m1.theStats.mosaic = "CMYG";
                    }
                    else
                    {
                      m1.theStats.camera = String.Format("DSI Pro-{0}", Name);
                      m1.theStats.mosaic = "NONE";
                    }
                    // When no matching dark is found for this name and temperature, dark
                    // subtraction is switched off until something enables it again.
                    if (darkSubEnabled)
                    {
                      darkSub.ImagerTemp = CCDtemp;
                      darkSub.ImagerName = Name;
                      darkSub.MaxTempDiff = darkTempDelta;
                      darkSub.ProcessImage(ref m1, null);
                      if (!darkSub.DarkFound)
                      {
                        darkSubEnabled = false;
                      }
                    }

                    if (isColor)
                    {
                      m1.ClrHue = clrHue;
                      m1.ClrSat = clrSat;
                      // Auto balance runs the color algorithm twice with the balance flag set,
                      // takes the scales it computed and notifies listeners. It then clears the
                      // flag, so only one frame is balanced.
                      if (colorBalNextImage)
                      {
                        m1.ColorBalNextImage = true;
                        m1.IsColor = true;
                        m1.math(ColorAlg, 0);
                        m1.math(ColorAlg, 0);
                        redGreenScl = m1.RedGreenScl;
                        blueGreenScl = m1.BlueGreenScl;
                        if (this.OnColorBalChange != null)
                          OnColorBalChange();
                        colorBalNextImage = false;
                      }
                      else
                      {
                        // Without a balance request, the stored scales are applied.
                        m1.RedGreenScl = redGreenScl;
                        m1.BlueGreenScl = blueGreenScl;

                        m1.math(ColorAlg, 0);
                      }
                    }

                    m1.LoStretch = loStretch;
                    m1.HiStretch = hiStretch;
                    // Raw processors run under lock(this) before scaling. A processor that sets
                    // the image to null stops the rest of the chain, and the frame is dropped.
                    if (TheRawImageProcessorList != null && !abort)
                    {
                      lock (this)
                      {
                        foreach (IImageProcessable i in TheRawImageProcessorList)
                        {
                          i.ProcessImage(ref m1, null);
                          if (m1 == null)
                            break;
                        }
                      }
                      // continue jumps to the loop condition and skips Sleep(0), so a dropped
                      // frame still ends the loop once live is cleared.
                      if (m1 == null)
                        continue;
                    }

                    // From here m1 is the display buffer. It takes the frame's stats and the
                    // current stretch, gamma and auto-stretch settings, and copies the color flag
                    // and intensity limit from strchImg.
                    currentImage[currentImageIdx].theStats = m1.theStats;
                    m1 = currentImage[currentImageIdx];
                    m1.theStats.mosaic = "NONE";
                    m1.LoStretch = loStretch;
                    m1.HiStretch = hiStretch;
                    m1.Gamma = gamma;
                    m1.AutoStretch = AutoStretch;
                    m1.AutoStretchVal = AutoStretchVal;
                    m1.IsColor = strchImg.IsColor;
                    m1.MaxIntensity = strchImg.MaxIntensity;
                    m1.math(ValvinexImage.mathType.Copy, 0);
                    // Sensors with hScale below .9 are resampled horizontally into the buffer; all
                    // others are copied as they are.
                    if (hScale < .9)
                    {
                      strchImg.math(ValvinexImage.mathType.HorzScale, m1, 0, 0, false, hScale);
                    }
                    else
                    {
                      m1.math(ValvinexImage.mathType.Copy, strchImg, 0, 0);
                    }
                    // Mono clears the color flag of the display buffer only, not of strchImg.
                    if (Mono)
                    {
                      m1.IsColor = false;
                    }
                    if (TheImageProcessorList != null && !abort)
                    {
                      lock (this)
                      {
                        foreach (IImageProcessable i in TheImageProcessorList)
                        {
                          i.ProcessImage(ref m1, null);
                          if (m1 == null)
                            break;
                        }
                      }
                    }

                    // A frame finished after an abort request is not sent.
                    if (!abort)
                    {
                      SendOnNewImage(this, new ImageEventArgs(m1));
                    }
                }
                catch (Dsi.DsiDeviceException ex)
                {
                    // A failed USB transfer resets the device and adds to the count. The
                    // post-increment compares the old count, so the message appears when a failure
                    // finds 5 already counted, and then the count starts over. Because a good
                    // frame resets the count, only consecutive failures add up.
                    if (ex.Error == Dsi.DsiDeviceError.UsbGetDataIoctlFailed)
                    {
                        dsi.ResetDevice();
                        if (tFailCnt++ > 4)
                        {
                            tFailCnt = 0;
                            System.Windows.Forms.MessageBox.Show("5 images failed xfer, disconnect all other " +
                                "USB 1.1 devices or switch to USB 2", "Image xfer failed");
                        }
                    }
                    else if (ex.Error == Dsi.DsiDeviceError.ReadFailed)
                    {
                    }
                    else
                    {
                        // Any other device error is shown and ends the loop after this pass. Read
                        // failures are skipped silently and the loop keeps going.
                        System.Windows.Forms.MessageBox.Show(ex.Message, "DSI Error");
                        live = false;
                    }
                }
                System.Threading.Thread.Sleep(0);
            }
            while (live && !abort);
            // Clearing abort and live and setting Idle is what AbortImaging waits for. Status
            // becomes Idle only after the last pass has finished.
            abort = false;
            live = false;
            imagerStatus = ImagerStatusType.Idle;
        }

        void dsi_NotifyAbortable(DsiDevice sender, bool val)
        {
            abortable = val;
        }

        void dsi_NotifyExposing(DsiDevice sender, bool val)
        {
            // currently not to be used
        }

        void dsi_NotifyRemoved(DsiDevice sender, bool val)
        {
            // currently not to be used
        }

        /// <summary>
        /// Tells the loop to stop and aborts the running exposure if the device allows it. It then
        /// polls every 10 ms, up to 300 times (about 3 s), for the thread to report Idle. It
        /// returns NoError once the status is Idle and CommandTimeout for any other status,
        /// including when it was not imaging.
        /// </summary>
        public override ErrorCode AbortImaging()
        {
            if (imagerStatus == ImagerStatusType.Imaging) // If still imaging need to wait for thread to be finished
            {
                int i = 300;

                live = false;
                abort = true;
                if (abortable)
                {
                    dsi.AbortExposure();
                }
                while (i > 0 && imagerStatus != ImagerStatusType.Idle)
                {
                    Thread.Sleep(10);
                    i--;
                }
            }
            if (imagerStatus == ImagerStatusType.Idle)
            {
                return ErrorCode.NoError;
            }
            else
            {
                return ErrorCode.CommandTimeout;
            }
        }

        public override bool Abortable
        {
            get
            {
                return abortable;
            }
        }
    }
}
