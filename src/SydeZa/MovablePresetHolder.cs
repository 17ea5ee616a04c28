/*
 * Serializable presets for one node, storing offset matrices and base scales against time indices,
 * kept on a component.
 */
using System;
using UnityEngine;

namespace SydeZa
{
	[Serializable]
	public class MovablePreset
	{
		public string PresetName;
		public string NodeUUID;
		public int[] TimeIndices;
		public Matrix44[] OffsetMatrices;
		public float[] BaseScales;
	}

	[Serializable]
	public class MovablePresetHolder : MonoBehaviour
	{
		public MovablePreset[] movablePreset;
	}
}
