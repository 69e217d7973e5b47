/*
 * Tracks which VisibilityZone boxes contain this camera's position. Start collects every zone in
 * the scene as inactive. Each Update moves zones the camera has left to the inactive list and
 * zones it has entered to the active list. It then raises VisibilityChanged if the first active
 * zone differs from last frame.
 */
using System.Collections.Generic;
using UnityEngine;

public class RestrictedVisibilityCamera : MonoBehaviour
{    
    public delegate void VisibilityChangedDelegate(RestrictedVisibilityCamera cam);
    public event VisibilityChangedDelegate VisibilityChanged;

    List<VisibilityZone> activeZones = new List<VisibilityZone>();
    List<VisibilityZone> notActiveZones = new List<VisibilityZone>();

    int hiddenLayer;

    VisibilityZone[] visibilityZones;


    /// <summary>
    /// Active zones are appended as they are entered, so this is the zone entered earliest that
    /// still holds the camera; null when the camera is in none.
    /// </summary>
    public VisibilityZone ActiveZone
    {
        get
        {
            if (activeZones.Count > 0)
                return activeZones[0];

            return null;
        }
    }

    // Start is called before the first frame update
    void Start()
    {
        hiddenLayer = LayerMask.NameToLayer("HiddenObjs");
        visibilityZones = FindObjectsOfType<VisibilityZone>();
        notActiveZones.AddRange(visibilityZones);
        activeZones.Clear();
    }

    // Update is called once per frame
    void Update()
    {
        Vector3 camPos = transform.position;
        VisibilityZone oldWinner = ActiveZone;

        //update active zones and put on not active ones
        for (int i = activeZones.Count - 1; i >= 0; --i)
        {
            VisibilityZone zone = activeZones[i];
            if (zone.InsideVisibilityZone(camPos) == false)
            {
                activeZones.RemoveAt(i);
                notActiveZones.Add(zone);
            }
        }

        //process not active camera zones
        for (int i = notActiveZones.Count - 1; i >= 0; --i)
        {
            VisibilityZone zone = notActiveZones[i];
            if (zone.InsideVisibilityZone(camPos) == true)
            {
                notActiveZones.RemoveAt(i);
                activeZones.Add(zone);
            }
        }

        // Entering or leaving a zone that is not first in the active list does not raise the
        // event.
        if (ActiveZone != oldWinner && VisibilityChanged != null)
        {
            VisibilityChanged(this);
        }
    }

    private void OnPreCull()
    {       
    }

    private void OnPostRender()
    {
    }
}
