using System;
using System.Collections.Generic;

// The scenes the start can build, by name.
public static partial class Scenes
{
	public static readonly Dictionary<string, Action<Run>> Builders = new Dictionary<string, Action<Run>>
	{
		{ "svg", Svg },
		{ "svgpaint", SvgPaint },
		{ "viewer", Viewer },
		{ "web", Web },
		{ "webext", WebExt },
	};
}
