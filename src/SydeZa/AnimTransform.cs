/*
 * Stores a node's scaling, rotation and translation along with up to nine per-channel animation
 * curves, indexed by EParam. Evaluating a frame overwrites each vector component that has a curve
 * and leaves the others at their last value, so the vectors carry state from one call to the next.
 * Set then pushes those vectors into a LaTransformObj.
 */
using UnityEngine;

namespace SydeZa
{
    public class AnimTransform
    {
        // Change the order of this enum as the C exporter
        public enum EParam
        {
            sclx,
            scly,
            sclz,
            rotx,
            roty,
            rotz,
            posx,
            posy,
            posz,
            /// <summary>
            /// Count is the number of channels and sizes Animations, so it must stay the last
            /// member.
            /// </summary>
            Count,
        };

        public string Name;
        public int NodeID = -1;
        public Float3 Scaling = Float3.One;
        public Float3 Rotation = Float3.Zero;
        public Float3 Translation = Float3.Zero;
        /// <summary>
        /// One slot per channel at index (int)EParam; a null slot means that channel is not
        /// animated and its vector component stays as it is.
        /// </summary>
        public AnimNode[] Animations = new AnimNode[(int)EParam.Count];
        public bool IsExtension;
        public bool IsGlobal;

        public AnimTransform Clone()
        {
            AnimTransform newOne = new AnimTransform();
            newOne.Name = Name;
            newOne.NodeID = NodeID;
            newOne.IsGlobal = IsGlobal;
            newOne.IsExtension = IsExtension;
            newOne.Scaling = Scaling;
            newOne.Rotation = Rotation;
            newOne.Translation = Translation;

            for (var i = 0; i < (int)EParam.Count; ++i)
            {
                AnimNode anim = Animations[i];
                if (anim != null)
                {
                    // Only non-null slots are cloned, so the clone keeps the same set of animated
                    // channels.
                    newOne.Animations[i] = anim.Clone();
                }
            }

            return newOne;
        }

        /// <summary>
        /// Copies only the current vectors, not the curves, so call Update for a frame first to
        /// show that frame.
        /// </summary>
        public void Set(LaTransformObj form)
        {
            form.Scaling.Value = Scaling;
            form.Rotation.Value = Rotation;
            form.Translation.Value = Translation;
        }

        /// <summary>
        /// Writes into the stored Translation before returning it. For example, with only a posy
        /// curve, frame 10 gives (old X, posy value at 10, old Z).
        /// </summary>
        public Float3 CalcPosition(float frame)
        {

            if (Animations[(int)EParam.posx] != null)
                Translation.X = Animations[(int)EParam.posx].GetValue(frame);

            if (Animations[(int)EParam.posy] != null)
                Translation.Y = Animations[(int)EParam.posy].GetValue(frame);

            if (Animations[(int)EParam.posz] != null)
                Translation.Z = Animations[(int)EParam.posz].GetValue(frame);

            return Translation;
        }

        /// <summary>
        /// Same pattern as CalcPosition, for the three rotation channels.
        /// </summary>
        public Float3 CalcRotation(float frame)
        {
            if (Animations[(int)EParam.rotx] != null)
                Rotation.X = Animations[(int)EParam.rotx].GetValue(frame);
            if (Animations[(int)EParam.roty] != null)
                Rotation.Y = Animations[(int)EParam.roty].GetValue(frame);
            if (Animations[(int)EParam.rotz] != null)
                Rotation.Z = Animations[(int)EParam.rotz].GetValue(frame);
            return Rotation;
        }

        /// <summary>
        /// Applies all nine channels in the order scale, rotation, then position, and returns
        /// nothing; read the fields afterwards or call Set.
        /// </summary>
        public void Update(float frame)
        {
            if (Animations[(int)EParam.sclx] != null)
                Scaling.X = Animations[(int)EParam.sclx].GetValue(frame);

            if (Animations[(int)EParam.scly] != null)
                Scaling.Y = Animations[(int)EParam.scly].GetValue(frame);

            if (Animations[(int)EParam.sclz] != null)
                Scaling.Z = Animations[(int)EParam.sclz].GetValue(frame);

            if (Animations[(int)EParam.rotx] != null)
                Rotation.X = Animations[(int)EParam.rotx].GetValue(frame);

            if (Animations[(int)EParam.roty] != null)
                Rotation.Y = Animations[(int)EParam.roty].GetValue(frame);

            if (Animations[(int)EParam.rotz] != null)
                Rotation.Z = Animations[(int)EParam.rotz].GetValue(frame);

            if (Animations[(int)EParam.posx] != null)
                Translation.X = Animations[(int)EParam.posx].GetValue(frame);

            if (Animations[(int)EParam.posy] != null)
                Translation.Y = Animations[(int)EParam.posy].GetValue(frame);

            if (Animations[(int)EParam.posz] != null)
                Translation.Z = Animations[(int)EParam.posz].GetValue(frame);
        }

        public void AddKeyFrame(EParam param, float frame, float value)
        {
            // The as cast yields null for any other AnimNode type, so that slot is replaced by a
            // new empty FCurve and its old node is dropped.
            AnimNodeFCurve node = Animations[(int)param] as AnimNodeFCurve;
            if (node == null)
            {
                node = new AnimNodeFCurve();
                Animations[(int)param] = node;
            }
            node.FCurve.AddKeyFrame(new LaFCurve.LaFCurveKey(frame, value), true);
        }
    }

}
