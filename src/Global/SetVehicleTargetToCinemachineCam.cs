/*
 * Points a Cinemachine virtual camera's LookAt and Follow at cars chosen by index from
 * RaceManager.Cars. The index properties route through ChangeLookAtTarget and ChangeFollowTarget.
 * These store the index and, when the race manager and its car list exist, set or clear the
 * target. Start disables the component if there is no virtual camera. When the cars are not ready
 * yet, Start retries once at the end of the frame.
 */
using Cinemachine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SetVehicleTargetToCinemachineCam : MonoBehaviour {
    [Tooltip("The index of the vehicle this camera must look at at start. If < 0 it will be set to null")]
    public int iniVehicleIndexLookAt;
    [Tooltip("The index of the vehicle this camera must look at at start. If < 0 it will be set to null")]
    public int iniVehilceIndexFollow = -1;

    CinemachineVirtualCamera cam;
    int lookAtIndex;
    int followIndex = -1;

    public int LookAtIndex
    {
        get
        {
            return lookAtIndex;
        }

        set
        {
            ChangeLookAtTarget(value);
        }
    }

    public int FollowIndex
    {
        get
        {
            return followIndex;
        }

        set
        {
            ChangeFollowTarget(value);
        }
    }

    // Start is called before the first frame update
    private void Start()
    {
        cam = GetComponent<CinemachineVirtualCamera>();
        if (cam == null)
        {
            enabled = false;
            return;
        }

        RaceManager rm = Shared.ObjectTracker.GetObject<RaceManager>();
        if(rm != null && rm.Cars != null)
        {
            ChangeLookAtTarget(iniVehicleIndexLookAt);
            ChangeFollowTarget(iniVehilceIndexFollow);
        }else
        {
            StartCoroutine(DelayedInitialization());
        }
       
    }

    /// <summary>
    /// If vehicle look at index is negative, target next thin to look at will be left null.
    /// </summary>
    public void ChangeLookAtTarget(int index)
    {
        lookAtIndex = index;

        // Without a race manager or car list the index is still stored, but the camera's target is
        // left as it was.
        RaceManager rm = Shared.ObjectTracker.GetObject<RaceManager>();
        if (rm != null && rm.Cars != null)
        {
            var cars = rm.Cars;
            // Any index outside 0 to Length - 1 clears the target. Example: index 5 with four cars
            // sets LookAt to null.
            if (lookAtIndex >= 0 && lookAtIndex < cars.Length)
            {
                var tr = cars[lookAtIndex].transform;
                cam.LookAt = tr;
            }
            else
            {
                cam.LookAt = null;
            }
        }
    }

    /// <summary>
    /// If vehicle follow index is negative, target next thin to follow will be left null.
    /// </summary>
    public void ChangeFollowTarget(int index)
    {
        followIndex = index;

        RaceManager rm = Shared.ObjectTracker.GetObject<RaceManager>();
        if (rm != null && rm.Cars != null)
        {
            var cars = rm.Cars;
            if (followIndex >= 0 && followIndex < cars.Length)
            {
                var tr = cars[followIndex].transform;
                cam.Follow = tr;
            }
            else
            {
                cam.Follow = null;
            }
        }
    }

    public IEnumerator DelayedInitialization() {
        // Waits a single end of frame; if the cars are still missing, the targets are left
        // unchanged.
        yield return new WaitForEndOfFrame();
        ChangeLookAtTarget(iniVehicleIndexLookAt);
        ChangeFollowTarget(iniVehilceIndexFollow);
    }
}
