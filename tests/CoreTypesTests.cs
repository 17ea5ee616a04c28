/*
 * These tests check the library's math types (Matrix44, Float3, Quat) against Unity's Matrix4x4,
 * Vector3 and Quaternion, converting between them and comparing element by element within a small
 * tolerance. They also check that LaTransformObj builds and decomposes its matrix, that C3DNode's
 * bind-pose pivot comes from its initial world matrix, and how LaFCurve interpolates and sets its
 * automatic slopes. The last two check scale and shear extraction on a half turn, and turning one
 * vector onto another.
 */
using System;
using System.Collections.Generic;
using SydeZa;
using UnityEngine;
using Xunit;

public class CoreTypesTests
{
	/// <summary>
	/// Absolute tolerance, which fits the unit-scale numbers used throughout.
	/// </summary>
	const float Eps = 1e-4f;

	static void Near(float expected, float actual, float eps = Eps)
	{
		Assert.True(Math.Abs(expected - actual) <= eps, "expected " + expected + ", got " + actual);
	}

	static void Near(Vector3 expected, Float3 actual, float eps = Eps)
	{
		Near(expected.x, actual.X, eps);
		Near(expected.y, actual.Y, eps);
		Near(expected.z, actual.Z, eps);
	}

	/// <summary>
	/// Both matrices are read through the same indexer, so every one of the 16 elements must match.
	/// </summary>
	static void NearMatrix(Matrix4x4 expected, Matrix4x4 actual)
	{
		for (int i = 0; i < 16; i++)
			Near(expected[i], actual[i]);
	}

	// The same rotation up to sign.
	static void NearRotation(Quat expected, Quat actual)
	{
		// q and -q are the same rotation, so a dot product of -1 passes as well as 1.
		float dot = expected.X * actual.X + expected.Y * actual.Y + expected.Z * actual.Z + expected.W * actual.W;
		Near(1.0f, Math.Abs(dot));
	}

	/// <summary>
	/// Applied to a vector, this turns about Z first, then X, then Y.
	/// </summary>
	static Quaternion Rotation(float x, float y, float z)
	{
		return Quaternion.AngleAxis(y, Vector3.up) * Quaternion.AngleAxis(x, Vector3.right) * Quaternion.AngleAxis(z, Vector3.forward);
	}

	/// <summary>
	/// The last two are half turns, whose quaternions have w of 0.
	/// </summary>
	public static IEnumerable<object[]> Rotations()
	{
		yield return new object[] { 30f, 45f, 60f };
		yield return new object[] { -80f, 170f, 10f };
		yield return new object[] { 180f, 0f, 0f };
		yield return new object[] { 0f, 0f, 180f };
	}

	[Theory]
	[InlineData(30f, 45f, 60f)]
	public void Matrix44IsTheTransposeOfUnitysMatrix(float rx, float ry, float rz)
	{
		Quaternion q = Rotation(rx, ry, rz);
		// Translation and unequal scale in a make the inverse and the product order show up in the
		// checks.
		Matrix4x4 a = Matrix4x4.TRS(new Vector3(1, -2, 3), q, new Vector3(2, 0.5f, 1.5f));
		Matrix4x4 b = Matrix4x4.TRS(new Vector3(-4, 0, 1), Rotation(ry, rz, rx), Vector3.one);
		Matrix44 ma = a;
		Vector3 p = new Vector3(0.3f, -1.1f, 2.2f);

		// Row vectors: v·M moves a point as Unity's M·v does, translation in M41..M43.
		Near(a.MultiplyPoint(p), Float3.Transform((Float3)p, ma));
		// TransformNormal must leave out translation, as MultiplyVector does.
		Near(a.MultiplyVector(p), Float3.TransformNormal((Float3)p, ma));
		Near(a.GetColumn(3), ma.Translation);
		NearMatrix(a, ma.matrix);
		// Building a Matrix44 from a Matrix4x4 must give the same layout as the implicit
		// conversion.
		NearMatrix(a, new Matrix44(a).matrix);
		// A * B applies A first: Unity's B * A.
		NearMatrix(b * a, (ma * (Matrix44)b).matrix);

		Matrix44 inv = Matrix44.Invert(ma);
		NearMatrix(a.inverse, inv.matrix);
		NearMatrix(Matrix4x4.identity, (inv * ma).matrix);

		// Rotation only: the transpose is the inverse.
		Matrix44 r = Matrix4x4.TRS(Vector3.zero, q, Vector3.one);
		// This holds only because r has no scale or translation.
		NearMatrix(Matrix44.Invert(r).matrix, Matrix44.Transpose(r).matrix);
	}

	[Theory]
	[MemberData(nameof(Rotations))]
	public void QuaternionsRoundTripThroughMatrix44(float rx, float ry, float rz)
	{
		Quaternion q = Rotation(rx, ry, rz);
		Quat quat = q;
		Matrix44 m = Matrix44.CreateFromQuaternion(quat);

		NearMatrix(Matrix4x4.TRS(Vector3.zero, q, Vector3.one), m.matrix);
		NearRotation(quat, Quat.CreateFromRotationMatrix(m));
		// The matrix has translation and a uniform scale of 3, which the extracted rotation must
		// ignore.
		NearRotation(quat, QuaternionUtil.QuaternionFromMatrix(Matrix4x4.TRS(new Vector3(5, 6, 7), q, new Vector3(3, 3, 3))));

		// The right-handed form of a Unity matrix mirrors Z: its rotation is C3DNode's
		// quaternion with Z and W negated, and it moves a mirrored point to the mirrored place.
		Matrix4x4 u = Matrix4x4.TRS(new Vector3(1, 2, 3), q, Vector3.one);
		Matrix44 rh = Matrix4x4Util.InvertZ(u);
		NearRotation(new Quat(q.x, q.y, -q.z, -q.w), Quat.CreateFromRotationMatrix(rh));
		Vector3 p = new Vector3(0.5f, -1, 2);
		Near(Vector3Util.InvertZ(u.MultiplyPoint(p)).vector3, Float3.Transform(Vector3Util.InvertZ(p), rh));
	}

	[Fact]
	public void Matrix44RotationsFollowUnitysAngleAxis()
	{
		const float a = 0.7f;
		// Unity's AngleAxis takes degrees and Matrix44 takes radians: 0.7 rad is about 40.1
		// degrees.
		float deg = a * Mathf.Rad2Deg;
		// (1, 2, -2) has length 3, so the axis is (1/3, 2/3, -2/3).
		Float3 axis = Float3.Normalize(new Float3(1, 2, -2));
		NearMatrix(Matrix4x4.TRS(Vector3.zero, Quaternion.AngleAxis(deg, Vector3.right), Vector3.one), Matrix44.CreateRotationX(a).matrix);
		NearMatrix(Matrix4x4.TRS(Vector3.zero, Quaternion.AngleAxis(deg, Vector3.up), Vector3.one), Matrix44.CreateRotationY(a).matrix);
		NearMatrix(Matrix4x4.TRS(Vector3.zero, Quaternion.AngleAxis(deg, Vector3.forward), Vector3.one), Matrix44.CreateRotationZ(a).matrix);
		NearMatrix(Matrix4x4.TRS(Vector3.zero, Quaternion.AngleAxis(deg, axis.vector3), Vector3.one), Matrix44.CreateFromAxisAngle(axis, a).matrix);
		// Scale then translation, in row-vector order, matches TRS with no rotation.
		NearMatrix(Matrix4x4.TRS(new Vector3(1, 2, 3), Quaternion.identity, new Vector3(2, 3, 4)),
			(Matrix44.CreateScale(new Float3(2, 3, 4)) * Matrix44.CreateTranslation(new Float3(1, 2, 3))).matrix);
	}

	[Fact]
	public void LaTransformObjIsTheMatrixOfItsScaleRotationAndTranslation()
	{
		var t = new LaTransformObj();
		NearMatrix(Matrix4x4.identity, t.Matrix.matrix);

		t.Scaling.Value = new Float3(2, 2, 2);
		// Rotation is in degrees: 90 about Y matches AngleAxis(90, up) below.
		t.Rotation.Value = new Float3(0, 90, 0);
		t.Translation.Value = new Float3(1, 2, 3);
		NearMatrix(Matrix4x4.TRS(new Vector3(1, 2, 3), Quaternion.AngleAxis(90, Vector3.up), new Vector3(2, 2, 2)), t.Matrix.matrix);

		var back = new LaTransformObj();
		// Assigning Matrix decomposes it back into the three parts.
		back.Matrix = t.Matrix;
		Near(new Vector3(2, 2, 2), back.Scaling.Value);
		Near(new Vector3(0, 90, 0), back.Rotation.Value);
		Near(new Vector3(1, 2, 3), back.Translation.Value);
	}

	// A bind-pose child one unit along X of a parent raised 1 and turned 90 degrees about Z.
	[Fact]
	public void InitialWorldPivotPositionIsTheBindPosePosition()
	{
		C3DNode parent = new GameObject("parent").AddComponent<C3DNode>();
		C3DNode child = new GameObject("child").AddComponent<C3DNode>();
		child.transform.parent = parent.transform;
		parent.InitialTranslation = new Float3(0, 1, 0);
		parent.InitialRotation = new Float3(0, 0, 90);
		child.InitialTranslation = new Float3(1, 0, 0);
		Near(child.InitialWorldMatrix.Translation.vector3, child.GetInitialWorldPivotPosition());
		// Turning (1, 0, 0) 90 degrees about Z gives (0, 1, 0), and the parent's lift of 1 adds up
		// to (0, 2, 0).
		Near(new Vector3(0, 2, 0), child.GetInitialWorldPivotPosition());
	}

	/// <summary>
	/// Each key gets a tag so that the tag-returning GetValue shows which key's segment was used.
	/// </summary>
	static LaFCurve Curve(FCurveInterpolation interp)
	{
		var c = new LaFCurve();
		c.AddKeyFrame(new LaFCurve.LaFCurveKey(0, 0) { Tag = "a" }, true);
		c.AddKeyFrame(new LaFCurve.LaFCurveKey(10, 10) { Tag = "b" }, true);
		c.AddKeyFrame(new LaFCurve.LaFCurveKey(20, 20) { Tag = "c" }, true);
		foreach (var k in c.Keys)
			k.Interp = interp;
		return c;
	}

	// Keys (0,0) (10,10) (20,20). Default keeps the automatic slopes (1 in the middle, 0 at the
	// ends); Hermite here uses an outgoing slope of 2 at the middle key.
	[Theory]
	[InlineData(FCurveInterpolation.Default, 16.25f)]
	[InlineData(FCurveInterpolation.Hermite, 17.5f)]
	[InlineData(FCurveInterpolation.Constant, 10f)]
	[InlineData(FCurveInterpolation.Linear, 15f)]
	public void FCurveKeysInterpolateToTheNextKey(FCurveInterpolation interp, float at15)
	{
		LaFCurve c = Curve(interp);
		if (interp == FCurveInterpolation.Hermite)
			c.Keys[1].RightSlope = 2;
		// Halfway through a Hermite segment, the value is (10 + 20) / 2 + (2 - 0) * 10 / 8 = 17.5,
		// with the last key's slope at 0. Default's middle slope of 1 gives 15 + 10 / 8 = 16.25.
		Near(at15, c.GetValue(15));
		// Outside the keys, the value holds at the first or the last key.
		Near(0, c.GetValue(-5));
		Near(20, c.GetValue(25));
		string tag = null;
		Near(at15, c.GetValue(15, ref tag));
		Assert.Equal("b", tag);
		// A key's own frame starts its segment.
		Near(10, c.GetValue(10));
		Near(10, c.GetValue(10, ref tag));
		Assert.Equal("b", tag);
	}

	[Fact]
	public void AutoSlopeFlattensPeaksAndFollowsSlopes()
	{
		LaFCurve c = Curve(FCurveInterpolation.Default);
		// (20 - 0) / (20 - 0) = 1 for the middle key.
		Near(1, c.Keys[1].LeftSlope);
		Near(0, c.Keys[0].RightSlope);
		// A value of 30 at frame 10 rises above both neighbours (0 and 20), so the slope there
		// flattens to 0 and the curve stays below 30 on both sides.
		c.AddKeyFrame(new LaFCurve.LaFCurveKey(10, 30), true);
		Near(0, c.Keys[1].RightSlope);
		Assert.True(c.GetValue(9) < 30 && c.GetValue(11) < 30);
	}

	[Fact]
	public void ScaleOfARotationWithNoPositiveElementIsOne()
	{
		// 180 degrees about (1, -1, 0): every element of the 3x3 is 0 or -1.
		var m = new Matrix44(0, -1, 0, 0, -1, 0, 0, 0, 0, 0, -1, 0, 0, 0, 0, 1);
		Float3 scl, shr;
		Assert.True(MatrixUtil.ExtractScalingAndShear(m, out scl, out shr, false));
		Near(Vector3.one, scl);
		Near(Vector3.zero, shr);
	}

	// CreateFromToRotation turns one unit vector onto another with a unit quaternion, also when
	// they are not perpendicular.
	[Fact]
	public void QuatTurnsFromOneVectorOntoAnother()
	{
		Float3 from = new Float3(1, 0, 0);
		// The target is 30 degrees from X, with cos 30 ≈ 0.866.
		Float3 to = new Float3((float)Math.Cos(Math.PI / 6), (float)Math.Sin(Math.PI / 6), 0);
		Quat q = Quat.CreateFromToRotation(from, to);
		Near(1.0f, q.Length());
		Near(to.vector3, Float3.Transform(from, Matrix44.CreateFromQuaternion(q)));
	}
}
