// Stand-in for UnityEngine's TextAsset and HideFlags (Unity engine is not rebuilt; see README).
using System;

namespace UnityEngine
{
    // Text data given by a scene builder (Unity loads it from the project's assets).
    public class TextAsset : Object
    {
        string content;

        public TextAsset(string text)
        {
            content = text;
        }

        public string text
        {
            get { return content; }
        }

        public override string ToString()
        {
            return content;
        }
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }
}
