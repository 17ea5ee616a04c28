using System;
using System.Collections.Generic;
using System.Linq;
using SydeZa;
using UnityEngine;
using Xunit;

public class PolygonMeshTests
{
	static int EdgeCount(PolygonMesh p)
	{
		var edges = new HashSet<SEdge>();
		int offset = 0;
		foreach (int n in p.FaceVertNum)
		{
			for (int i = 0; i < n; i++)
				edges.Add(new SEdge(p.PositionIndex[offset + i], p.PositionIndex[offset + (i + 1) % n]));
			offset += n;
		}
		return edges.Count;
	}

	[Fact]
	public void SubdivisionCountsFollowCatmullClark()
	{
		for (int level = 0; level <= 3; level++)
		{
			PolygonMesh p = MeshCreator.CreateCube(1, 1, 1, Float3.One);
			p.Subdivision(level);
			int f = 6 << (2 * level);
			Assert.Equal(f, p.PolygonNum);
			Assert.Equal(2 * f, EdgeCount(p));
			Assert.Equal(f + 2, p.Positions.Length);
			Assert.Equal(4 * f, p.PositionIndex.Length);
		}
		// First step of a unit cube: corner (1,1,1) goes to 5/9 on each axis, the edge points to
		// (3/4,3/4,0) and the face points stay at the face centres.
		PolygonMesh c = MeshCreator.CreateCube(1, 1, 1, Float3.One);
		c.Subdivision(1);
		Assert.Contains(c.Positions, v => Near(v, new Float3(5 / 9f, 5 / 9f, 5 / 9f)));
		Assert.Contains(c.Positions, v => Near(v, new Float3(0.75f, 0.75f, 0)));
		Assert.Contains(c.Positions, v => Near(v, new Float3(1, 0, 0)));
	}

	static bool Near(Float3 a, Float3 b)
	{
		return (a - b).Length() < 1e-4f;
	}

	[Fact]
	public void CalcNormalOnACubePointsOutOfEachCorner()
	{
		PolygonMesh p = MeshCreator.CreateCube(1, 1, 1, Float3.One);
		p.CalcNormal();
		Assert.Equal(p.PositionIndex, p.NormalIndex);
		for (int i = 0; i < p.Positions.Length; i++)
		{
			Float3 expected = p.Positions[i];
			expected.Normalize();
			Assert.True(Near(p.Normals[i], expected));
		}
	}

	[Fact]
	public void MergeOffsetsTheIndicesOfLaterMeshes()
	{
		PolygonMesh a = MeshCreator.CreateGrid(1, 1, 1, 1);
		PolygonMesh b = MeshCreator.CreateSphere(4, 2, 1);
		PolygonMesh m = PolygonMesh.Merge(new List<PolygonMesh> { a, b }, false, true);

		Assert.Equal(a.Positions.Concat(b.Positions), m.Positions);
		Assert.Equal(a.FaceVertNum.Concat(b.FaceVertNum), m.FaceVertNum);
		Assert.Equal(a.PositionIndex.Concat(b.PositionIndex.Select(i => i + 4)), m.PositionIndex);
		Assert.Equal(a.NormalIndex.Concat(b.NormalIndex.Select(i => i + 4)), m.NormalIndex);
		Assert.Equal(a.UVIndex.Concat(b.UVIndex.Select(i => i + a.UV.Length)), m.UVIndex);
		Assert.Empty(m.Parts);
	}

	[Fact]
	public void GetRunVerticesOrdersAStrip()
	{
		// Five vertices along z = -0.5 (0..4) and five along z = +0.5 (5..9).
		PolygonMesh p = MeshCreator.CreateGrid(4, 1, 4, 1);
		List<int> run = p.GetRunVertices(new[] { 2, 4, 0, 3, 1 });
		Assert.Equal(new[] { 4, 3, 2, 1, 0 }, run);
		Assert.Equal(new[] { 6, 7, 8 }, p.GetRunVertices(new[] { 7, 6, 8 }));
		Assert.Null(p.GetRunVertices(new int[0]));
	}

	[Fact]
	public void ShapesBecomeUnityMeshesFacingOut()
	{
		var shapes = new Dictionary<string, PolygonMesh>
		{
			{ "sphere", MeshCreator.CreateSphere(8, 5, 1) },
			{ "cube", MeshCreator.CreateCube(2, 2, 2, Float3.One) },
			{ "cyl", MeshCreator.CreateCylinder(8, 3, 2, 1, 2) },
			{ "cone", MeshCreator.CreateCone(8, 3, 2, 1, 2) },
			{ "torus", MeshCreator.CreateTorus(12, 8, 2, 0.5f) },
			{ "grid", MeshCreator.CreateGrid(4, 3, 2, 2) },
		};
		Engine.Reset();
		foreach (var shape in shapes)
		{
			List<GameObject> objs = ToUNITYMesh.MakeMesh(shape.Value, null, true);
			Assert.Single(objs);
			Mesh mesh = objs[0].GetComponent<MeshFilter>().sharedMesh;
			Vector3[] v = mesh.vertices;
			int[] t = mesh.triangles;
			Func<Vector3, Vector3> inside = p =>
				shape.Key == "torus" ? new Vector3(p.x, 0, p.z).normalized * 2 :
				shape.Key == "cone" ? new Vector3(0, 0.5f, 0) :
				shape.Key == "grid" ? new Vector3(p.x, -1, p.z) : Vector3.zero;
			for (int i = 0; i < v.Length; i++)
				Assert.True(Vector3.Dot(mesh.normals[i], v[i] - inside(v[i])) > 0, shape.Key + " normal " + i);
			for (int i = 0; i < t.Length; i += 3)
			{
				Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
				Vector3 centre = (a + b + c) / 3;
				// Unity's front faces wind clockwise seen from the front.
				Assert.True(Vector3.Dot(Vector3.Cross(b - a, c - a), centre - inside(centre)) > 0, shape.Key + " triangle " + i / 3);
			}
		}
	}

	[Fact]
	public void TwoShellsJoinIntoAPatch()
	{
		// Two 2x2 grids side by side: the right edge of a (x = 0.5) lies on the left edge of b.
		PolygonMesh ga = MeshCreator.CreateGrid(2, 2, 1, 1);
		PolygonMesh gb = MeshCreator.CreateGrid(2, 2, 1, 1);
		for (int i = 0; i < gb.Positions.Length; i++)
			gb.Positions[i] += new Float3(1, 0, 0);
		var a = new AtModel(new Skeleton()) { Shell = LaShell.CreateFromPolygonMesh(ga) };
		var b = new AtModel(new Skeleton()) { Shell = LaShell.CreateFromPolygonMesh(gb) };
		var shells = new List<AtModel> { a, b };
		Assert.Equal(8, a.Shell.CornerPoint.Count());

		b.Shell.ConnectShell(shells, b.ConnectionType, b.ConnectLength.Value);
		var patch = new Patch(new CubicBSpline());
		patch.SetShell(shells);
		patch.SetShellVertex();

		Assert.Equal(18, patch.Positions.Length);
		// b's left column (its 0, 3, 6, patch 9, 12, 15) is welded onto a's right column (2, 5, 8).
		Assert.Equal(new[] { 9, 12, 15 }, patch.IgnoreIndex.OrderBy(i => i));
		int[] bCorners = patch.PositionIndex.Skip(16).ToArray();
		Assert.Empty(bCorners.Intersect(new[] { 9, 12, 15 }));
		Assert.Equal(new[] { 2, 5, 8 }, bCorners.Intersect(new[] { 2, 5, 8 }).OrderBy(i => i));

		// Depth vectors: Newell sums per face (twice the area, 0.5 here) added at the shell's own
		// corners, then divided by the square root of their length.
		patch.Calc();
		for (int i = 0; i < 18; i++)
		{
			int faces = patch.PositionIndexOrig.Count(p => p == i);
			Assert.True(Near(patch.Normals[i], new Float3(0, (float)Math.Sqrt(0.5 * faces), 0)), "depth " + i);
		}
	}

	[Fact]
	public void SphereRingsAreSpacedEvenlyInV()
	{
		// Rings at 45, 90 and 135 degrees between the top pole (V 0) and the bottom pole (V 1).
		PolygonMesh s = MeshCreator.CreateSphere(4, 3, 1);
		Assert.Equal(new[] { 0f, 0.25f, 0.5f, 0.75f, 1f }, s.UV.Select(uv => uv.Y).Distinct().OrderBy(v => v));
	}
}
