/*
 * Abstract base for extra per-motion data attached to a LaMotion; subclasses only have to clone
 * themselves.
 */
using System.Reflection.Emit;

namespace SydeZa
{
    public abstract class ExtMotionData
    {
        public abstract ExtMotionData Clone();
    }
}
