/*
 * Base collider whose members do nothing: Replusion reads as 0 and ignores writes, and Check
 * accepts every sphere. Subclasses override only what they use.
 */
using System.Collections.Generic;

namespace SydeZa
{
    public class ClothCollisionPrimitive
    {
        public string Name;

        public ClothCollisionPrimitive() { }

		public virtual float Replusion
		{
			get { return 0f; }
			set { }
		}
		
		public virtual void Reset() { }
		public virtual void Update() { }
		public virtual void ResolveCollision(ref ClothNode node, float fMass) { }
		public virtual bool Check(Float3 vecCenter, float fRadius) { return true; }
        public virtual void CollectCollision(List<ClothCollisionPrimitive> listColi)
        {
            listColi.Add(this);
        }
    }
}
