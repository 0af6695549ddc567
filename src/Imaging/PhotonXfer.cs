/*
 * Runs a photon transfer test on an imager as a frame-driven state machine. InitProcess checks the
 * settings, sets exposure, gain and offset, and shows a prompt; each frame passed to ProcessImage
 * then advances currState. After one discarded frame, the offset is stepped until the histogram
 * minimum lands near 2000. Pairs of flats are then captured at ExpCnt evenly spaced exposures, and
 * each pair is reduced to two means and the deviation of their difference. After the last pair,
 * gain, noise and linearity are fitted from those arrays, judged against the constructor limits,
 * appended to a text log and shown in a pass/fail dialog before processingComplete fires.
 */
using System;
using System.Windows.Forms;
using Valvinex.Imager;  
using System.Text;
using System.IO;

namespace Valvinex.Imaging
{
	public class PhotonXfer:IImageProcessable
	{
        /// <summary>
        /// Final exposure; with ExpCnt it sets the step between pairs in InitProcess.
        /// </summary>
        public double LastExp;
        /// <summary>
        /// Number of flat pairs; InitProcess refuses fewer than 5, which also keeps ExpCnt - 1 away
        /// from zero in the step division.
        /// </summary>
        public int ExpCnt;
        /// <summary>
        /// Pass limits: gain must lie within loGain to hiGain, linearity percent within loLin to
        /// hiLin, and noise in electrons at most hiNoise plus a temperature allowance.
        /// </summary>
        private double loGain, hiGain, hiNoise, loLin, hiLin;
        /// <summary>
        /// When true, InitProcess rejects a CCDTemp of -99; when false on a DSI, high gain is
        /// switched off.
        /// </summary>
        private bool tempSense;
        public AImager Imager;
        private RedisplayImageHandler redisplayImage;
        private ProcessingCompleteHandler processingComplete;
        private AImager.StatusHandler status;

        /// <summary>
        /// Exposure of the pair being captured; starts at 1 or 0.001 and grows by expInc after each
        /// pair.
        /// </summary>
        private double currExp;
        /// <summary>
        /// Progress runs ExposureSettle, FindOffset, then GetFlats and ProcessFlats once per pair,
        /// ProcessPhotonXfer once, then Idle, which ignores further frames.
        /// </summary>
        private enum states { ExposureSettle, FindOffset, GetFlats, ProcessFlats, ProcessPhotonXfer, Idle };
        /// <summary>
        /// flatNum is 0 or 1 within a pair; expNum indexes the pair in the per-exposure arrays.
        /// </summary>
        private int flatNum;
        private int expNum;
        /// <summary>
        /// Two frame buffers allocated on the first flat with that frame's size and overwritten by
        /// every pair.
        /// </summary>
        private ValvinexImage[] flatImage = new ValvinexImage[2] ;
        /// <summary>
        /// Per-pair results indexed by expNum: the mean of each flat and the standard deviation of
        /// flat1 minus flat2.
        /// </summary>
        private double[] flat1Array;        
        private double[] flat2Array;
        private double[] sdF1_F2;
        private double[] avF1_F2;
        private states currState;
        private double expInc;
        private LightPrompt lpOn;
        private LightPrompt lpOff;
        /// <summary>
        /// Selects the offset step divisor: 1200 when true, 600 when false.
        /// </summary>
        private bool hg;
        /// <summary>
        /// Per-pair mean signal, that mean minus the first pair's mean, and half the squared
        /// difference deviation.
        /// </summary>
        private double[] MN;
        private double[] MN_Bias;
        private double[] SD;
        private double Gain;
        private double SigDN;
        private double SigE;
        private double Lin;

        /// <summary>
        /// offset is read back from the imager on each FindOffset frame; oFact scales each step and
        /// starts at 0.01.
        /// </summary>
        private double offset;
        private double targetOffset;
        private double oFact;
        private Histogram histo;

        /// <summary>
        /// Stores the limits and builds both prompts; the imager is not touched until InitProcess.
        /// </summary>
        public PhotonXfer(AImager im,double Last, int cnt,double p_loGain, double p_hiGain, double p_hiNoise,double p_loLin, double p_hiLin, bool temp)
        {
            ExpCnt = cnt;
            Imager = im;
            LastExp = Last;
            loGain = p_loGain;
            hiGain = p_hiGain;
            hiNoise = p_hiNoise;
            loLin = p_loLin;
            hiLin = p_hiLin;
            tempSense = temp;
            lpOn = new LightPrompt(true, Imager.Name);
            lpOff = new LightPrompt(false, Imager.Name);
        }

        /// <summary>
        /// These accessors are Synchronized, so adding or removing a handler locks on this
        /// instance.
        /// </summary>
        public event RedisplayImageHandler OnRedisplay
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                this.redisplayImage += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                this.redisplayImage -= value;
            }
        }

        public event ProcessingCompleteHandler OnProcessComplete
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                this.processingComplete += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                this.processingComplete -= value;
            }
        }         

        public event AImager.StatusHandler OnStatus
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                this.status += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                this.status -= value;
            }
        }        
        

        /// <summary>
        /// Returns 1 without changing state when there is no imager, fewer than 5 exposures, or a
        /// -99 temperature with tempSense set; otherwise resets counters and arrays and returns 0.
        /// </summary>
        public int InitProcess()
        {
            if ( this.Imager == null || ExpCnt <5)
            {
                return 1;
            }
            if (tempSense && Imager.CCDTemp == -99)
            {
                new PassFail(false, "Temperature Sensor Bad", Imager.Name).ShowDialog();
                return 1;
            }
            // LastExp 10 with ExpCnt 10 gives expInc 1, so pairs run at 1, 2 ... 10; LastExp 0.5
            // with ExpCnt 6 gives 0.1, so pairs run at 0.001, 0.101 ... 0.501.
            if (LastExp > 1)
            {
                expInc = (LastExp - 1) / (ExpCnt - 1);
                currExp = 1;
            }
            else
            {
                expInc = LastExp / (ExpCnt-1);
                currExp = 0.001;
            }
            Imager.ExposureTime = currExp;
            flatNum = 0;
            expNum = 0;
            currState = states.ExposureSettle;
            // Arrays are sized per run, so a changed ExpCnt takes effect here.
            flat1Array = new double[ExpCnt];
            flat2Array = new double[ExpCnt];
            sdF1_F2 = new double[ExpCnt];
            avF1_F2 = new double[ExpCnt];
            // Fixed starting gain and offset; FindOffset steps the offset from 0.5.
            Imager.Gain = 1;
            Imager.Offset = 0.5;

            if (!tempSense && (Imager is DSI))
            {
                ((DSI)Imager).HighGain = false;
                hg = false;
            }
            else
                hg = true;

            // The histogram is kept across runs, while oFact is reset so each run gets a full
            // offset search.
            if (histo == null)
            {
                histo = new Histogram();
            }
            oFact = 0.01;
            // This prompt blocks before any frame arrives, so the first pair, which becomes the
            // MN_Bias reference, is taken after it; lpOn is shown only once that pair is
            // processed.
            lpOff.ShowDialog();
            return 0;
        }

		public void ProcessImage(ref ValvinexImage image,ROI roi)
		{
            switch (currState)
            {
                // The first frame is discarded; it only advances the state.
                case states.ExposureSettle:
                    currState = states.FindOffset;
                    break;
                case states.FindOffset:
                    histo.ProcessImage(ref image, null);
                    offset = Imager.Offset;
                    // The accepted band for the histogram minimum is 1000 to 3000; outside it the
                    // offset is stepped and the frame discarded.
                    targetOffset = 2000;
                    if (histo.MinMonoTableValue < targetOffset / 2 || histo.MinMonoTableValue > targetOffset*1.5)
                    {
                        // Stepping stops once offset is 0 or oFact has decayed to 0.005; the frame
                        // that ends the search starts the flats but is not itself stored as one.
                        if (offset != 0 && oFact > 0.005)
                        {
                            // With hg true and a minimum of 500, the step is (2000 - 500) / 1200 *
                            // 0.01 = 0.0125; a minimum above the target gives a negative step,
                            // clamped at 0.
                            offset += (targetOffset - histo.MinMonoTableValue) /(hg?1200:600) * oFact;
                            // oFact shrinks by 0.001 per step so later steps are smaller and the
                            // search ends; a zero minimum leaves it unchanged.
                            if (oFact > 0.005 && histo.MinMonoTableValue != 0)
                                oFact -= 0.001;
                            if (offset < 0)
                                offset = 0;
                            Imager.Offset = offset;
                            if (status != null)
                                status("Adj offset:" + offset.ToString("F3"));
                            break;
                        }
                    }
                    currState = states.GetFlats;
                    if (status != null)
                        status(String.Format("Flat{0} @{1} Sec", flatNum + 1, currExp.ToString("F3")));
                    break;
                case states.GetFlats:
                    // Buffers are sized from the first flat only; later frames must have the same
                    // dimensions.
                    if (flatImage[0] == null)
                    {
                        flatImage[0] = new ValvinexImage(image.Width, image.Height, image.Width);
                        flatImage[1] = new ValvinexImage(image.Width, image.Height, image.Width);
                    }
                    // The frame is copied into the buffer, which is what ProcessFlats reads.
                    flatImage[flatNum].math(ValvinexImage.mathType.Copy, image, 0, 0);
                    flatImage[flatNum].MaxIntensity = image.MaxIntensity;

                        flatImage[flatNum].SaveToFile( String.Format(@"C:\Valvinex Images\PT_{1}Flat{0}.fts",flatNum+1,currExp.ToString("00.00")), ValvinexImage.FileType.FitsRaw, false);

                    flatNum++;
                    // The second flat of a pair goes straight into ProcessFlats in the same call
                    // instead of waiting for another frame.
                    if (flatNum == 2)
                    {
                        currState = states.ProcessFlats;
                        goto case states.ProcessFlats;
                    }
                    if (status != null)
                        status(String.Format("Flat{0} @{1} Sec", flatNum + 1, currExp.ToString("F3")));
                    break;
                case states.ProcessFlats:
                    
                    // Shown once, after the first pair, so every later pair is taken after this
                    // prompt.
                    if(expNum == 0)
                        lpOn.ShowDialog();
                    
                    ValvinexImage.plainType pt;
                    // Raw data is measured when present, otherwise luminance; the same plane is
                    // used for both means and the deviation.
                    if (flatImage[0].hasRaw())
                        pt = ValvinexImage.plainType.raw;
                    else
                        pt = ValvinexImage.plainType.luminance;
                    // Means must be taken before the Sub below, which overwrites flatImage[0] with
                    // flat1 minus flat2.
                    flat1Array[expNum] = flatImage[0].calc(ValvinexImage.calcType.avg,pt);
                    flat2Array[expNum] = flatImage[1].calc(ValvinexImage.calcType.avg, pt);
                    flatImage[0].math(ValvinexImage.mathType.Sub, flatImage[1], 0, 0);
                    if (pt == ValvinexImage.plainType.raw)
                        flatImage[0].SaveToFile(String.Format(@"C:\Valvinex Images\PT_{1}Flat1-2.fts", flatNum + 1, currExp.ToString("00.00")), ValvinexImage.FileType.FitsRaw, false);
                    else
                        flatImage[0].SaveToFile(String.Format(@"C:\Valvinex Images\PT_{1}Flat1-2.fts", flatNum + 1, currExp.ToString("00.00")), ValvinexImage.FileType.Fits, false);
                    // The difference holds the noise of both frames, which is why SD later halves
                    // its square.
                    sdF1_F2[expNum] = flatImage[0].calc(ValvinexImage.calcType.sd,pt);
                    // Reset so the next pair refills the same two buffers.
                    flatNum= 0;
                    expNum++;
                    // After the last pair control falls through to the fit in this same call;
                    // otherwise the exposure steps up and GetFlats waits for the next frame.
                    if (expNum == ExpCnt)
                    {
                        currState = states.ProcessPhotonXfer;
                    }
                    else
                    {
                        currExp += expInc;
                        Imager.ExposureTime = currExp;
                        currState = states.GetFlats;
                        if (status != null)
                            status(String.Format("Flat{0} @{1} Sec", flatNum + 1, currExp.ToString("F3")));
                        break;
                    }
                    goto case states.ProcessPhotonXfer;
                case states.ProcessPhotonXfer:
                    
                    MN = new double[ExpCnt];
                    MN_Bias = new double[ExpCnt];
                    SD = new double[ExpCnt];
                    int j;
                    for (j = 0; j < ExpCnt; j++)
                    {
                        // MN_Bias[0] is zero by construction, and SD turns the difference
                        // deviation into the variance of a single flat.
                        MN[j] = (flat1Array[j] + flat2Array[j]) / 2;
                        MN_Bias[j] = MN[j] - MN[0];
                        SD[j] = Math.Pow(sdF1_F2[j],2)/2;
                    }
                    
                    // Slope of bias-subtracted mean against single-flat variance over pairs 1 to
                    // ExpCnt-1, skipping the zero reference; means 1000, 2000, 3000 against
                    // variances 500, 1000, 1500 give a gain of 2.
                    Gain = Linest(MN_Bias, SD,1,ExpCnt);
                    // Noise in DN comes from the first pair only, as the difference deviation over
                    // root 2; Gain converts it to electrons.
                    SigDN = (sdF1_F2[0]) / Math.Sqrt(2);
                    SigE = Gain * SigDN;
                    // Percent change in slope when the last pair is left out; a gain of 2.0 and a
                    // slope of 1.9 without the last point give 5.
                    Lin = (Gain - Linest(MN_Bias, SD, 1, ExpCnt - 1))/Gain*100;
                    bool allGood;
                    allGood = true;
                    string gainPF;
                    if (Gain >= loGain && Gain <= hiGain)
                        gainPF = "PASS";
                    else
                    {
                        gainPF = "FAIL";
                        allGood = false;
                    }
                    string noisePF;
                    // The noise limit rises 2.1 per degree above 25; a reading of -99 or of 25 or
                    // below adds nothing, so at 30 degrees the limit is hiNoise + 10.5.
                    if (SigE <= hiNoise + (((Imager.CCDTemp!=-99 && Imager.CCDTemp>25)?Imager.CCDTemp:25) - 25) * 2.1)
                        noisePF = "PASS";
                    else
                    {
                        noisePF = "FAIL";
                        allGood = false;
                    }

                    string linPF;
                    if (Lin <= hiLin && Lin >= loLin)
                        linPF = "PASS";
                    else
                    {
                        linPF = "FAIL";
                        allGood = false;
                    }

				    // One comma-separated record per run: both mean lists, the deviation list,
				    // results with verdicts, then serial, temperature, chip, last exposure and
				    // local time.
				    string exportString;
				    exportString = "F1:";
				    for (j = 0; j < ExpCnt; j++)
					    exportString += String.Format(",{0}",flat1Array[j].ToString("F4"));
				    exportString += ",F2:";
                    for (j = 0; j < ExpCnt; j++)
                        exportString += String.Format(",{0}", flat2Array[j].ToString("F4"));
				    exportString += ",SD";
                    for (j = 0; j < ExpCnt; j++)
                        exportString += String.Format(",{0}", sdF1_F2[j].ToString("F4"));
				    exportString +=String.Format(",Gain:,{0},{1},SigDN:,{2},SigE:,{3},{4},Lin:,{5},{6}",Gain.ToString("F2"),gainPF,SigDN.ToString("F2"),SigE.ToString("F4"),noisePF,Lin.ToString("F1"),linPF);
				    exportString +=String.Format(",SN,{0},Temp,{1},Chip,{2},Exp,{3},{4}",Imager.SerialNum.ToString("X"),Imager.CCDTemp.ToString("F1"),Imager.CCDNumber,LastExp.ToString("F2"),DateTime.Now.ToString("g"));
                    exportString += "\r\n";
                    // Appended, so the log accumulates across runs; the stream is closed before
                    // the dialog blocks.
                    using (FileStream file = File.Open(@"C:\Valvinex Images\Photo Xfer.txt", FileMode.Append, FileAccess.Write, FileShare.Read))
                    {
                        byte[] info = new UTF8Encoding(true).GetBytes(exportString);
                        file.Write(info, 0, info.Length);
                    }
                    
                    new PassFail(allGood, String.Format("Gain   = {0} - {1}\nNoise  = {2} - {3}\nLinear = {4} - {5}\n\n{6}", Gain.ToString("F2"), gainPF, SigE.ToString("F2"), noisePF, Lin.ToString("F1"), linPF,Imager.Name), Imager.Name).ShowDialog();

                    
                    // Completion is raised with a null argument; Idle then drops further frames
                    // until InitProcess runs again.
                    if (processingComplete != null)
                        processingComplete(this, null);
                    currState = states.Idle;
                    break;
                case states.Idle:
                    break;
            }
			return ;
		}

        /// <summary>
        /// Fits over the whole array.
        /// </summary>
        double Linest(double[] Y, double[] X)
        {
          return Linest(Y,X,0,Y.Length);
        }

        /// <summary>
        /// Least-squares slope of Y on X over indices start to end-1, with end clamped to the array
        /// length; X 1,2,3 and Y 2,4,6 give means 2 and 4, cross sum 4, X sum 2, slope 2.
        /// </summary>
        double Linest(double[] Y, double[] X, int start, int end)
        {
            double Y_av=0;
            double X_av=0;
            double sumSquareXY=0;
            double sumSquareX=0;
            int j;
            if (end > Y.Length)
                end = Y.Length;
            for (j = start; j < end; j++)
            {
                X_av += X[j];
                Y_av += Y[j];
            }
            X_av = X_av / (end-start);
            Y_av = Y_av / (end-start);
            for (j = start; j < end; j++)
            {
                sumSquareXY += (X[j] - X_av) * (Y[j] - Y_av);
                sumSquareX += (X[j] - X_av) * (X[j] - X_av);
            }
            
            // A single point or a constant X makes this divisor zero, which double division turns
            // into NaN or infinity rather than an exception.
            return sumSquareXY / sumSquareX;
        }

        /// <summary>
        /// Always null, since this processor never hands back an image for display.
        /// </summary>
        public ValvinexImage LastImage
        {
            get { return null; }
        }
	}
}
