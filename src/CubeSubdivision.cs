using UnityEngine;

/// <summary>
/// Debug component that builds a unit cube, subdivides it four times and turns it into a mesh with
/// the given material.
/// </summary>
public class CubeSubdivision : MonoBehaviour
{
    public Material mtl;

    // Use this for initialization
    void Start()
    {
        var p = SydeZa.MeshCreator.CreateCube(1, 1, 1, SydeZa.Float3.One);
        p.Subdivision(4);
        p.CalcNormal();

        SydeZa.ToUNITYMesh.MakeMesh(p, mtl, true);
    }

    // Update is called once per frame
    void Update()
    {

    }
}
