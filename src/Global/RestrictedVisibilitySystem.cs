/*
 * Disables the renderers that the cameras' current zones list as culled. Init subscribes to
 * VisibilityChanged of each RestrictedVisibilityCamera among its children. The handler only sets a
 * flag, and the next Update rebuilds visibility once, however many cameras changed that frame.
 * Each rebuild first re-enables everything it hid before, then hides the new set.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

public class RestrictedVisibilitySystem : MonoBehaviour
{
    RestrictedVisibilityCamera[] cameras;

    /// <summary>
    /// Holds only renderers this system disabled, so the next rebuild can turn exactly those back
    /// on.
    /// </summary>
    List<MeshRenderer> hiddenRenderers = new List<MeshRenderer>(1024);
    bool mustUpdateVisibility = false;

    private void Update()
    {
        if (mustUpdateVisibility)
            DoUpdateVisibility();
    }

    public void Init()
    {
        cameras = GetComponentsInChildren<RestrictedVisibilityCamera>();

        for (int i = 0; i < cameras.Length; ++i)
        {
            cameras[i].VisibilityChanged += OnVisibilityChanged;
        }
    }

    void DoUpdateVisibility()
    {   
        // With no cameras, including before Init has run, previously hidden renderers are restored
        // and nothing new is hidden.
        if (cameras == null || cameras.Length == 0)
        {
            //revert previous hidden ones
            for (int i = 0; i < hiddenRenderers.Count; ++i)
                hiddenRenderers[i].enabled = true;

            hiddenRenderers.Clear();
        }
        else if (cameras.Length == 1)
        {  
            //revert previous hidden ones
            for (int i = 0; i < hiddenRenderers.Count; ++i)
                hiddenRenderers[i].enabled = true;

            hiddenRenderers.Clear();

            var v = cameras[0].ActiveZone;
            if (v != null)
            {
                for (int i = 0; i < v.culledObjs.Count; ++i)
                {
                    var rend = v.culledObjs[i];
                    hiddenRenderers.Add(rend);
                    rend.enabled = false;
                }                
            }
        }
        else //multi screen - hide the objs visible in ALL the cameras
        {
            //revert previous hidden ones
            for (int i = 0; i < hiddenRenderers.Count; ++i)
                hiddenRenderers[i].enabled = true;

            hiddenRenderers.Clear();

            //get visibility zones
            var z0 = cameras[0].ActiveZone;
            var z1 = cameras[1].ActiveZone;

            if (z0 != null && z1 != null)
            {
                //optmization that avoids calling both lists intersection
                if (z0 == z1)
                {
                    hiddenRenderers.AddRange(z0.culledObjs);
                    foreach (var rend in hiddenRenderers)
                        rend.enabled = false;
                }
                else
                {
                    //and compute hidden objs - to hide in all cams ==> INTERSECTION                
                    hiddenRenderers = new List<MeshRenderer>(z0.culledObjs.Intersect(z1.culledObjs));
                    //for hidden ones, make them hidden
                    foreach (var rend in hiddenRenderers)
                        rend.enabled = false;                    
                }                
            }        
        }

        // Cleared last, so one rebuild covers every change reported before it.
        mustUpdateVisibility = false;
    }


    void OnVisibilityChanged(RestrictedVisibilityCamera cam)
    {
        mustUpdateVisibility = true;
    }
}
