/*
 * Plain data holder grouping a material's name, texture name, color and Material object.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SydeZa
{
    public class CSCUMaterialInfo
    {
        public string    name;
        public string    textureName;
        public Color     color;
        public Material  mtl;
    }
}
