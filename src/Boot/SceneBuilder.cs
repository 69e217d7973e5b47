using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Boot
{
    // Helpers for the scene builders: what the Unity editor's scene files held.
    public static class SceneBuilder
    {
        static readonly Type[] UILeafTypes =
        {
            typeof(Button), typeof(TextMeshProUGUI), typeof(Image), typeof(RawImage), typeof(Slider), typeof(Toggle)
        };

        // Fills each null UI-leaf field of the component (Button, TextMeshProUGUI, Image, RawImage, Slider,
        // Toggle, GameObject, Transform) with a new child, named after the field, holding that component.
        public static T FillUILeaves<T>(T comp) where T : Component
        {
            for (Type type = comp.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool serialized = field.IsPublic || field.IsDefined(typeof(SerializeField), false);
                    if (!serialized || field.IsInitOnly || (field.GetValue(comp) as UnityEngine.Object) != null)
                    {
                        continue;
                    }

                    if (field.FieldType == typeof(GameObject))
                    {
                        field.SetValue(comp, Child(comp.transform, field.Name).gameObject);
                    }
                    else if (field.FieldType == typeof(Transform))
                    {
                        field.SetValue(comp, Child(comp.transform, field.Name));
                    }
                    else if (Array.IndexOf(UILeafTypes, field.FieldType) >= 0)
                    {
                        field.SetValue(comp, Child(comp.transform, field.Name).gameObject.AddComponent(field.FieldType));
                    }
                }
            }
            return comp;
        }

        public static Transform Child(Transform parent, string name)
        {
            Transform child = new GameObject(name).transform;
            child.SetParent(parent, false);
            return child;
        }

        // A text file shipped in src/Data, as the TextAsset the editor would have referenced.
        public static TextAsset DataText(params string[] path)
        {
            return new TextAsset(File.ReadAllText(Path.Combine(UnityPlayer.DataPath, Path.Combine(path))));
        }
    }
}
