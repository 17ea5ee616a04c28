/*
 * A named tree of animation channels. Each group holds its own channel list and its child groups,
 * and lookups match on target name, optionally also on axis. A recursive search checks all of a
 * group's direct entries first, then descends into the children one at a time in list order, so a
 * direct match wins over a deeper one. The overloads without the recursive flag look only at this
 * group's own channels.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace SydeZa
{
    public class AnimNodeGroup
    {
        public string           Name;
        
        public List<AnimNode>   AnimationList = new List<AnimNode>();    // アニメーションリスト
        
        public List<AnimNodeGroup> Groups = new List<AnimNodeGroup>();	// サブグループ
        
        /// <summary>
        /// Matches against child names only, never against this group's own Name. Returns null when
        /// nothing matches.
        /// </summary>
        public AnimNodeGroup FindGroup(string name, bool recursive)
        {
            foreach (AnimNodeGroup ag in this.Groups)
            {
                if (ag.Name == name)
                {
                    return ag;
                }
            }
            if (recursive)
            {
                foreach (AnimNodeGroup ag in this.Groups)
                {
                    AnimNodeGroup ag2 = ag.FindGroup(name, recursive);
                    if (ag2 != null)
                    {
                        return ag2;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Ignores the axis, so when one name has separate X, Y and Z channels this returns
        /// whichever was added first.
        /// </summary>
        public AnimNode FindAnimNode(string name, bool recursive)
        {
            foreach (AnimNode an in this.AnimationList)
            {
            	if (an.TargetName == name)
            	{
					return an;
            	}
            }
            if (recursive)
            {
                foreach (AnimNodeGroup ag in this.Groups)
                {
                    AnimNode an = ag.FindAnimNode(name, recursive);
                    if (an != null)
                    {
                        return an;
                    }
                }
            }
            return null;
        }

        public AnimNode FindAnimNode(string name, EAnimAxis axis, bool recursive)
        {
            foreach (AnimNode an in this.AnimationList)
            {
            	if (an.TargetName == name && an.TargetAxis == axis)
            	{
					return an;
            	}
            }
            if (recursive)
            {
                foreach (AnimNodeGroup ag in this.Groups)
                {
                    AnimNode an = ag.FindAnimNode(name, axis, recursive);
                    if (an != null)
                    {
                        return an;
                    }
                }
            }
            return null;
        }

        public AnimNode FindAnimNode(string name)
        {
            foreach (AnimNode an in this.AnimationList)
            {
            	if (an.TargetName == name)
            	{
					return an;
            	}
            }
            return null;
        }

        public AnimNode FindAnimNode(string name, EAnimAxis axis)
        {
            foreach (AnimNode an in this.AnimationList)
            {
            	if (an.TargetName == name && an.TargetAxis == axis)
            	{
					return an;
            	}
            }
            return null;
        }

        /// <summary>
        /// Collects every channel with that name in this group only, not in its children. Returns
        /// an empty list, never null, when none match.
        /// </summary>
        public List<AnimNode> FindAnimNodes(string name)
        {
			List<AnimNode> nodes = new List<AnimNode>();
            foreach (AnimNode an in this.AnimationList)
            {
            	if (an.TargetName == name )
            	{
					nodes.Add(an);
            	}
            }
            
            return nodes;
        }        
    }
}
