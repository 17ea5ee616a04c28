using System;
using SydeZa;
using Xunit;

public class SkeletonTests
{
	// Bone lengths in the order of LaSkeleton.EBoneLen, as C3DLAExchange measures them from a
	// model: upper arm 2.8, forearm 2.5, thigh 4.2, shin 4.0.
	static readonly float[] Lengths = { 1.0f, 3.0f, 1.0f, 2.0f, 1.5f, 0f, 0.3f, 0.2f, 2.8f, 2.5f, 1.8f, 0f, 0.00001f, 0f, -0.2f, 0.9f, 4.2f, 4.0f, 0f, 0f, 0f, 1.3f, 0.6f, 0.3f, 0f, 0f, 0f, 0f };

	// A character skeleton as ClipActor.InitCharacter builds it, with the bone lengths of a model,
	// standing in its T pose.
	internal static LaSkeleton Build(bool full)
	{
		LaSkeleton skel;
		if (full)
		{
			skel = SkeletonAvatar.CreateSkeletonAvatar(true);
			new AdditionalBoneHand(skel).Build();
		}
		else
		{
			skel = LaSkeleton3Sebo.CreateSkeleton(true);
		}
		skel.ChangeBodyEnable.Value = false;
		for (int i = 0; i < Lengths.Length; i++)
			skel.BoneLen[i].Value = Lengths[i];
		skel.UpdateBoneLength();
		skel.SetTPose(0, 0);
		skel.CalcSkeleton(0);
		return skel;
	}

	internal static float Distance(Skeleton skel, string a, string b)
	{
		return (skel.GetGlobalPosition(a) - skel.GetGlobalPosition(b)).Length();
	}

	internal static void Near(Float3 expected, Float3 actual, float eps = 1e-3f)
	{
		Assert.True((expected - actual).Length() <= eps, "expected " + expected + ", got " + actual);
	}

	[Theory]
	[InlineData(false, 165)]
	[InlineData(true, 321)]
	public void TPoseHasTheModelsBoneLengths(bool full, int nodeCount)
	{
		LaSkeleton skel = Build(full);
		Assert.Equal(nodeCount, skel.Nodes.Count);

		Float3 shoulder = skel.GetGlobalPosition("j_kata_r");
		Near(shoulder + new Float3(2.8f, 0, 0), skel.GetGlobalPosition("j_ude_r"));
		Near(shoulder + new Float3(5.3f, 0, 0), skel.GetGlobalPosition("j_te_r"));
		Near(skel.GetGlobalPosition("t_te_r"), skel.GetGlobalPosition("j_te_r"));
		Assert.Equal(4.2f, Distance(skel, "j_momo_l", "j_hiza_l"), 3);
		Assert.Equal(4.0f, Distance(skel, "j_hiza_l", "e_asi_l"), 3);
		// Feet stand on the floor at the toe height; left and right mirror each other in X.
		Near(skel.GetGlobalPosition("t_asi_l"), skel.GetGlobalPosition("e_asi_l"));
		Float3 l = skel.GetGlobalPosition("e_asi_l"), r = skel.GetGlobalPosition("e_asi_r");
		Assert.Equal(-l.X, r.X, 4);
		Assert.Equal(l.Y, r.Y, 4);
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void MovingATargetBendsTheLimbOntoIt(bool full)
	{
		LaSkeleton skel = Build(full);

		// Right hand: a point 3.9 from the shoulder, inside the 5.3 reach.
		Float3 hand = skel.GetGlobalPosition("j_kata_r") + new Float3(2, -3, 1.5f);
		skel.SetLocalPosition(skel.GetNodeID("t_te_r"), hand);
		// Left foot: raised 2 and moved forward 1, bending the knee.
		Float3 foot = skel.GetGlobalPosition("t_asi_l") + new Float3(0, 2, -1);
		skel.SetLocalPosition(skel.GetNodeID("t_asi_l"), foot);
		skel.CalcSkeleton(1.0f / 30);

		Near(hand, skel.GetGlobalPosition("j_te_r"));
		Assert.Equal(2.8f, Distance(skel, "j_kata_r", "j_ude_r"), 3);
		Assert.Equal(2.5f, Distance(skel, "j_ude_r", "j_te_r"), 3);
		Near(foot, skel.GetGlobalPosition("e_asi_l"));
		Assert.Equal(4.2f, Distance(skel, "j_momo_l", "j_hiza_l"), 3);
		Assert.Equal(4.0f, Distance(skel, "j_hiza_l", "e_asi_l"), 3);
		// The knee bends forward, toward its knee target (the front is -Z, Float3.Forward).
		Assert.True(skel.GetGlobalPosition("j_hiza_l").Z < skel.GetGlobalPosition("j_momo_l").Z - 1);
		// The other side keeps its T pose.
		Near(skel.GetGlobalPosition("j_kata_l") - new Float3(5.3f, 0, 0), skel.GetGlobalPosition("j_te_l"));
	}

	// Cloth collisions as ShellLoader installs them: a set named "coli" (or a CollisionGroup's own
	// name), which names no bone, holding a group with a sphere on a bone; and a set with no name.
	[Theory]
	[InlineData("coli")]
	[InlineData("")]
	public void ClothCollisionSetInstalls(string name)
	{
		LaSkeleton skel = Build(false);
		ClothCollisionData data = new ClothCollisionData { Name = name };
		ClothCollisionGroupData group = new ClothCollisionGroupData { Name = name };
		ColiSphere sphere = new ColiSphere { Parent = skel.FindNode("j_kata_r"), Position = new Float3(0, 1, 0), Radius = 1 };
		group.Spheres.Add(new ClothCollisionSphereData(sphere));
		data.Groups.Add(group);
		Cloth cloth = (Cloth)Activator.CreateInstance(typeof(Cloth), true);
		cloth.InitCollision(skel, data);
		cloth.Reset();
		cloth.Update();
	}
}
