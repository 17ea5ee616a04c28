/*
 * Plain named container for shape positions, normals, their index arrays and optional LaVertex
 * data; nothing is validated.
 */
using UnityEngine;

namespace SydeZa
{
	public class IdxShapeData
	{
		public string Name;
		public int[] PositionIndices;

		public Vector3[] Positions;

		public LaVertex[] LaVertices = null;

		public int[] NormalIndices;

		public Vector3[] Normals;

		public IdxShapeData(string s)
		{
			Name = s;
		}

		public IdxShapeData()
		{
		}
	}
}
