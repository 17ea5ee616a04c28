using System.IO;
using SydeZa;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
	// ao: a sphere with a MeshCollider and AOVertex, a box collider beside it on +x. APPLY is at
	// (0,0)-(100,100); the ray-length slider (0.01..10) at (0,100)-(100,132).
	public static void Ao(Run run)
	{
		MainCamera(new Vector3(0, 0, -10));
		var obj = GameObject.CreatePrimitive(PrimitiveType.Sphere);
		obj.name = "AOVertex";
		Object.DestroyImmediate(obj.GetComponent<SphereCollider>());
		obj.AddComponent<MeshCollider>();
		obj.AddComponent<AOVertex>();
		new GameObject("Box").AddComponent<BoxCollider>().transform.position = new Vector3(1.2f, 0, 0);
	}

	// datagrid: DataGridView in front of the main camera; its sliders SizeX, SizeY, CountX, CountY
	// are at x 100..300, y 0, 50, 100, 150 (30 high).
	public static void DataGrid(Run run)
	{
		MainCamera(new Vector3(5, 1.5f, -10));
		new GameObject("DataGridView").AddComponent<DataGridView>().mtl = new Material(Shader.Find("Diffuse"));
	}

	// wrap: FormatString; its text area is the top 100 pixels of the screen.
	public static void Wrap(Run run)
	{
		new GameObject("FormatString").AddComponent<FormatString>();
	}

	// floatvalue: FloatValueControl bound to a FloatObj "Value" (0.5), with a label, a slider
	// (0..1, 200x20 at the centre, 100 px up) and an input field (200x30, 50 px up) on a canvas.
	public static void FloatValue(Run run)
	{
		var canvas = UI("Canvas", null, Vector2.zero, Vector2.zero);
		canvas.gameObject.AddComponent<Canvas>();
		var control = canvas.gameObject.AddComponent<FloatValueControl>();
		control._uiLabel = UI("Label", canvas, new Vector2(0, 150), new Vector2(200, 30)).gameObject.AddComponent<Text>();
		control._uiSlider = UI("Slider", canvas, new Vector2(0, 100), new Vector2(200, 20)).gameObject.AddComponent<Slider>();
		control._uiInputField = UI("InputField", canvas, new Vector2(0, 50), new Vector2(200, 30)).gameObject.AddComponent<InputField>();
		control._uiSlider.onValueChanged.AddListener(v => control.ModifyFramSlider());
		control._uiInputField.onEndEdit.AddListener(s => control.ModifyFromInputField());
		control.SetValueObj(new FloatObj("Value", 0.5f));
	}

	static RectTransform UI(string name, RectTransform parent, Vector2 position, Vector2 size)
	{
		var rt = new GameObject(name).AddComponent<RectTransform>();
		if (parent != null) rt.SetParent(parent, false);
		rt.anchoredPosition = position;
		rt.sizeDelta = size;
		return rt;
	}

	// bvh [OUT.bvh]: a swinging tree Hips > Spine > (Head, Arm > Hand) with BVHExAll; Space starts
	// and stops the capture, which writes OUT.bvh (capture.bvh by default).
	public static void Bvh(Run run)
	{
		var hips = new GameObject("Hips");
		var spine = Joint("Spine", hips, new Vector3(0, 1, 0), Vector3.forward);
		Joint("Head", spine, new Vector3(0, 1, 0), Vector3.up);
		Joint("Hand", Joint("Arm", spine, new Vector3(0.5f, 0.8f, 0), Vector3.right), new Vector3(0.6f, 0, 0), Vector3.zero);
		hips.AddComponent<Swing>().axis = Vector3.up;
		hips.AddComponent<BVHExAll>().fileName = run.Files.Count > 0 ? run.Files[0] : "capture.bvh";
	}

	static GameObject Joint(string name, GameObject parent, Vector3 offset, Vector3 axis)
	{
		var obj = Child(name, parent);
		obj.transform.localPosition = offset;
		obj.AddComponent<Swing>().axis = axis;
		return obj;
	}

	// The animation of the bvh scene's tree: each joint swings ±45° about its axis.
	class Swing : MonoBehaviour
	{
		public Vector3 axis;

		void Update()
		{
			transform.localRotation = Quaternion.AngleAxis(Mathf.Sin(Time.time * 2) * 45, axis);
		}
	}

	// texpaint: a material with a 64x32 texture and TextureEditToPaint; its texture button is at
	// (50,100)-(150,200). The device folder /mnt/sdcard/DCIM is made for the run.
	public static void TexPaint(Run run)
	{
		Directory.CreateDirectory("/mnt/sdcard/DCIM");
		var material = new Material(Shader.Find("Diffuse"));
		material.mainTexture = new Texture2D(64, 32);
		new GameObject("Painted").AddComponent<MeshRenderer>().sharedMaterial = material;
		new GameObject("TextureEditToPaint").AddComponent<TextureEditToPaint>();
	}

	// pointcache FILE: PointCacheDeformer plays the point cache FILE (copied into the Resources
	// folder) on a quad, one cached frame every 1/30 s.
	public static void PointCache(Run run)
	{
		var mesh = new Mesh();
		mesh.vertices = new[] { Vector3.zero, Vector3.right, new Vector3(1, 1, 0), Vector3.up };
		mesh.triangles = new[] { 0, 3, 2, 0, 2, 1 };
		var obj = new GameObject("PointCache");
		obj.AddComponent<MeshFilter>().sharedMesh = mesh;
		obj.AddComponent<MeshRenderer>();
		obj.AddComponent<PointCacheDeformer>().filename = ToResources(run.Files[0]);
	}

	// Copies a file into the Resources folder; its name for Resources.Load.
	static string ToResources(string file)
	{
		string folder = Resources.Root ?? Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Resources");
		Directory.CreateDirectory(folder);
		if (Exists(file))
			File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
		return Path.GetFileNameWithoutExtension(file);
	}

	// A file named on the command line; a missing one is named in one line and not passed on.
	static bool Exists(string file)
	{
		if (!File.Exists(file))
			Engine.Log.WriteLine("Host: no such file: " + file);
		return File.Exists(file);
	}

	// character NAME [FILE…]: CharacterBehaviour with filename NAME on a placeholder model NAME
	// holding __GroupRoot > __SkeletonRoot001 > hips_bb_ and a renderer with the material "face";
	// it loads NAME (motion), NAME_opt (options) and NAME_face (face textures) from the Resources
	// folder, where the FILEs are copied.
	public static void Character(Run run)
	{
		foreach (var file in run.Files.GetRange(1, run.Files.Count - 1)) ToResources(file);
		MainCamera(new Vector3(0, 10, -40));
		var model = new GameObject(run.Files[0]);
		var group = Child("__GroupRoot", model);
		Child("hips_bb_", Child("__SkeletonRoot001", group));
		var face = Child("face", group).AddComponent<MeshRenderer>();
		face.sharedMaterial = new Material(Shader.Find("Diffuse")) { name = "face" };
		model.AddComponent<CharacterBehaviour>().filename = run.Files[0];
	}

	static GameObject Child(string name, GameObject parent)
	{
		var obj = new GameObject(name);
		obj.transform.SetParent(parent.transform, false);
		return obj;
	}

	// cube: CubeSubdivision with its material makes the subdivided cube "part".
	public static void Cube(Run run)
	{
		MainCamera(new Vector3(0, 0, -3));
		new GameObject("CubeSubdivision").AddComponent<CubeSubdivision>().mtl = new Material(Shader.Find("Diffuse"));
	}
}
