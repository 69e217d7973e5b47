/*
 * Collects the scene's DynamicObj components once, advances each one every physics step, then
 * sorts the list by DynamicObj.Compare. Callers take the first N objects as the highest priority
 * and have their LastSyncTime stamped.
 */
using System.Collections.Generic;
using UnityEngine;
using Shared;

public class DynamicObjectsManager : MonoBehaviour
{
	// serialized
	public float weightToExtraDmgMagnetFactor = 10.0f;
	public float maxExtraDmgMagnet = 500.0f;
	public float timeForFullExtraDmgAfterMagnet = 2.0f;
	public float maxTimeForExtraDmgAfterMagnet = 7.0f;
	public float dmgReductionMagnetOverSelf = 0.1f;

	// store in a list for faster access
	List<DynamicObj> dynamicObjs = new List<DynamicObj>();
	public List<DynamicObj> DynamicObjs {
		get { return dynamicObjs; }
	}

	void Awake() {
		ObjectTracker.RegisterObject<DynamicObjectsManager>(this);
	}

	void OnDestroy() {
		ObjectTracker.UnregisterObject<DynamicObjectsManager>(this);
	}

	void Start()
	{
		DynamicObj[] obj = FindObjectsOfType< DynamicObj >();

		// Objects created after Start are not included.
		dynamicObjs = new List<DynamicObj>(obj);
	}
		
	void FixedUpdate() {
		float fdt = Time.fixedDeltaTime;
		float time = Time.time;
		foreach(DynamicObj obj in dynamicObjs)
			obj.DoFixedUpdate(fdt, time);

		// The sort runs after the updates, so the order reflects this step.
		dynamicObjs.Sort(DynamicObj.Compare);
	}

	public void GetTopPriorityObjs(int maxObjs, ref List<DynamicObj> objs) {
		objs.Clear();

		// get top N from list, beyond there, it's not imperative to send updates
		float time = Time.time;
		// If maxObjs is 10 and there are 4 objects, 4 are returned.
		int count = Mathf.Min(maxObjs, dynamicObjs.Count);
		for(int i = 0; i < count; ++i) {
			// add and update last value
			DynamicObj dynObj = dynamicObjs[i];
			objs.Add(dynObj);
			dynObj.LastSyncTime = time;
		}
	}

	public DynamicObj FindObjById(int id) {
		// Returns the first match, or null.
		return dynamicObjs.Find(o => o.ID == id);
	}
}
