/*
 * Holds the position, size and viewBox read from an svg element, and the xlink_href reference,
 * position and size read from a use element.
 */
namespace SVGReader
{
    class SVGObject : SVGElement
    {
        public SVGUnitSize x = new SVGUnitSize();
        public SVGUnitSize y = new SVGUnitSize();
        public SVGUnitSize width = new SVGUnitSize();
        public SVGUnitSize height = new SVGUnitSize();
        public SVGRect viewBox;
    }

    class SVGUse : SVGElement
    {
        public string xlink_href;
        public SVGUnitSize x;
        public SVGUnitSize y;
        public SVGUnitSize width;
        public SVGUnitSize height;
    }
}
