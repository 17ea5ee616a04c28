/*
 * Holds the parsed SVG element tree: each node keeps its children, the shapes read directly into
 * it and its transform, and FindSymbol searches the tree for a symbol by id. Group, defs,
 * clip-path and symbol nodes add only the fields they carry.
 */
using System.Collections.Generic;


namespace SVGReader
{
    class SVGElement
    {
        public List<SVGElement> Children = new List<SVGElement>();

        public List<SVGGPolygon> polygons = new List<SVGGPolygon>();
        public List<SVGGPath> paths = new List<SVGGPath>();
        public List<SVGGRect> rects = new List<SVGGRect>();
        public List<SVGGCircle> circles = new List<SVGGCircle>();
        public SVGTransform transform = new SVGTransform();

        /// <summary>
        /// Searches depth-first: a node that matches returns before its children are searched, and
        /// the first match in child order wins; returns null when nothing matches.
        /// </summary>
        public SVGSymbol FindSymbol(string id)
        {
            SVGSymbol sym = this as SVGSymbol;
            if (sym != null && sym.id == id) return sym;

            foreach (SVGElement elem in Children)
            {
                SVGSymbol childSym = elem.FindSymbol(id);
                if (childSym != null) return childSym;
            }
            return null;
        }
    }

    class SVGG : SVGElement
    {
        public string id;
        public string display;
        public string clip_path;
    }
    class SVGDefs : SVGElement
    { }

    class SVGClipPath : SVGElement
    {
        public string id;
    }

    class SVGSymbol : SVGElement
    {
        public string id;
        public SVGRect viewBox;
    }

    class SVGLine
    {
        public double x1;
        public double y1;
        public double x2;
        public double y2;
    }
}
