/*
 * Tags an object with paintjob name prefixes; IsPartInPaintjob returns true once the given name
 * starts with any prefix, stopping at the first match.
 */
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Vehicle
{
    public class PaintjobPart : MonoBehaviour
    {
        public string[] paintjobsForPart;

        public bool IsPartInPaintjob(string paintjobName)
        {
            bool found = false;
            for(int i = 0; !found && i < paintjobsForPart.Length; ++i)
            {
                found = paintjobName.StartsWith(paintjobsForPart[i]);
            }
            return found;
        }
    }
}
