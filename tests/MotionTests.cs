using System;
using System.Collections.Generic;
using System.Reflection;
using SydeZa;
using Xunit;

public class MotionTests
{
	// MotionPlayer is internal to the project's assembly; ClipActor, CameraBehaviour and the clip
	// objects call it each frame.
	static object Call(string method, params object[] args)
	{
		Type player = typeof(ActionMixer).Assembly.GetType("SydeZa.MotionPlayer");
		try
		{
			return player.GetMethod(method).Invoke(null, args);
		}
		catch (TargetInvocationException e)
		{
			throw e.InnerException;
		}
	}

	static AnimNodeFCurve Curve(string target, EAnimAxis axis, float frame0, float value0, float frame1, float value1)
	{
		var node = new AnimNodeFCurve { TargetName = target, TargetAxis = axis };
		node.FCurve.AddKeyFrame(new LaFCurve.LaFCurveKey(frame0, value0) { Interp = FCurveInterpolation.Linear, Tag = "face" + value0 }, true);
		node.FCurve.AddKeyFrame(new LaFCurve.LaFCurveKey(frame1, value1) { Interp = FCurveInterpolation.Linear, Tag = "face" + value1 }, true);
		return node;
	}

	static void Keys(AnimTransform node, AnimTransform.EParam param, float value0, float value1)
	{
		node.AddKeyFrame(param, 0, value0);
		node.AddKeyFrame(param, 30, value1);
		((AnimNodeFCurve)node.Animations[(int)param]).FCurve.Keys.ForEach(k => k.Interp = FCurveInterpolation.Linear);
	}

	// A character clip over frames 0..30 as the .cmt importer builds one: the chain nodes hold
	// their rest rotations, the right hand target moves from its T-pose place to a point in front
	// of the chest, the body turns 90 degrees about Y, and the face parameter goes from 0 to 3.
	[Theory]
	[InlineData(false, -10f, 0f)]
	[InlineData(true, 15f, 0.5f)]
	[InlineData(true, 45f, 1f)]
	public void PlayCharacterPosesTheSkeletonFromTheClip(bool full, float frame, float t)
	{
		LaSkeleton skel = SkeletonTests.Build(full);
		Float3 start = skel.GetGlobalPosition("t_te_r");
		Float3 end = skel.GetGlobalPosition("j_kata_r") + new Float3(-1, -2.5f, -2.5f);

		var hand = new AnimTransform { Name = "t_te_r", Translation = start };
		Keys(hand, AnimTransform.EParam.posx, start.X, end.X);
		Keys(hand, AnimTransform.EParam.posy, start.Y, end.Y);
		Keys(hand, AnimTransform.EParam.posz, start.Z, end.Z);
		var turn = new AnimTransform { Name = "y_ang" };
		Keys(turn, AnimTransform.EParam.roty, 0, 90);
		var nodes = new List<AnimTransform> { hand, turn };
		foreach (string name in new[] { "c_kosi", "c_mune" })
			nodes.Add(new AnimTransform { Name = name, Rotation = new Float3(0, 90, 0) });
		foreach (string name in new[] { "c_momo_r", "c_momo_l" })
			nodes.Add(new AnimTransform { Name = name, Rotation = new Float3(0, 0, 90) });

		var clip = new MotionClip { TimeRange = new TimeRange(0, 30), MotionRange = new TimeRange(0, 30) };
		clip.Motion.ExtData = new CharacterMotion(nodes);
		clip.Motion.AnimationList.Add(Curve("FaceParam", EAnimAxis.None, 0, 0, 30, 3));
		var mixer = new ActionMixer();
		mixer.Clips.Add(clip);
		var face = new FloatObj("FaceParam", 0);
		var dicParams = new Dictionary<string, ValueObj> { { face.Name, face } };
		mixer.RegistParams(dicParams);

		var result = (MixerResult)Call("PlayCharacter", mixer, skel, frame, dicParams);
		skel.CalcSkeleton(1.0f / 30);

		Assert.Same(clip, result.CurrentClip);
		Float3 target = Float3.Lerp(start, end, t);
		SkeletonTests.Near(target, skel.GetLocalPosition(skel.GetNodeID("t_te_r")));
		SkeletonTests.Near(target, skel.GetGlobalPosition("j_te_r"));
		Assert.Equal(2.8f, SkeletonTests.Distance(skel, "j_kata_r", "j_ude_r"), 3);
		Float3 front = Float3.TransformNormal(Float3.Backward, skel.GetLocalMatrix(skel.GetNodeID("y_ang")));
		SkeletonTests.Near(new Float3((float)Math.Sin(t * Math.PI / 2), 0, (float)Math.Cos(t * Math.PI / 2)), front);
		Assert.Equal(3 * t, face.Value, 4);
		Assert.Equal(t < 1 ? "face0" : "face3", face.Tag);
	}

	// PlayDicParam writes each animated value into the mixer's copy of the parameter, blending
	// from the value already there when the weight is below 1, and copies the result (and a
	// single value's key tag) to the caller's object of the same kind.
	[Theory]
	[InlineData(1f, 60f, true, 3, 1f)]
	[InlineData(0.25f, 48.75f, false, 1, 0.25f)]
	public void PlayDicParamBlendsEachKindOfValue(float blend, float fov, bool visible, int material, float t)
	{
		var dicParams = new Dictionary<string, ValueObj>();
		foreach (ValueObj v in new ValueObj[] {
			new FloatObj("FovY", 45), new BoolObj("Visible", false), new IntObj("Material", 0),
			new Vector3Obj("Position", Float3.Zero), new QuatObj { Name = "Rotation" } })
			dicParams.Add(v.Name, v);
		var mixer = new ActionMixer();
		mixer.RegistParams(dicParams);

		var clip = new MotionClip();
		clip.Motion.AnimationList.Add(Curve("FovY", EAnimAxis.None, 0, 60, 10, 60));
		clip.Motion.AnimationList.Add(Curve("Visible", EAnimAxis.None, 0, 1, 10, 1));
		clip.Motion.AnimationList.Add(Curve("Material", EAnimAxis.None, 0, 3, 10, 3));
		clip.Motion.AnimationList.Add(Curve("Position", EAnimAxis.X, 0, 4, 10, 4));
		clip.Motion.AnimationList.Add(Curve("Position", EAnimAxis.Z, 0, -8, 10, -8));
		Quat turn = Quat.CreateFromAxisAngle(Float3.Up, (float)Math.PI / 2);
		clip.Motion.AnimationList.Add(new AnimNodeQuat { TargetName = "Rotation", StaticValue = turn });
		clip.Motion.AnimationList.Add(Curve("NotBound", EAnimAxis.None, 0, 1, 10, 1));

		Call("PlayDicParam", mixer, clip, 5f, blend, dicParams);

		Assert.Equal(fov, ((FloatObj)dicParams["FovY"]).Value, 4);
		Assert.Equal("face60", dicParams["FovY"].Tag);
		Assert.Equal(visible, ((BoolObj)dicParams["Visible"]).Value);
		Assert.Equal(material, ((IntObj)dicParams["Material"]).Value);
		SkeletonTests.Near(new Float3(4 * t, 0, -8 * t), ((Vector3Obj)dicParams["Position"]).Value);
		Quat q = ((QuatObj)dicParams["Rotation"]).Value;
		Assert.Equal(Math.Cos(t * Math.PI / 4), q.W, 4);
		Assert.Equal(Math.Sin(t * Math.PI / 4), q.Y, 4);
		// The caller's objects are not the mixer's: the mixer keeps clones of them.
		Assert.NotSame(dicParams["FovY"], mixer.Parameters["FovY"]);
		Assert.Equal(fov, ((FloatObj)mixer.Parameters["FovY"]).Value, 4);
		Assert.False(dicParams.ContainsKey("NotBound"));
	}

	// A clip blends out of the one before it when it has a transition of its own, even if the
	// clip before it has none (the first clip of a .cmt, or one read without MotionBlend).
	[Fact]
	public void PlayCharacterBlendsOutOfAClipWithoutTransition()
	{
		LaSkeleton skel = SkeletonTests.Build(false);
		var first = new MotionClip { TimeRange = new TimeRange(0, 30), MotionRange = new TimeRange(0, 30) };
		first.Motion.ExtData = new CharacterMotion(new List<AnimTransform>());
		var second = new MotionClip { TimeRange = new TimeRange(30, 60), MotionRange = new TimeRange(0, 30), Transition = new CharacterTransition() };
		second.Motion.ExtData = new CharacterMotion(new List<AnimTransform>());
		var mixer = new ActionMixer();
		mixer.Clips.Add(first);
		mixer.Clips.Add(second);

		var result = (MixerResult)Call("PlayCharacter", mixer, skel, 32f, new Dictionary<string, ValueObj>());

		Assert.Same(second, result.CurrentClip);
		Assert.Same(first, result.PrevClip);
	}
}
