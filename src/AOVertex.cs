/*
 * Bakes a grey ambient-occlusion shade into this object's mesh vertex colors by casting rays
 * around each vertex normal. Start builds the random ray offsets that SetColor needs. An on-screen
 * button runs SetColor, and a slider sets the ray length.
 */
using UnityEngine;

public class AOVertex : MonoBehaviour
{
    /// <summary>
    /// Sixteen offsets, built once in Start and shared by every vertex; each component lies in
    /// [-0.25, 0.25].
    /// </summary>
    private Vector3[] randDir;
    private float dist = 10;


    private void SetColor()
    {
        
        var mf = gameObject.GetComponent<MeshFilter>();
        if(mf != null)
        {
            var mesh = mf.sharedMesh;
            if(mesh != null)
            {
                var childTf = transform.localToWorldMatrix;
                Color[] BakeColor = new Color[mesh.vertexCount];
                for(int i=0,end=mesh.vertexCount;i<end;i++)
                {
                    var worldPos = childTf.MultiplyPoint(mesh.vertices[i]);
                    var worldNor = childTf.MultiplyVector(mesh.normals[i]);
                    float value = 1.0f;
                    for(int j=0;j<randDir.Length;j++)
                    {
                        Ray ray = new Ray(worldPos,worldNor+randDir[j]);
                        RaycastHit hit;
                        if(Physics.Raycast(ray,out hit,dist))
                        {
                            // Closer hits darken more. With dist 10 and a hit at 2.5, value drops
                            // by (1 - 0.25) / 16 ≈ 0.047. If all rays hit at distance 0, the
                            // result is 0.
                            value -= (1.0f-Mathf.Clamp01(hit.distance/dist))/(float)randDir.Length;
                        }
                    }
                    BakeColor[i] = new Color(value,value,value);
                }
                // Writing through sharedMesh changes the mesh used by every object that shares it.
                mesh.colors = BakeColor;
            }
        }
    }

    private void MakeRandDir()
    {
        randDir = new Vector3[16];
        for( int i=0;i<randDir.Length;i++ )
        {
            randDir[i] = new Vector3(Random.Range(-0.25f,0.25f),Random.Range(-0.25f,0.25f),Random.Range(-0.25f,0.25f));
        }
    }



    private void OnGUI()
    {
        if(GUI.Button(new Rect(0,0,100,100),"APPLY"))
        {
            SetColor();
        }
        dist = GUI.HorizontalSlider(new Rect(0,100,100,32),dist,0.01f,10.0f);
    }
    void Start ()
    {
        MakeRandDir();
    }
    
    // Update is called once per frame
    void Update ()
    {
    
    }
}
