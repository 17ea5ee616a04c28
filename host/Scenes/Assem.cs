using UnityEngine;

public static partial class Scenes
{
	// assem [--cache DIR]: CSAssem on one object and a main camera. Packages come from the content
	// server through http_proxy and are kept in the cache folder (DIR, else the stand-in's own).
	// Frames take real time, so downloads and the splitting thread finish while they run.
	public static void Assem(Run run)
	{
		string cache;
		if (run.Options.TryGetValue("cache", out cache))
			Application.temporaryCachePath = cache;
		Engine.RealTime = true;
		MainCamera(Vector3.zero);
		new GameObject("CSAssem").AddComponent<CSAssem>();
	}
}
