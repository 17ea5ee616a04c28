using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SydeZa;
using UnityEngine;
using Xunit;

public class CscuFormatTests
{
	static XmlTreeBinary ReadBack(XmlTreeBinary tree, string header)
	{
		XmlTreeBinary back = new XmlTreeBinary();
		bool flag;
		Assert.True(back.ReadBin(new MemoryStream(CscuBuilder.Bytes(tree, header)), header, out flag));
		return back;
	}

	[Fact]
	public void EachValueTypeRoundTrips()
	{
		object[] values =
		{
			(byte)1, (ushort)2, 3, 4u, 5.5f, "名前", new byte[] { 1, 2, 255 }, new[] { -1, 7 }, new[] { 0.25f, -8f },
			new[] { "開", null, "" }, new[] { true, false }, new[] { new Float2(1, 2) }, new Float3(1, 2, 3),
			new[] { new Float3(4, 5, 6) }, new Quat(0.5f, 0.5f, 0.5f, 0.5f), new[] { Quat.Identity },
			new Matrix44(1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16), new[] { Matrix44.Identity },
			new Vector3(1, 2, 3), new[] { new Vector3(-1, 0, 1) }, null,
		};
		XmlTreeBinary tree = new XmlTreeBinary();
		tree.Root = new XmlTreeBinary.Node("celsysdocument");
		foreach (object v in values)
			tree.Root.AddChild("Value", v);

		XmlTreeBinary back = ReadBack(tree, "cscu0100");
		Assert.Equal(values.Length, back.Root.ChildNodes.Count);
		for (int i = 0; i < values.Length; i++)
		{
			object v = back.Root.ChildNodes[i].Value;
			if (values[i] == null)
				Assert.Null(v);
			else
				Assert.Equal(values[i].GetType(), v.GetType());
			Assert.Equal(values[i], v);
		}
	}

	[Fact]
	public void NamesAttributesAndOrderRoundTrip()
	{
		XmlTreeBinary tree = new XmlTreeBinary();
		tree.Root = new XmlTreeBinary.Node("celsysdocument");
		tree.Root.Attributes.Add(new XmlTreeBinary.Attribute("version", "1.0.0"));
		XmlTreeBinary.Node c = tree.Root.AddChild("キャラ");
		c.AddAttribute("alias", "表情");
		c.AddChild("B");
		c.AddChild("A");

		XmlTreeBinary.Node root = ReadBack(tree, "cmt 0100").Root;
		Assert.Equal("celsysdocument", root.Name);
		Assert.Equal("1.0.0", root.Attributes["version"].Value);
		XmlTreeBinary.Node back = root.ChildNodes.Single();
		Assert.Equal("キャラ", back.Name);
		Assert.Equal("表情", back.Attributes["alias"].Value);
		Assert.Equal(new[] { "B", "A" }, back.ChildNodes.Select(n => n.Name));
	}

	[Fact]
	public void AbsentAttributeIsNull()
	{
		XmlTreeBinary.Node node = new XmlTreeBinary.Node("Bone");
		node.AddAttribute("name", "hips");
		Assert.Null(node.Attributes["UUID"]);
		Assert.Null(ReadBack(new XmlTreeBinary { Root = node }, "cscu0100").Root.Attributes["UUID"]);
	}

	[Fact]
	public void WrongHeaderGivesFalse()
	{
		XmlTreeBinary tree = new XmlTreeBinary { Root = new XmlTreeBinary.Node("celsysdocument") };
		bool flag;
		XmlTreeBinary other = new XmlTreeBinary();
		Assert.False(other.ReadBin(new MemoryStream(CscuBuilder.Bytes(tree, "cscu0100")), "cmt 0100", out flag));
		Assert.False(other.ReadBin(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("<celsysdocument/>")), "cscu0100", out flag));
		Assert.Null(other.Root);
	}
}
