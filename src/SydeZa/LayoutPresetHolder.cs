/*
 * Serializable layout presets: each named layout pairs node UUIDs with offset matrices and lists
 * hidden entries.
 */
using System;
using UnityEngine;

namespace SydeZa
{
	[Serializable]
	public class LayoutPreset
	{
		public string LayoutName;
		public string[] NodeUUIDs;
		public Matrix44[] OffsetMatrices;
		public string[] InvisibleList;
	}
	
	[Serializable]
	public class LayoutPresetHolder : MonoBehaviour
	{
		public LayoutPreset[] layoutPreset;
	}
}
