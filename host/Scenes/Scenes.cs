/*
 * Maps each scene name, the first command-line argument, to the method that builds that scene from
 * the parsed Run; Program.Run checks names against these keys and lists them in its usage line.
 */
using System;
using System.Collections.Generic;

// The scenes the start can build, by name.
public static partial class Scenes
{
	/// <summary>
	/// Lookups use the default case-sensitive comparer, so "Editor" is not found and gets the usage
	/// line and status 1.
	/// </summary>
	public static readonly Dictionary<string, Action<Run>> Builders = new Dictionary<string, Action<Run>>
	{
		{ "svg", Svg },
		{ "svgpaint", SvgPaint },
		{ "viewer", Viewer },
		{ "assem", Assem },
		{ "ao", Ao },
		{ "datagrid", DataGrid },
		{ "wrap", Wrap },
		{ "floatvalue", FloatValue },
		{ "bvh", Bvh },
		{ "texpaint", TexPaint },
		{ "pointcache", PointCache },
		{ "character", Character },
		{ "cube", Cube },
		{ "web", Web },
		{ "webext", WebExt },
		{ "zalvarix", Zalvarix },
		{ "editor", Editor },
	};
}
