/*
 * Abstract base for named 3D objects exposing translation, rotation, scaling and a matrix as
 * overridable properties.
 */
using System;

namespace SydeZa
{
	public abstract class La3DObj
	{
		public String Name;
		
		public abstract Float3 Translation { get; set; }
		public abstract Float3 Rotation { get; set; }
		public abstract Float3 Scaling { get; set; }
		
		public abstract Matrix44 Matrix { get; set; }
	}

}
