/*
 * Parses SVG markup into a tree of SVGElement nodes rooted at an SVGObject, turning each rect,
 * circle, path and polygon into polygons as it is read. Load(string) opens the file and passes the
 * stream to Load(Stream), which reads all the text, skips anything before the first "<svg", and
 * then walks the XML node by node. A list used as a stack holds the open containers (g, symbol,
 * defs, clipPath). Shapes are stored on the top container, and each container's end tag pops it.
 * The pixel size taken from the svg element is passed to rect and circle conversion. Any exception
 * during the stream parse gives a null result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace SVGReader
{
    class SVGReader
    {
        /// <summary>
        /// The file is opened read-only before Load(Stream) enters its try block, so a missing or
        /// locked file throws to the caller instead of returning null. The using block disposes the
        /// stream when Load(Stream) returns, whether the result is a tree or null.
        /// </summary>
        public SVGObject Load(string filename)
        {
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                return Load(fs);
            }
        }

        /// <summary>
        /// Returns null when the text holds no "&lt;svg" or when anything in reading or parsing
        /// throws. Otherwise it returns the root with its whole tree filled. The stream is read to
        /// its end from its current position.
        /// </summary>
        public SVGObject Load(Stream s)
        {
            try
            {
                SVGObject ret = null;
                // StreamReader uses a byte-order mark when one is present and otherwise decodes
                // the text as UTF-8.
                StreamReader sr = new StreamReader(s);
                string content = sr.ReadToEnd();
                // Cutting the text at the first "<svg" drops any XML declaration, doctype or
                // leading comment, so the XML reader starts at the svg element. The search is
                // case-sensitive, so a file whose root is written "<SVG" returns null.
                int startPoint = content.IndexOf("<svg");
                if (startPoint < 0)
                {
                    return null;
                }
                content = content.Substring(startPoint);
                using (StringReader stReader = new StringReader(content))
                {
                    XmlTextReader reader = new XmlTextReader(stReader);
                    // hierarchy is the stack of open containers. Its first entry is ret, and
                    // current always mirrors its last entry, so shapes are attached to the
                    // innermost open container.
                    var hierarchy = new List<SVGElement>();
                    ret = new SVGObject();
                    SVGElement current = ret;
                    // outsideSize receives the pixel position and size from the svg element's
                    // attributes. Shapes read before that happens are converted against the rect
                    // as constructed here.
                    SVGRect outsideSize = new SVGRect();
                    hierarchy.Add(current);
                    while (reader.Read())
                    {
                        // Element names are lower-cased, so "clipPath" is matched as "clippath".
                        // On EndElement nodes this is the closing tag's name, and the pop logic
                        // further down relies on it.
                        var typename = reader.Name.ToLower();
                        switch (reader.NodeType)
                        {
                            // Only start tags and end tags do any work. Text, comments, whitespace
                            // and other node types pass through without changes.
                            case XmlNodeType.Element:
                                switch (typename)
                                {
                                    // Every svg element, outer or nested, writes its attributes
                                    // into ret, the root, and recomputes outsideSize. It pushes
                                    // nothing onto the stack, so shapes inside a nested svg go to
                                    // whatever container is current.
                                    case "svg":
                                        if (reader.MoveToFirstAttribute())
                                        {
                                            do
                                            {
                                                // Attribute names are lower-cased too, so the
                                                // camel-case "viewBox" is matched as "viewbox".
                                                switch (reader.Name.ToLower())
                                                {
                                                    case "x":
                                                        ret.x = SVGUnitSize.Parse(reader.Value);
                                                        break;

                                                    case "y":
                                                        ret.y = SVGUnitSize.Parse(reader.Value);
                                                        break;

                                                    case "width":
                                                        ret.width = SVGUnitSize.Parse(reader.Value);
                                                        break;

                                                    case "height":
                                                        ret.height = SVGUnitSize.Parse(reader.Value);
                                                        break;

                                                    case "viewbox":
                                                        ret.viewBox = SVGRect.Parse(reader.Value);
                                                        break;
                                                }
                                            }
                                            while (reader.MoveToNextAttribute());
                                            reader.MoveToElement();
                                            // The sizes are converted with no reference size, so a
                                            // percent value gives its bare number: width="50%"
                                            // becomes 50, while width="2in" becomes 192. The
                                            // vertical flag is true for y and height.
                                            outsideSize.x = SVGUnitSize.GetPixel(ret.x, null, false);
                                            outsideSize.y = SVGUnitSize.GetPixel(ret.y, null, true);
                                            outsideSize.width = SVGUnitSize.GetPixel(ret.width, null, false);
                                            outsideSize.height = SVGUnitSize.GetPixel(ret.height, null, true);
                                        }
                                        break;
                                    // The rect is read into a temporary SVGGRect and converted
                                    // with outsideSize. Only the resulting polygons are kept on
                                    // the current container; the rect object itself is not stored.
                                    case "rect":
                                        {
                                            SVGGRect w = new SVGGRect();
                                            if (reader.MoveToFirstAttribute())
                                            {
                                                do
                                                {
                                                    switch (reader.Name.ToLower())
                                                    {
                                                        case "x":
                                                            w.x = SVGUnitSize.Parse(reader.Value);
                                                            break;

                                                        case "y":
                                                            w.y = SVGUnitSize.Parse(reader.Value);
                                                            break;

                                                        case "width":
                                                            w.width = SVGUnitSize.Parse(reader.Value);
                                                            break;

                                                        case "height":
                                                            w.height = SVGUnitSize.Parse(reader.Value);
                                                            break;

                                                        // The style attribute holds several declarations in
                                                        // one string and is passed whole to the one-argument
                                                        // AddParse.
                                                        case "style":
                                                            w.style.AddParse(reader.Value);
                                                            break;

                                                        // These presentation attributes go to the same style
                                                        // through the two-argument AddParse, under their own
                                                        // lower-cased name. Other attributes on a shape,
                                                        // such as id or transform, are skipped.
                                                        case "fill":
                                                        case "stroke":
                                                        case "stroke-width":
                                                        case "fill-rule":
                                                            w.style.AddParse(reader.Name.ToLower(), reader.Value);
                                                            break;
                                                    }
                                                }
                                                while (reader.MoveToNextAttribute());
                                                reader.MoveToElement();
                                            }
                                            // Conversion runs only after every attribute has been
                                            // read, so the order of attributes in the tag does not
                                            // matter. A rect with no attributes is still
                                            // converted, using its default fields.
                                            current.polygons.AddRange(w.ConvertToPolygon(outsideSize));
                                        }
                                        break;

                                    // Same pattern as rect, using cx, cy and r. The circle is
                                    // converted with outsideSize and a fixed 100, and only the
                                    // resulting polygons are kept.
                                    case "circle":
                                        {
                                            SVGGCircle w = new SVGGCircle();
                                            if (reader.MoveToFirstAttribute())
                                            {
                                                do
                                                {
                                                    switch (reader.Name.ToLower())
                                                    {
                                                        case "cx":
                                                            w.cx = SVGUnitSize.Parse(reader.Value);
                                                            break;

                                                        case "cy":
                                                            w.cy = SVGUnitSize.Parse(reader.Value);
                                                            break;

                                                        case "r":
                                                            w.r = SVGUnitSize.Parse(reader.Value);
                                                            break;

                                                        case "style":
                                                            w.style.AddParse(reader.Value);
                                                            break;

                                                        case "fill":
                                                        case "stroke":
                                                        case "stroke-width":
                                                        case "fill-rule":
                                                            w.style.AddParse(reader.Name.ToLower(), reader.Value);
                                                            break;
                                                    }
                                                }
                                                while (reader.MoveToNextAttribute());
                                                reader.MoveToElement();
                                            }
                                            current.polygons.AddRange(w.ConvertToPolygon(outsideSize, 100));
                                        }
                                        break;

                                    // A path keeps only its d data, parsed into SVGPathPoint
                                    // entries, and is converted with a fixed 10 and no reference
                                    // size.
                                    case "path":
                                        {
                                            SVGGPath w = new SVGGPath();
                                            if (reader.MoveToFirstAttribute())
                                            {
                                                do
                                                {
                                                    switch (reader.Name.ToLower())
                                                    {
                                                        case "d":
                                                            w.points = SVGPathPoint.Parse(reader.Value);
                                                            break;

                                                        case "style":
                                                            w.style.AddParse(reader.Value);
                                                            break;

                                                        case "fill":
                                                        case "stroke":
                                                        case "stroke-width":
                                                        case "fill-rule":
                                                            w.style.AddParse(reader.Name.ToLower(), reader.Value);
                                                            break;
                                                    }
                                                }
                                                while (reader.MoveToNextAttribute());
                                                reader.MoveToElement();
                                            }
                                            current.polygons.AddRange(w.ConvertToPolygon(10));
                                        }
                                        break;

                                    // Unlike the other shapes, a polygon is stored as the
                                    // SVGGPolygon itself, with its points, display value and
                                    // style, and has no conversion step.
                                    case "polygon":
                                        {
                                            SVGGPolygon w = new SVGGPolygon();
                                            if (reader.MoveToFirstAttribute())
                                            {
                                                do
                                                {
                                                    switch (reader.Name.ToLower())
                                                    {
                                                        case "points":
                                                            w.points = SVGGPolygon.ParsePoints(reader.Value);
                                                            break;

                                                        case "display":
                                                            w.display = reader.Value;
                                                            break;

                                                        case "style":
                                                            w.style.AddParse(reader.Value);
                                                            break;

                                                        case "fill":
                                                        case "stroke":
                                                        case "stroke-width":
                                                        case "fill-rule":
                                                            w.style.AddParse(reader.Name.ToLower(), reader.Value);
                                                            break;
                                                    }
                                                }
                                                while (reader.MoveToNextAttribute());
                                                reader.MoveToElement();
                                            }
                                            current.polygons.Add(w);
                                        }
                                        break;

                                    // defs, clipPath, symbol and g all follow the same push
                                    // pattern. The new node becomes a child of current, then
                                    // becomes current and the top of the stack, so every following
                                    // element up to its end tag lands inside it. The push comes
                                    // before the attribute loop, which only fills fields on w.
                                    case "defs":
                                        {
                                            SVGDefs w = new SVGDefs();
                                            current.Children.Add(w);
                                            current = w;
                                            hierarchy.Add(current);
                                            if (reader.MoveToFirstAttribute())
                                            {
                                                do
                                                {
                                                    switch (reader.Name.ToLower())
                                                    {
                                                    }
                                                }
                                                while (reader.MoveToNextAttribute());
                                                // MoveToElement takes the reader back from the last
                                                // attribute to the element node. Without it,
                                                // IsEmptyElement below would read false on the
                                                // attribute, and a self-closing container would
                                                // never be popped.
                                                reader.MoveToElement();
                                            }
                                        }
                                        break;

                                    // clipPath keeps only its id. Shapes inside it are collected
                                    // as its polygons, in the same way as for any other container.
                                    case "clippath":
                                        {
                                            SVGClipPath w = new SVGClipPath();
                                            current.Children.Add(w);
                                            current = w;
                                            hierarchy.Add(current);
                                            if (reader.MoveToFirstAttribute())
                                            {
                                                do
                                                {
                                                    switch (reader.Name.ToLower())
                                                    {
                                                        case "id":
                                                            w.id = reader.Value;
                                                            break;
                                                    }
                                                }
                                                while (reader.MoveToNextAttribute());
                                                reader.MoveToElement();
                                            }
                                        }
                                        break;

                                    // A symbol records its id and viewBox. SVGToUnityMesh skips
                                    // symbols during its normal traversal and draws them only when
                                    // a use element refers to their id.
                                    case "symbol":
                                        {
                                            SVGSymbol w = new SVGSymbol();
                                            current.Children.Add(w);
                                            current = w;
                                            hierarchy.Add(current);
                                            if (reader.MoveToFirstAttribute())
                                            {
                                                do
                                                {
                                                    switch (reader.Name.ToLower())
                                                    {
                                                        case "id":
                                                            w.id = reader.Value;
                                                            break;
                                                        
                                                        case "viewbox":
                                                            w.viewBox = SVGRect.Parse(reader.Value);
                                                            break;
                                                    }
                                                }
                                                while (reader.MoveToNextAttribute());
                                                reader.MoveToElement();
                                            }
                                        }
                                        break;

                                    // A g records id, display, clip-path and transform. The
                                    // clip-path value is stored exactly as written, for example
                                    // "url(#c1)", and is not resolved here.
                                    case "g":
                                        {
                                            SVGG w = new SVGG();
                                            current.Children.Add(w);
                                            current = w;
                                            hierarchy.Add(current);
                                            if (reader.MoveToFirstAttribute())
                                            {
                                                do
                                                {
                                                    switch (reader.Name.ToLower())
                                                    {
                                                        case "id":
                                                            w.id = reader.Value;
                                                            break;

                                                        case "display":
                                                            w.display = reader.Value;
                                                            break;

                                                        case "clip-path":
                                                            w.clip_path = reader.Value;
                                                            break;

                                                        case "transform":
                                                            w.transform = SVGTransform.Parse(reader.Value);
                                                            break;
                                                    }
                                                }
                                                while (reader.MoveToNextAttribute());
                                                reader.MoveToElement();
                                            }
                                        }
                                        break;

                                    // use is added as a child of current but is not pushed onto
                                    // the stack. Any elements nested inside a use tag therefore
                                    // attach to the enclosing container, not to the use.
                                    case "use":
                                        {
                                            SVGUse w = new SVGUse();
                                            current.Children.Add(w);
                                            if (reader.MoveToFirstAttribute())
                                            {
                                                do
                                                {
                                                    switch (reader.Name.ToLower())
                                                    {
                                                        // The match is on the qualified name after
                                                        // lower-casing. Only the "xlink:href" form is
                                                        // recognised, and a plain href attribute is skipped.
                                                        case "xlink:href":
                                                            w.xlink_href = reader.Value;
                                                            break;

                                                        case "x":
                                                            w.x = SVGUnitSize.Parse(reader.Value);
                                                            break;

                                                        case "y":
                                                            w.y = SVGUnitSize.Parse(reader.Value);
                                                            break;

                                                        case "width":
                                                            w.width = SVGUnitSize.Parse(reader.Value);
                                                            break;

                                                        case "height":
                                                            w.height = SVGUnitSize.Parse(reader.Value);
                                                            break;

                                                        case "transform":
                                                            w.transform = SVGTransform.Parse(reader.Value);
                                                            break;
                                                    }
                                                }
                                                while (reader.MoveToNextAttribute());
                                                reader.MoveToElement();
                                            }
                                        }
                                        break;
                                }
                                // A self-closing container has no end tag: pop it at once.
                                if (reader.IsEmptyElement && (typename == "g" || typename == "symbol" || typename == "defs" || typename == "clippath"))
                                {
                                    // Remove finds the node by reference. Because every container
                                    // is a new object, this takes off the top entry, and current
                                    // becomes the entry below it.
                                    hierarchy.Remove(current);
                                    current = hierarchy[hierarchy.Count - 1];
                                }
                                break;

                            // Text content is dropped, so elements such as title or text add
                            // nothing to the tree.
                            case XmlNodeType.Text:
                                break;

                            // Only container end tags pop. Closing tags of shapes, use or svg
                            // change nothing. The XML reader rejects mismatched tags, so each pop
                            // pairs with the push made by the matching start tag, and the root
                            // entry stays at the bottom.
                            case XmlNodeType.EndElement:
                                switch (typename)
                                {
                                    case "g":
                                    case "symbol":
                                    case "defs":
                                    case "clippath":
                                        hierarchy.Remove(current);
                                        current = hierarchy[hierarchy.Count - 1];
                                        break;
                                }
                                break;
                        }
                    }
                    reader.Close();
                }
                // The tree is returned only after the whole document has been read. A failure
                // part-way through goes to the catch instead.
                return ret;
            }
            catch (Exception)
            {
            }
            // Any exception ends here, including XML syntax errors and anything thrown by the
            // attribute parsers or shape conversions, and the partly built tree is dropped.
            return null;
        }
    }
}
