/*
 * Holds the data SkeletonNode.Create builds one node from: names, parent name, label, bone length,
 * Euler rotation in degrees, translation and node type. The constructors chain, so parent defaults
 * to null, length to 1 and scaling to One.
 */
using UnityEngine;

namespace SydeZa
{
	public class SkeletonData
	{
		public string		Name;
		public string		NameMirror;
		public string		ParentName;
		public string		TailNodeName;
		public string		NameJP;

		public float		Length;
		public Float3		Scaling;
		public Float3		Rotation;
		public Float3		Translation;

		public ENodeType	NodeType;

		public SkeletonData(string name, string nameMirror, string nameJP,
							float rotx, float roty, float rotz,
							float posx, float posy, float posz, ENodeType type)
		{
			Name = name;
			NameMirror = nameMirror;
			ParentName = null;
			NameJP = nameJP;
			Length = 1;
			Scaling = Float3.One;
			Rotation.X = rotx;
			Rotation.Y = roty;
			Rotation.Z = rotz;
			Translation.X = posx;
			Translation.Y = posy;
			Translation.Z = posz;
			NodeType = type;
		}

		public SkeletonData(string name, string nameMirror, string parent, string nameJP,
							float rotx, float roty, float rotz,
							float posx, float posy, float posz, ENodeType type)
		: this(name,nameMirror,nameJP,rotx,roty,rotz,posx,posy,posz,type)
		{
			ParentName = parent;
		}
		public SkeletonData(string name, string nameMirror, string parent, string nameJP,
							float length,
							float rotx, float roty, float rotz,
							float posx, float posy, float posz, ENodeType type)
		: this(name,nameMirror,parent,nameJP,rotx,roty,rotz,posx,posy,posz,type)
		{
			Length = length;
		}

		public string NameLanguage
		{
			get
			{
				return Name;
			}
		}

		public SkeletonData Clone()
		{
			// Goes through the longest constructor, so the copy always has Scaling One and a null
			// TailNodeName.
			return new SkeletonData(Name, NameMirror, ParentName, NameJP,
									Length,
									Rotation.X, Rotation.Y, Rotation.Z, 
									Translation.X, Translation.Y,Translation.Z, NodeType);
		}
	}
}
