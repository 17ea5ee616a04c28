/*
 * Serializable material presets: each names materials and stores textures with index arrays, kept
 * on a component.
 */
using System;
using UnityEngine;

namespace SydeZa
{
	[Serializable]
	public class MaterialPreset
	{
		public string PresetName;
		public string[] MaterialNames;
		public UnityEngine.Texture2D[] Textures;
		public int[] TextureIndices;
	}
	
	[Serializable]
	public class MaterialPresetHolder : MonoBehaviour
	{
		public MaterialPreset[] materialPreset;
	}
}
