/*
 * A serializable pair of floats that converts implicitly from Unity's Vector2 and back through the
 * vector2 property, keeping X and Y unchanged.
 */
using System;
using UnityEngine;

namespace SydeZa
{
	[System.Serializable]
	public struct Float2
	{
		public float	X;
		public float	Y;

		public Float2(float x, float y)
		{
			this.X	= x;
			this.Y	= y;
		}

		static Float2 _zero = new Float2(0, 0);
		public static Float2 Zero { get { return Float2._zero; } }

		public Vector2 vector2
		{
			get
			{
				return new Vector2(this.X, this.Y);
			}
		}

		public static implicit operator Float2(Vector2 v)
		{
			return new Float2(v.x, v.y);
		}
	}
}
