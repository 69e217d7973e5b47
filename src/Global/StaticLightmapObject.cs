/*
 * Removes its GameObject as soon as play starts, logging a warning if the object is not marked
 * static.
 */
using UnityEngine;

public class StaticLightmapObject : MonoBehaviour {
    private void Start() {
        bool isStatic = gameObject.isStatic;
        Destroy(gameObject);
        if (!isStatic) {
            Debug.LogWarningFormat("This object ({0}) should be static! It's meant to be a static representation of a dynamic object that's not used in the actual game!", name);
        }
    }
}
