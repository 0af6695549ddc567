/*
 * Captures dark frames across a range of exposure times and saves one averaged frame per exposure.
 * InitProcess sets the imager to timed exposure, gain 1 and the first exposure, remembers the
 * exposure to restore, makes the dark directory and can delete earlier darks. Each later frame
 * passed to ProcessImage advances a state machine: ExposureSettle starts a sum, Acquire adds
 * frames until NumPerExp are summed, then averages, offsets, saves and steps the exposure. Past
 * LastExp the exposure is restored, OnProcessComplete carries the final averaged frame, and the
 * state goes Idle, where frames are ignored.
 */
using System;
using Valvinex.Imager;
using System.IO;

namespace Valvinex.Imaging
{
	public class TakeDarks: IImageProcessable
	{
		public string Name;//a method fo getting the name of the dark
		public event RedisplayImageHandler OnRedisplay;
		public event ProcessingCompleteHandler OnProcessComplete ;
		public event AImager.StatusHandler OnStatus;
		Histogram histo;
		/// <summary>
		/// Lets a list show the dark set by Name when one is given.
		/// </summary>
		public override string ToString()
		{
			if (Name != null)
			{
				return(Name);
			}
			else
			{
				return base.ToString();
			}

		}

		public AImager Imager;
		private double firstExp, lastExp;

		public int NumPerExp;
		private double currExp;
		private double restoreExp;
		private int currNum;
		private int settleCount;
		private ExposureInc expInc;

		private System.DateTime lastTime;
		enum states {findOffset, ExposureSettle ,Acquire,Done,Idle};
		private states currState;
		private ValvinexImage currDarkFrame;
		UserSettings userSettings;
		private double saveRed;
		private double saveBlue;
		bool deleteExisting = false;
		public string ImagerName="";

		private double oFact;

		/// <summary>
		/// Both constructors set the same ExposureInc step and a fresh Histogram; this one takes
		/// the exposure range and frames per exposure, while the other defaults to 1 to 30 with 5
		/// frames.
		/// </summary>
		public TakeDarks(AImager im, double First, double Last, int Num)
		{
			expInc = new ExposureInc();
			expInc.IncVal = .5;
			histo = new Histogram();
			this.Imager = im;
			FirstExp = First;
			LastExp = Last;
			NumPerExp = Num;
		}

		public TakeDarks(AImager im)
		{
			expInc = new ExposureInc();
			expInc.IncVal = .5;
			histo = new Histogram();
			Imager = im;
			FirstExp = 1;
			LastExp = 30;
			NumPerExp = 5;
		}

		public ValvinexImage LastImage{get{return currDarkFrame;}}
		public double FirstExp
		{
			get{return firstExp;}
			set{firstExp = value;}
		}

		public double LastExp
		{
			get{return lastExp;}
			set{lastExp = value;}
		}

		public bool DeleteExisting 
		{
			get
			{return deleteExisting;}
			set
			{deleteExisting = value;}

		}
		public int InitProcess()
		{
			userSettings = new UserSettings();
			currExp = FirstExp;
			// A new run sums into a new frame, so the last run's dark stays as it was handed out.
			currDarkFrame = null;
			currNum = 0;
			settleCount = 0;
			currState = states.ExposureSettle;
			oFact = 1d;
			Imager.ExposureSetting = AImager.ExposureType.Timed;
			// Read before ExposureTime is overwritten so the finished run can put the imager back
			// as it was.
			restoreExp = Imager.ExposureTime ;
			Imager.ExposureTime = FirstExp;
			Imager.Gain = 1;
            lastTime = DateTime.Now;
			sendStatus("Dark Frame :1");
			


			if (!Directory.Exists(userSettings.DarkDir)) 
			{
				Directory.CreateDirectory(userSettings.DarkDir);
			
			}

			if (deleteExisting)
			{
				DirectoryInfo di = new DirectoryInfo(userSettings.DarkDir);
				// The pattern ImagerName + "Dark*" + the Fits3P extension matches the names
				// genFileName builds for this ImagerName.
				FileInfo [] fi = di.GetFiles(string.Format("{0}Dark*{1}",ImagerName,ValvinexImage.FileTypeExt(ValvinexImage.FileType.Fits3P)));

				for (int i=0;i<fi.Length;i++)
				{
					File.Delete(fi[i].FullName);
				}
			}

            lastTime = DateTime.Now;
			
			histo.InitProcess();
			return 0;
		}

		public void ProcessImage(ref ValvinexImage image,ROI roi)
		{
			switch (currState)
			{
				case states.findOffset:
				{
					histo.ProcessImage(ref image,null);
					double newO = Imager.Offset;
					int refVal;
					if (image.MaxIntensity > 256)
						refVal = 2000;
					else
						refVal = 15;
					if ( ((histo.MinMonoTableValue < refVal) || (histo.MinMonoTableValue>refVal*2 ) )  )
					{

                        if (newO != 0 && oFact > .5)
                        {
                            if (histo.MinMonoTableValue == 0)
                            {
                                newO = newO + .1;
                            }
                            else
                                newO = newO + (refVal - histo.MinMonoTableValue) / image.MaxIntensity * oFact;
                            if (oFact > .5 && (histo.MaxMonoTableValue != 0))
                                oFact = oFact - .1;
                            if (newO < 0.0)
                                newO = 0;
                        }
                        else
                        {
                            Imager.ExposureTime = currExp;
                            Imager.RedGreenScl = saveRed;
                            Imager.BlueGreenScl = saveBlue;

                            currState = states.ExposureSettle;
                            lastTime = DateTime.Now;
                            sendStatus("Dark Frame :1");
                            return;
                        }
					}
					else
					{
						Imager.ExposureTime = currExp;
						Imager.RedGreenScl = saveRed;
						Imager.BlueGreenScl = saveBlue;

						currState = states.ExposureSettle;
						lastTime = DateTime.Now;
						sendStatus("Dark Frame :1");
						break;
					}

					Imager.Offset = newO;
					sendStatus("Adj offset:" + newO.ToString("F3"));
					break;
				}
				case states.ExposureSettle:
				{
					//do only one dark frame
					if (settleCount >0)
						settleCount--;
					Imager.ExposureTime = currExp;

					// The copied frame counts as frame 1; with NumPerExp 1 the goto below goes
					// straight to averaging and saving this single frame.
					currNum = 1;
					if (currDarkFrame == null)
						currDarkFrame = new ValvinexImage(image.Width,image.Height,image.Width);
                    currDarkFrame.math(ValvinexImage.mathType.Copy, image, 0, 0);

					currDarkFrame.MaxIntensity = image.MaxIntensity;
					currState = states.Acquire;
                    // Status shows the number of the next frame to arrive, e.g. 2 after the first
                    // copy.
                    sendStatus("Dark Frame :" + (currNum + 1));//remember current num is zero based
					if (currNum != NumPerExp)
						break;
					goto case states.Acquire;
				}
		
				case states.Acquire:
				{
					// With NumPerExp 5, frames 2 to 5 are added here; currNum reaches 5 on the
					// fifth, which then falls through to averaging.
					if (currNum != NumPerExp)//remember current num is zero based
					{
						currDarkFrame.math(ValvinexImage.mathType.Add,image,0,0,true);
						currNum++;
						if (currNum != NumPerExp)
						{
							sendStatus("Dark Frame :" + (currNum+1));//remember current num is zero based
							break;
						}
					}
					// The sum is divided by the frame count to give the mean. A fresh Histogram
					// pass over that mean then supplies MinMonoTableValue, which is subtracted
					// from it.
					currDarkFrame.math(ValvinexImage.mathType.Div,currNum,false);
					histo.InitProcess();
					histo.ProcessImage(ref currDarkFrame,null);
					currDarkFrame.math(ValvinexImage.mathType.Sub,histo.MinMonoTableValue,false);

					// Frame metadata comes from the last raw frame, with numStacked recording how
					// many frames were averaged.
					currDarkFrame.theStats = image.theStats;
					currDarkFrame.theStats.numStacked = currNum;
					string fileName = genFileName();
					currDarkFrame.SaveToFile(fileName,ValvinexImage.FileType.FitsRaw,false);
					sendStatus("Saving :" + Path.GetFileName(fileName));
					double temp = expInc.incExp(currExp);
					// The next exposure is accepted while it lies no more than half a step beyond
					// LastExp, so LastExp itself is covered even when the steps miss it. For
					// example, if the step after 30 were 35, anything up to 32.5 is still taken.
					// The temp != currExp test ends the run when a step gives no change.
					if ( (temp <=  (lastExp + (expInc.incExp(lastExp)-lastExp)/2)  ) && (temp != currExp))
					{
						Imager.ExposureTime = currExp=temp;
						sendStatus("Exposure :" + currExp.ToString("F2"));

						// A new buffer starts the next sum, leaving the frame just saved
						// untouched.
						currDarkFrame = new ValvinexImage(image.Width,image.Height,image.Width);
						currNum = 0;
						settleCount = 0;
						currState = states.ExposureSettle;
						break;
						
					}
					else
					{
						Imager.ExposureTime = restoreExp;
					}

					sendStatus("Dark Frames Done");
					if (OnProcessComplete != null)
						OnProcessComplete(this ,new ImageEventArgs(currDarkFrame));
					currState = states.Idle;
					break;
				}

				default:
					break;
				
			}
		}

		private string genFileName()
		{

			// Names run DarkDir, separator, ImagerName, "Dark", the exposure (e.g. 0002.5_ for
			// 2.5), then the CCD temperature unless it equals -99, then the extension.
			if (Imager.CCDTemp == -99)
				return string.Format("{0}{4}{1}Dark{2}{3}",userSettings.DarkDir,ImagerName,currExp.ToString("0000.0_"),ValvinexImage.FileTypeExt(ValvinexImage.FileType.Fits3P),Path.DirectorySeparatorChar);
			else
				return string.Format("{0}{5}{1}Dark{2}{3}{4}",userSettings.DarkDir,ImagerName,currExp.ToString("0000.0_"),Imager.CCDTemp.ToString("+00.0_"),ValvinexImage.FileTypeExt(ValvinexImage.FileType.Fits3P),Path.DirectorySeparatorChar);
		}
		private void sendStatus(string stat)
		{
			if (OnStatus!= null)
				OnStatus(stat);
		}
	}
}
