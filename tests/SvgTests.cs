/*
 * Each test drives the program's "svg" or "svgpaint" scene through Program.Run and then reads the
 * meshes the run left under the "root" object. Show writes the SVG text to a temporary file, runs
 * two frames on it and picks root's direct children by exact name, so every call rebuilds the
 * scene from scratch. Area adds up triangle areas in the xy plane, so the checks compare shapes by
 * area and not by vertex order.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class SvgTests
{
	// Runs the start's svg scene on the given SVG text and returns the meshes under "root" by name.
	static Mesh[] Show(string svg, string name)
	{
		// A fresh Guid in the name keeps separate runs from sharing a file.
		string file = Path.Combine(Path.GetTempPath(), "svgtest_" + System.Guid.NewGuid().ToString("N") + ".svg");
		File.WriteAllText(file, svg);
		Program.Run(new[] { "svg", file, "--frames", "2" }, TextWriter.Null);
		File.Delete(file);
		var root = GameObject.Find("root").transform;
		return Enumerable.Range(0, root.childCount).Select(i => root.GetChild(i))
			.Where(t => t.name == name).Select(t => t.GetComponent<MeshFilter>().sharedMesh).ToArray();
	}

	static float Area(Mesh mesh)
	{
		var v = mesh.vertices;
		var t = mesh.triangles;
		float area = 0;
		for (int i = 0; i < t.Length; i += 3)
			area += Mathf.Abs(Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]).z) / 2;
		return area;
	}

	[Fact]
	public void SvgSceneBuildsMeshAndOutlineForEachShape()
	{
		// The rect's fill names an id that the empty defs never define, and the rect still gets
		// its mesh.
		var svg = "<?xml version=\"1.0\"?><svg width=\"100\" height=\"100\"><rect x=\"10\" y=\"10\" width=\"30\" height=\"20\" fill=\"url(#g)\"/>"
			+ "<defs/><circle cx=\"50\" cy=\"50\" r=\"10\" fill=\"#f00\"/></svg>";
		Assert.Equal(new[] { 4, 100 }, Show(svg, "mesh4").Concat(Show(svg, "mesh100")).Select(m => m.vertexCount));
		// The 30 by 20 rect covers 600.
		Assert.Equal(600f, Area(Show(svg, "mesh4")[0]), 3);
		Assert.Single(Show(svg, "polyline100"));
	}

	// A file that is not there is named in one line, and the scene runs without it.
	[Fact]
	public void MissingFileIsNamedAndTheSceneRuns()
	{
		var log = new StringWriter();
		// A missing input still ends the run with exit code 0.
		Assert.Equal(0, Program.Run(new[] { "svg", "missing.svg", "--frames", "2" }, log));
		Assert.Contains("Host: no such file: missing.svg", log.ToString());
	}

	[Fact]
	public void SvgPaintClicksBuildEdgeMesh()
	{
		Program.Run(new[] { "svgpaint", "--click", "100,100", "--click", "300,100", "--click", "200,300" }, TextWriter.Null);
		// The three clicks make a triangle, and its edge mesh is root's first child.
		var edge = GameObject.Find("root").transform.GetChild(0);
		Assert.StartsWith("edge", edge.name);
		var mesh = edge.GetComponent<MeshFilter>().sharedMesh;
		// Three edges, each drawn forward and back.
		Assert.Equal(12, mesh.GetIndices(0).Length);
	}

	[Theory]
	[InlineData("M0 0 L10 0 L10 10 L0 10 Z", 100)]
	[InlineData("m0 0 l10 0 l0 10 l-10 0 z", 100)]
	[InlineData("M0 0 H10 V10 H0 Z", 100)]
	[InlineData("M0 0 h10 v10 h-10 z", 100)]
	[InlineData("m0 0 10 0 0 10 -10 0 z", 100)]
	[InlineData("M0 0 L1e1 0 L1e1 1e1 L0 1.0e+1 Z", 100)]
	public void PathCommandsAbsoluteAndRelative(string d, float area)
	{
		// The path mesh may be named "mesh5" or "mesh4", and First takes the first of the two that
		// exists.
		var mesh = Show("<svg><path d=\"" + d + "\"/></svg>", "mesh5").Concat(Show("<svg><path d=\"" + d + "\"/></svg>", "mesh4")).First();
		Assert.Equal(area, Area(mesh), 3);
	}

	// Under a decimal comma locale the numbers of a path and of a transform read as written.
	[Fact]
	public void DecimalPointsReadTheSameUnderACommaLocale()
	{
		var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
		// de-DE writes decimals with a comma. Here 20.5 by 20 gives 410, and scale(0.5) cuts that
		// to 102.5.
		System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
		try
		{
			string svg = "<svg><g transform=\"scale(0.5)\"><path d=\"M0 0 L20.5 0 L20.5 20 L0 20 Z\"/></g></svg>";
			Assert.Equal(102.5f, Area(Show(svg, "mesh5").Concat(Show(svg, "mesh4")).First()), 3);
		}
		finally
		{
			System.Threading.Thread.CurrentThread.CurrentCulture = culture;
		}
	}

	[Fact]
	public void CurvesAreSampled()
	{
		// The cubic's y peaks at t = 0.5: 3·0.25·0.5·10 + 3·0.5·0.25·10 = 7.5.
		var meshes = Show("<svg><path d=\"M0 0 C0 10 10 10 10 0 Q5 -5 0 0 Z\"/></svg>", "mesh23");
		Assert.Single(meshes);
		Assert.InRange(meshes[0].vertices.Max(v => v.y), 7.4f, 7.6f);
	}

	[Theory]
	[InlineData("translate(10, 20)", 10, 20)]
	[InlineData("translate(10 20) scale(2)", 10, 20)]
	[InlineData("rotate(90)", -1, 0)]
	[InlineData("", 0, 0)]
	[InlineData("skewX(45) translate(0 10)", 10, 10)]
	[InlineData("skewY(45) translate(10 0)", 10, 10)]
	public void GroupTransformListActsRightmostFirst(string transform, float x, float y)
	{
		// The first rect lies outside the group, so meshes[1] is the transformed one. For
		// "translate(10 20) scale(2)" the scale runs first, so the corner lands at (10, 20). For
		// "rotate(90)", (x, y) becomes (-y, x), which gives a minimum of (-1, 0).
		var svg = "<svg><defs/><rect x=\"5\" y=\"5\" width=\"1\" height=\"1\"/><g transform=\"" + transform + "\"><rect x=\"0\" y=\"0\" width=\"1\" height=\"1\"/></g></svg>";
		var meshes = Show(svg, "mesh4");
		Assert.Equal(2, meshes.Length);
		// Vector3.Min taken over all vertices gives the minimum corner, component by component.
		var min = meshes[1].vertices.Aggregate(Vector3.Min);
		Assert.Equal(new Vector2(x, y), new Vector2(min.x, min.y));
	}

	// SVGColor and its reader are internal to the project's assembly.
	[Fact]
	public void RgbPercentagesScaleTo255()
	{
		var parse = typeof(SVGBehaviour).Assembly.GetType("SVGReader.SVGColor").GetMethod("Parse");
		object c = parse.Invoke(null, new object[] { "rgb(100%, 0%, 0%)" });
		Assert.Equal(new byte[] { 255, 0, 0 }, new[] { "r", "g", "b" }.Select(n => (byte)c.GetType().GetField(n).GetValue(c)));
	}

	[Theory]
	[InlineData("1in", 96)]
	[InlineData("2.54cm", 96)]
	[InlineData("72pt", 96)]
	[InlineData("50%", 100)]
	public void UnitSizesInPixels(string width, float pixels)
	{
		// 1in, 2.54cm and 72pt all equal 96 pixels, and 50% of the width of 200 is 100.
		var mesh = Show("<svg width=\"200\" height=\"200\"><rect x=\"0\" y=\"0\" width=\"" + width + "\" height=\"1\"/></svg>", "mesh4")[0];
		Assert.Equal(pixels, mesh.vertices.Max(v => v.x), 3);
	}

	[Theory]
	[InlineData("-5", -5)]
	[InlineData("1e1", 10)]
	public void SignedAndExponentLengths(string x, float left)
	{
		var mesh = Show("<svg><rect x=\"" + x + "\" y=\"0\" width=\"3\" height=\"3\"/></svg>", "mesh4")[0];
		Assert.Equal(left, mesh.vertices.Min(v => v.x), 3);
	}

	[Fact]
	public void ConcavePolygonIsTriangulatedInside()
	{
		// The notch at (5,3) cuts 35 out of the 10 by 10 square, leaving 65, and five vertices
		// make three triangles.
		var mesh = Show("<svg><polygon points=\"0,0 10,0 10,10 5,3 0,10\"/></svg>", "mesh5")[0];
		Assert.Equal(9, mesh.triangles.Length);
		Assert.Equal(65f, Area(mesh), 3);
	}
}
