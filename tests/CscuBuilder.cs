/*
 * Builds celsysdocument trees of Node values in memory and serialises them, either as binary
 * through XmlTreeBinary.WriteBin or as XML text. Motion builds a whole separate tree, turns it to
 * bytes and returns them. Object and the Camera and Caption entries store those bytes as the value
 * of a Motion child, so each scene file carries its motions inside it. Scene combines every helper
 * into one tree. The caller then passes it to Bytes with a header or to Xml; both only read the
 * tree, so one tree can be written either way.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using SydeZa;
using Node = SydeZa.XmlTreeBinary.Node;

// Builds a small .cscu scene (and its .cmt motions) as the loaders read it: a Scene with labels,
// a texture, a sound, a skinned character with a motion, a BG, a small object, a camera motion
// and a caption.
public static class CscuBuilder
{
	// A 2x2 RGBA image, half of it transparent.
	public static readonly byte[] Png = Convert.FromBase64String(
		"iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAYAAABytg0kAAAAEUlEQVR4nGP4z8AAQg0MMAYAPlkG+8Dk/nsAAAAASUVORK5CYII=");

	public static byte[] Bytes(XmlTreeBinary tree, string header)
	{
		// WriteBin only writes to a path, so the bytes go through a temporary file that is removed
		// once it has been read back.
		string path = Path.GetTempFileName();
		tree.WriteBin(path, header);
		byte[] bytes = File.ReadAllBytes(path);
		File.Delete(path);
		return bytes;
	}

	static XmlTreeBinary Document()
	{
		// Every tree built here, scene or motion, starts from this same root with a version
		// attribute and a Version-Information child.
		XmlTreeBinary tree = new XmlTreeBinary();
		tree.Root = new Node("celsysdocument");
		tree.Root.AddAttribute("version", "1.0.0");
		tree.Root.AddChild("Version-Information").AddChild("Version", "1.0.0");
		return tree;
	}

	static Node Named(Node parent, string element, string attribute, string name)
	{
		Node n = parent.AddChild(element);
		n.AddAttribute(attribute, name);
		return n;
	}

	// A motion file: one clip over frames 0-120 in the given section ("Actor", "General" or
	// "Camera"); fill adds its curves, parameters, nodes and data.
	public static byte[] Motion(string section, Action<Node> fill)
	{
		XmlTreeBinary tree = Document();
		// The clip sits under the section element, one level below the root.
		Node clip = Named(tree.Root.AddChild(section), "ActionNodeClip", "Name", "clip1");
		// All three ranges get the same values: frames 0 to 120 at rate 60.
		foreach (string range in new[] { "TimeClip", "MotionClip", "TimeInfo" })
		{
			Node r = clip.AddChild(range);
			r.AddChild("Start", 0f);
			r.AddChild("End", 120f);
			r.AddChild("Rate", 60f);
		}
		// fill runs after the ranges, so any nodes it adds come after them among the clip's
		// children.
		fill(clip);
		return Bytes(tree, CmtBinFileExporter.headerCmt);
	}

	// A linear curve from value a at frame 0 to b at frame 120.
	public static void Curve(Node parent, string type, string axis, float a, float b)
	{
		Node c = Named(parent, "FCurve", "Type", type);
		// With a null axis, as for FovY, the Axis attribute is left out altogether.
		if (axis != null)
			c.AddAttribute("Axis", axis);
		// There are two keys and both slopes are zero, so with linear interpolation the value at
		// frame 60 of Curve(.., 0, 90) is 45.
		c.AddChild("Frame", new[] { 0f, 120f });
		c.AddChild("Value", new[] { a, b });
		c.AddChild("LeftSlope", new[] { 0f, 0f });
		c.AddChild("RightSlope", new[] { 0f, 0f });
		c.AddChild("Interp", new[] { "Linear", "Linear" });
	}

	static Node Bone(Node parent, string name, Float3 translation)
	{
		Node b = Named(parent, "Bone", "name", name);
		// The UUID is the name plus "-uuid"; the BG's BGRoot attribute in Scene points at
		// "__GroupRoot-uuid" this way.
		b.AddAttribute("UUID", name + "-uuid");
		b.AddChild("Scaling", Float3.One);
		b.AddChild("Rotation", Float3.Zero);
		b.AddChild("Translation", translation);
		return b;
	}

	// A quad of two triangles with one material using the texture; skinned to a bone when given.
	static void Mesh(Node parent, string name, string skinBone, string texture)
	{
		Node mesh = Named(parent, "Mesh", "name", name);
		mesh.AddChild("DrawMatrix", Matrix44.Identity);
		mesh.AddChild("InitialMatrix", Matrix44.Identity);
		Node tri = Named(mesh, "TriangleMesh", "name", name + "Mesh");
		// The quad is 10 by 10 in the XY plane, split into triangles (0,1,2) and (0,2,3), both
		// facing +Z.
		tri.AddChild("Positions", new[] { new Float3(0, 0, 0), new Float3(10, 0, 0), new Float3(10, 10, 0), new Float3(0, 10, 0) });
		tri.AddChild("Normals", Enumerable.Repeat(Float3.UnitZ, 4).ToArray());
		tri.AddChild("UV", new[] { new Float2(0, 0), new Float2(1, 0), new Float2(1, 1), new Float2(0, 1) });
		tri.AddChild("TriangleIndex", new[] { 0, 1, 2, 0, 2, 3 });
		if (skinBone != null)
		{
			// All four vertices are bound to the one named bone at weight 1.
			Node skin = Named(tri.AddChild("Skins"), "Skin", "name", skinBone);
			skin.AddChild("bindmatrix", Matrix44.Identity);
			skin.AddChild("offsetmatrix", Matrix44.Identity);
			skin.AddChild("Index", new[] { 0, 1, 2, 3 });
			skin.AddChild("Weight", new[] { 1f, 1f, 1f, 1f });
		}
		Node material = Named(tri.AddChild("Materials"), "Material", "name", name + "Material");
		material.AddChild("Diffuse", new Float3(1, 0.5f, 0.25f));
		material.AddChild("Alpha", 1f);
		Named(material, "Texture", "name", texture).AddAttribute("type", "Diffuse");
		// Both triangles, polygons 0 and 1, use this single material.
		material.AddChild("PolygonIndex", new[] { 0, 1 });
	}

	// An object (Character, BG, SmallObject) with a group root, two bones, a mesh and a motion.
	static Node Object(Node root, string element, string alias, byte[] motion, string skinBone, string texture)
	{
		Node obj = Named(root, element, "alias", alias);
		obj.AddAttribute("name", alias);
		obj.AddChild("Motion", motion);
		obj.AddChild("BaseProperty").AddChild("BaseScale", 1f);
		// Each Bone call returns the new bone, so the nested calls build the chain __GroupRoot >
		// alias_root > alias_arm, with the arm 10 units up in Y.
		Bone(Bone(Bone(obj, "__GroupRoot", Float3.Zero), alias + "_root", Float3.Zero), alias + "_arm", new Float3(0, 10, 0));
		Mesh(obj, alias + "_body", skinBone, texture);
		return obj;
	}

	// 16-bit mono PCM at 8000 Hz.
	public static byte[] Wav(short[] samples)
	{
		MemoryStream ms = new MemoryStream();
		BinaryWriter w = new BinaryWriter(ms);
		w.Write(Encoding.ASCII.GetBytes("RIFF"));
		// The RIFF size is the file length minus 8: the 36 header bytes after it plus 2 bytes for
		// each sample. With four samples that is 36 + 8 = 44.
		w.Write(36 + samples.Length * 2);
		w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
		// These values form the 16-byte PCM fmt chunk. The fields are format 1, 1 channel and 8000
		// samples per second. The byte rate is 8000 × 1 × 2 = 16000, the block align is 2 bytes
		// and each sample is 16 bits.
		w.Write(16);
		w.Write((short)1);
		w.Write((short)1);
		w.Write(8000);
		w.Write(16000);
		w.Write((short)2);
		w.Write((short)16);
		w.Write(Encoding.ASCII.GetBytes("data"));
		w.Write(samples.Length * 2);
		foreach (short s in samples)
			w.Write(s);
		return ms.ToArray();
	}

	public static readonly string[] CaptionKeys =
	{
		"viewposx", "viewposy", "viewopacity", "planewidth", "planeheight", "linespace", "fontsize", "linebreak",
		"horizontalalign", "verticalalign", "textcolor_r", "textcolor_g", "textcolor_b", "textcolor_a",
		"outlinecolor_r", "outlinecolor_g", "outlinecolor_b", "outlinecolor_a", "outlinewidth", "useoutline",
		"usefillrect", "fillcolor_r", "fillcolor_g", "fillcolor_b", "fillcolor_a",
	};

	public static XmlTreeBinary Scene()
	{
		XmlTreeBinary tree = Document();
		Node scene = tree.Root.AddChild("Scene");
		scene.AddChild("StartFrame", 0f);
		scene.AddChild("EndFrame", 120f);
		scene.AddChild("FrameRate", 30f);
		Node bg = scene.AddChild("BGColor");
		bg.AddChild("R", 0.5f);
		bg.AddChild("G", 0.25f);
		bg.AddChild("B", 1f);
		bg.AddChild("A", 1f);
		Node size = scene.AddChild("ScreenSize");
		size.AddChild("Width", 640);
		size.AddChild("Height", 480);
		Node labels = scene.AddChild("Labels");
		Named(labels, "Label", "Name", "始まり").AddChild("Frame", 0f);
		Named(labels, "Label", "Name", "end").AddChild("Frame", 90f);

		// The PixelCount and TransparentCount attributes are text and hold the counts of the 2x2
		// Png.
		Node texture = Named(tree.Root.AddChild("TextureList"), "TextureData", "name", "skin.png");
		texture.AddAttribute("PixelCount", "4");
		texture.AddAttribute("TransparentCount", "2");
		texture.Value = Png;
		tree.Root.AddChild("Audio").AddChild("WavFile", Wav(new short[] { 0, 16384, -16384, 32767 }));

		Object(tree.Root, "Character", "chr1", Motion("Actor", clip =>
		{
			clip.AddChild("AnimInfo");
			Node arm = Named(clip, "Node", "Name", "chr1_arm");
			arm.AddAttribute("IsExtension", "1");
			Curve(arm, "Rotation", "Z", 0f, 90f);
		}), "chr1_arm", "skin.png");
		Object(tree.Root, "BG", "room", Motion("General", clip => clip.AddChild("AnimInfo")), null, "tex\\skin.bmp")
			.AddAttribute("BGRoot", "__GroupRoot-uuid");
		Object(tree.Root, "SmallObject", "cup", Motion("General", clip =>
			Curve(clip.AddChild("AnimInfo"), "Position", "X", 0f, 120f)), null, "skin.png");
		Named(tree.Root, "Camera", "alias", "cam").AddChild("Motion", Motion("Camera", clip =>
		{
			Node anim = clip.AddChild("AnimInfo");
			Curve(anim, "Position", "Z", 300f, 600f);
			Curve(anim, "FovY", null, 30f, 60f);
		}));
		Named(tree.Root, "Caption", "name", "caption").AddChild("Motion", Motion("General", clip =>
		{
			clip.AddChild("AnimInfo");
			Node data = clip.AddChild("AdditionalData");
			foreach (string key in CaptionKeys)
				Named(data, "Data", "Name", key).Value = key.StartsWith("use") ? "0" : "1";
			Named(data, "Data", "Name", "text").Value = "こんにちは";
		}));
		return tree;
	}

	// The same tree as the text form the XML loaders read: values become inner text (vectors
	// also X/Y/Z attributes, arrays a type attribute, bytes base64).
	public static string Xml(XmlTreeBinary tree)
	{
		XmlDocument doc = new XmlDocument();
		// Only the root element is appended to the document, so OuterXml starts with no XML
		// declaration.
		doc.AppendChild(Xml(doc, tree.Root));
		return doc.OuterXml;
	}

	static XmlElement Xml(XmlDocument doc, Node node)
	{
		XmlElement e = doc.CreateElement(node.Name);
		foreach (XmlTreeBinary.Attribute a in node.Attributes)
			e.SetAttribute(a.Name, a.Value);
		object v = node.Value;
		// A single Float3 is written twice: once as X/Y/Z attributes and once, turned into a float
		// array, as inner text. For example, (1, 0.5, 0.25) gives X="1" Y="0.5" Z="0.25" and the
		// text "1 0.5 0.25".
		if (v is Float3)
		{
			Float3 f = (Float3)v;
			e.SetAttribute("X", Text(f.X));
			e.SetAttribute("Y", Text(f.Y));
			e.SetAttribute("Z", Text(f.Z));
			v = new[] { f.X, f.Y, f.Z };
		}
		if (v is Float3[])
		{
			e.SetAttribute("type", "Float3");
			v = ((Float3[])v).SelectMany(f => new[] { f.X, f.Y, f.Z }).ToArray();
		}
		if (v is Float2[])
		{
			e.SetAttribute("type", "Float2");
			v = ((Float2[])v).SelectMany(f => new[] { f.X, f.Y }).ToArray();
		}
		// The matrix is flattened row by row, M11 through M44, into 16 numbers.
		if (v is Matrix44)
		{
			Matrix44 m = (Matrix44)v;
			v = new[] { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44 };
		}
		// byte[] must be tested before Array, since a byte array is also an Array and would
		// otherwise be written as numbers.
		if (v is byte[])
			e.InnerText = Convert.ToBase64String((byte[])v);
		else if (v is Array)
			e.InnerText = string.Join(" ", ((Array)v).Cast<object>().Select(Text));
		else if (v != null)
			e.InnerText = Text(v);
		// Children are converted after the value is set, so an element's inner text comes before
		// its child elements.
		foreach (Node c in node.ChildNodes)
			e.AppendChild(Xml(doc, c));
		return e;
	}

	static string Text(object o)
	{
		// The invariant culture keeps the decimal point as "." whatever the machine's locale, so
		// 0.5 is always written "0.5".
		return Convert.ToString(o, CultureInfo.InvariantCulture);
	}
}
