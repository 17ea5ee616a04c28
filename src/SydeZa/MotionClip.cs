/*
 * Places a motion on the timeline. TimeRange is where the clip sits, MotionRange is the span of
 * the motion's own frames, and GetMotionFrame maps one to the other linearly.
 */
using System.Collections.Generic;

namespace SydeZa
{
	public class MotionClip
	{
#region member
		public string Name;
		public LaMotion	Motion = new LaMotion();
		
		private Transition		_transition;
		
		public TimeRange		TimeRange = new TimeRange();				// タイムレンジ
		public TimeRange		MotionRange = new TimeRange();				// タイムレンジ
		
		public Dictionary<string, string> AdditionalData = new Dictionary<string, string>();
		
#endregion

        #region プロパティ

		public Transition Transition
		{
			get { return _transition; }
			set { _transition = value;}
		}

		public float StartMotionFrame
		{
			get { return MotionRange.Start; }
		}
		
		public float EndMotionFrame
		{
			get { return MotionRange.End; }
		}
		/// <summary>
		/// Frames outside TimeRange clamp to the ends of MotionRange. For example, TimeRange
		/// 100–200 and MotionRange 0–50 map frame 150 to rate 0.5 and motion frame 25.
		/// </summary>
		public float GetMotionFrame(float frame)
		{
			if (frame < this.TimeRange.Start)
			{
				return MotionRange.Start;
			}
			if (frame > this.TimeRange.End)
			{
				return MotionRange.End;
			}
			frame = frame - this.TimeRange.Start;
			
			float	rate = frame / (this.TimeRange.End - this.TimeRange.Start);
			
			return rate * (MotionRange.End - MotionRange.Start) + MotionRange.Start;
		}
		
		#endregion
	}
}
