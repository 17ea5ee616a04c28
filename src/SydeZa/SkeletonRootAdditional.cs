/*
 * Offset node for which IsSkeletonOffset returns null.
 */
namespace SydeZa
{
	public class SkeletonRootAdditional : SkeletonOffset
	{
		public SkeletonRootAdditional(Skeleton skel) : base(skel) { }

		public override SkeletonOffset IsSkeletonOffset()
		{
			return null;
		}
	}

}
