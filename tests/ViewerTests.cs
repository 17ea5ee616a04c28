using System;
using System.IO;
using System.Linq;
using System.Text;
using SydeZa;
using Node = SydeZa.XmlTreeBinary.Node;

public class ViewerTests
{
	// The builder's scene played from frame 15 to 60 at 30 fps (0.5 s to 2 s) with a 1.5 s WAV, or
	// without audio; its BG has two layouts (the second moves room_arm 5 along z, chosen by the
	// Layout curve from frame 60 on) and a material preset; the caption shows text.
	public static byte[] SceneFile(string caption, bool withAudio)
	{
		XmlTreeBinary tree = CscuBuilder.Scene();
		Node scene = Child(tree.Root, "Scene");
		Child(scene, "StartFrame").Value = 15f;
		Child(scene, "EndFrame").Value = 60f;
		Node audio = Child(tree.Root, "Audio");
		if (withAudio)
			Child(audio, "WavFile").Value = Wav(1.5f);
		else
			tree.Root.ChildNodes.Remove(audio);

		Node bg = tree.Root.ChildNodes.First(n => n.Name == "BG");
		Child(bg, "Motion").Value = CscuBuilder.Motion("General", clip =>
			CscuBuilder.Curve(clip.AddChild("AnimInfo"), "Layout", null, 0f, 2f));
		Node layouts = bg.AddChild("LayoutPresetList");
		Matrix44 moved = Matrix44.Identity;
		moved.M43 = 5;
		foreach (Matrix44 m in new[] { Matrix44.Identity, moved })
		{
			Node p = layouts.AddChild("LayoutPreset");
			p.AddAttribute("Name", "layout" + layouts.ChildNodes.Count);
			p.AddChild("NodeUUIDs", new[] { "room_arm-uuid" });
			p.AddChild("OffsetMatrices", new[] { m });
			p.AddChild("InvisibleList", new string[0]);
		}
		Node material = bg.AddChild("MaterialPresetList").AddChild("MaterialPreset");
		material.AddAttribute("Name", "skin");
		material.AddChild("MaterialNames", new[] { "room_bodyMaterial" });
		material.AddChild("TextureNames", new[] { "skin.png" });

		Node data = tree.Root.ChildNodes.First(n => n.Name == "Caption");
		Child(data, "Motion").Value = CscuBuilder.Motion("General", clip =>
		{
			clip.AddChild("AnimInfo");
			Node d = clip.AddChild("AdditionalData");
			foreach (string key in CscuBuilder.CaptionKeys)
				Named(d, "Data", "Name", key).Value = key.StartsWith("use") ? "0" : "1";
			Named(d, "Data", "Name", "text").Value = caption;
		});
		return CscuBuilder.Bytes(tree, "cscu0100");
	}

	static Node Child(Node parent, string name)
	{
		return parent.ChildNodes.First(n => n.Name == name);
	}

	static Node Named(Node parent, string element, string attribute, string name)
	{
		Node n = parent.AddChild(element);
		n.AddAttribute(attribute, name);
		return n;
	}

	// Silent 16-bit mono PCM at 8000 Hz.
	static byte[] Wav(float seconds)
	{
		int samples = (int)(8000 * seconds);
		MemoryStream ms = new MemoryStream();
		BinaryWriter w = new BinaryWriter(ms);
		w.Write(Encoding.ASCII.GetBytes("RIFF"));
		w.Write(36 + samples * 2);
		w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
		w.Write(16);
		w.Write((short)1);
		w.Write((short)1);
		w.Write(8000);
		w.Write(16000);
		w.Write((short)2);
		w.Write((short)16);
		w.Write(Encoding.ASCII.GetBytes("data"));
		w.Write(samples * 2);
		w.Write(new byte[samples * 2]);
		return ms.ToArray();
	}
}
