/*
 * Each LateUpdate, after all Update calls have moved cameras, copies the full-screen view camera's
 * position, rotation and field of view onto the gizmo camera so both render the same view.
 */
using UnityEngine;

public class CSViewBehaviour : MonoBehaviour
{
    public Camera gizmoCamera;
    void Start () {
    }

    void LateUpdate () {
        var activeView = CSInterface.CSApplication.FullScreenView;
        if(activeView != null)
        {
            var view = activeView;
            if (view != null)
            {
                var cam = view.ViewCamera;
                var gcam = gizmoCamera;
                if (cam != null && gcam != null)
                {
                    gcam.transform.position = cam.transform.position;
                    gcam.transform.rotation = cam.transform.rotation;
                    gcam.fieldOfView = cam.fieldOfView;
                }
            }
        }
    }
}
