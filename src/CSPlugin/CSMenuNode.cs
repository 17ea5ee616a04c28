/*
 * Builds a menu tree from slash-separated paths: each path segment becomes a child keyed by its
 * text, and the last segment holds the argument. Add peels off the first segment, reuses or
 * creates that child, and recurses on the rest.
 */
using System;
using System.Collections.Generic;
using CSPlugin;

namespace CSPlugin
{
    public class CSMenuNode
    {
        /// <summary>
        /// 名前
        /// </summary>
        public string Name = null;

        /// <summary>
        /// メニュー名を返す。
        /// Nameを返すので、中の空白もすべて返る。
        /// </summary>
        public string MenuName { get { return Name; } }

        public Dictionary<String, CSMenuNode> Children = new Dictionary<string, CSMenuNode>();

        public object Argument = null;

        public void Add(string menuItem, object arg)
        {
            if (menuItem.IndexOf('/') >= 0)
            {
                String[] names = menuItem.Split(new char[] {'/'});
                String item0 = names[0];
                if (Children.ContainsKey(item0))
                {
                    // For "File/Open/Recent", item0 is "File" and the child receives
                    // "Open/Recent"; empty segments, as in "A//B", become children named by the
                    // empty string.
                    Children[item0].Add(menuItem.Substring(item0.Length+1), arg);
                }
                else
                {
                    CSMenuNode node = new CSMenuNode();
                    node.Name = item0;
                    node.Add(menuItem.Substring(item0.Length+1), arg);
                    Children.Add(item0, node);
                }
            }
            else
            {
                if (!Children.ContainsKey(menuItem))
                {
                    CSMenuNode node = new CSMenuNode() ;
                    node.Name = menuItem;
                    node.Argument = arg;
                    Children.Add(menuItem, node);
                }
                else
                {
                    // Re-adding an existing leaf replaces its Argument only when arg is not null,
                    // so a null never erases an argument set before.
                    if (arg != null)
                    {
                        CSMenuNode node = Children[menuItem];
                        node.Argument = arg;
                    }
                }
            }
        }
    }
}
