/*
 * A transition exposes its time span through the abstract Range property, which StandardTransition
 * keeps in a plain backing field.
 */
using System;

namespace SydeZa {
	public abstract class Transition
	{
		public abstract TimeRange Range { get; set; }
	}

	public class StandardTransition : Transition
	{
		private TimeRange _range;

		public override TimeRange Range
		{
			get
			{
				return this._range;
			}

			set
			{
				this._range = value;
			}
		}
	}
}
