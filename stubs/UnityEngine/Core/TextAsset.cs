// Stand-in for UnityEngine's TextAsset and HideFlags (Unity engine is not rebuilt; see README).
using System;
using System.Text;

namespace UnityEngine
{
    // Text data given by a scene builder (Unity loads it from the project's assets).
    public class TextAsset : Object
    {
        string content;

        public TextAsset() : this("")
        {
        }

        public TextAsset(string text)
        {
            content = text;
        }

        public string text
        {
            get { return content; }
        }

        public byte[] bytes
        {
            get { return Encoding.UTF8.GetBytes(content); }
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
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }
}
