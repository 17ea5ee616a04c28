using UnityEngine;

public static partial class Scenes
{
	// svg FILE.svg: SVGBehaviour shows the file, found through the Resources folder.
	public static void Svg(Run run)
	{
		MainCamera(new Vector3(0, 0, -10));
		var obj = new GameObject("SVG");
		obj.AddComponent<SVGBehaviour>().assetName = ToResources(run.Files[0]);
	}

	// svgpaint: SVGPaint under a main camera 10 units from z=0; clicks draw polygons.
	public static void SvgPaint(Run run)
	{
		MainCamera(new Vector3(0, 0, -10));
		new GameObject("SVGPaint").AddComponent<SVGPaint>();
	}

	static Camera MainCamera(Vector3 position)
	{
		var obj = new GameObject("Main Camera");
		obj.tag = "MainCamera";
		obj.transform.position = position;
		return obj.AddComponent<Camera>();
	}
}
