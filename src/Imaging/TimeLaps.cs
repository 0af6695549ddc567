/*
 * Splits a processing pipeline into repeated cycles of imaging for FrameTime and idling for
 * WaitTime, with TotalTime as an optional bound. Each frame passed to ProcessImage advances the
 * state: start arms the first imaging period and imaging reports the time left. Wait nulls the
 * caller's image, and when the wait ends it re-initialises every other processor in the shared
 * list before imaging resumes. End raises OnProcessComplete.
 */
using System;
using System.Collections;
using Valvinex.Imager;


namespace Valvinex.Imaging
{
	public class TimeLaps: IImageProcessable
	{
		#region Events

		public event RedisplayImageHandler OnRedisplay;
		public event ProcessingCompleteHandler OnProcessComplete ;
		public event AImager.StatusHandler OnStatus;
		# endregion
		public enum state{start=0,imaging,wait,end};
		TimeSpan FrameTime, WaitTime,TotalTime;
		ArrayList pList;
		state curState;
		DateTime TotalEndTime, FrameEndTime, WaitEndTime;
		DateTime StartTime;
		ValvinexImage lastImage;

		public TimeLaps(TimeSpan Frame, TimeSpan Wait, TimeSpan Total, ArrayList List)
		{
			FrameTime = Frame;
			WaitTime = Wait;
			TotalTime = Total;
			pList = List;
			this.InitProcess();
		}


		public state CurState
		{//for status purpsoes
			get{return curState;}
		}

		public int InitProcess()
		{

			// DateTime.MinValue marks the no-limit case for the checks in ProcessImage.
			if (TotalTime != new TimeSpan(0,0,0))//if total time is zero, loop forever (well until connection closed)
			{
				TotalEndTime = DateTime.Now + TotalTime; 
			}
			else
			{
				TotalEndTime = DateTime.MinValue;
			}
			curState = state.start;
			StartTime = DateTime.Now;
			return 0;
		}

		public void ProcessImage(ref ValvinexImage image,ROI roi)
		{
			switch (curState)
			{
				case state.start:
				{
					
					FrameEndTime = DateTime.Now + FrameTime;
					curState = state.imaging;
					break;
				}

				case state.imaging:
				{
					if (DateTime.Now>FrameEndTime)
					{
						WaitEndTime = DateTime.Now+WaitTime;
						// The run ends when the next wait would finish past TotalEndTime; e.g.
						// with a 60 min total, a wait that would end at 62 min stops the run
						// instead of starting another cycle.
						if ( (TotalEndTime != DateTime.MinValue)  && (WaitEndTime>TotalEndTime))
						{
							curState = state.end;
						}
						else
							curState = state.wait;
					}
					else
					{
						if (OnStatus!=null)
						{
							TimeSpan frmTime = FrameEndTime-DateTime.Now;
							TimeSpan totalTime;
							if (TotalEndTime == DateTime.MinValue)
								totalTime = DateTime.Now -StartTime;
							else
								totalTime = TotalEndTime-DateTime.Now;
							// The frame time's minutes ignore hours, while the total uses whole
							// TotalMinutes, so 75 minutes shows as 75:00; with no limit, the total
							// shows time elapsed since the start.
							OnStatus(string.Format("Time Laps\nImaging {0}:{1}\nTotal   {2}:{3}",frmTime.Minutes.ToString("00"),frmTime.Seconds.ToString("00"),((int)totalTime.TotalMinutes).ToString("00"),totalTime.Seconds.ToString("00")));
						}
					}
					break;
				}

				case state.wait:
				{
					if (DateTime.Now>WaitEndTime)
					{
						FrameEndTime = DateTime.Now + FrameTime;
						//init all guys other than this one
						foreach (IImageProcessable iip in pList)
						{
							if (!(iip is TimeLaps))
							{
								// A non-zero return from any other processor jumps straight to
								// end, which raises OnProcessComplete on this same call.
								if (iip.InitProcess() != 0)//signals to stop looping
								{
									curState = state.end;
									goto case state.end  ;
								}
							}
						};
						curState = state.imaging;
					}
					else
					{
						image = null;
						if (OnStatus!=null)
						{
							TimeSpan frmTime = WaitEndTime-DateTime.Now;
							TimeSpan totalTime;
							if (TotalEndTime == DateTime.MinValue)
								totalTime = DateTime.Now -StartTime;
							else
								totalTime = TotalEndTime-DateTime.Now;
							OnStatus(string.Format("Time Laps\nWaiting {0}:{1}\nTotal   {2}:{3}",frmTime.Minutes.ToString("00"),frmTime.Seconds.ToString("00"),((int)totalTime.TotalMinutes).ToString("00"),totalTime.Seconds.ToString("00")));
						}
					
					}
					break;
				}
				// The state stays at end, so OnProcessComplete is raised again on every later
				// frame until the caller stops calling.
				case state.end:
				{
					if (OnProcessComplete != null)
						OnProcessComplete(this,null);
					image = null;
					break;
				}
				
				default:
					break;
			}
			// LastImage is null after any wait or end call, since both clear the image first.
			lastImage = image;
		}

		public ValvinexImage LastImage{get{return lastImage;}}
	}
}
