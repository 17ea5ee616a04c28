/*
 * Bone node for which IsSkeletonOffset returns null, unlike other bones.
 */
namespace SydeZa
{
	public class SkeletonBoneAdditional : SkeletonBone
	{
		public SkeletonBoneAdditional(Skeleton skel) : base(skel) { }

		public override SkeletonOffset IsSkeletonOffset()
		{
			return null;
		}
	}
}
