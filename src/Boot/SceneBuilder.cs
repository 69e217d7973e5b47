using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using Shared.Inputs;
using Shared.Menus;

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
        // Toggle, GameObject, Transform, UUIKeyButton, UUILabelWithButton) with a new child, named after the
        // field, holding that component.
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
                    else if (field.FieldType == typeof(UUIKeyButton))
                    {
                        field.SetValue(comp, KeyButton(comp.transform, field.Name, GamepadButtonType.A, null, null));
                    }
                    else if (field.FieldType == typeof(UUILabelWithButton))
                    {
                        UUILabelWithButton prompt = Child(comp.transform, field.Name).gameObject.AddComponent<UUILabelWithButton>();
                        prompt.label = Label(prompt.transform, "label");
                        prompt.buttonIcon = Child(prompt.transform, "buttonIcon").gameObject.AddComponent<Image>();
                        field.SetValue(comp, prompt);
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

        // A screen of a menu manager: a child named after its type
        public static T Screen<T>(Transform parent) where T : Component
        {
            return Child(parent, typeof(T).Name).gameObject.AddComponent<T>();
        }

        // A text localized by its key (no key: the code sets the text)
        public static TextMeshProUGUI Label(Transform parent, string name, string locId = null)
        {
            TextMeshProUGUI label = Child(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
            if (locId != null)
            {
                label.gameObject.AddComponent<UUILocalize>().locId = locId;
            }
            return label;
        }

        // Count children named name0, name1..., each holding a T
        public static T[] Leaves<T>(Transform parent, string name, int count) where T : Component
        {
            T[] leaves = new T[count];
            for (int i = 0; i < count; i++)
            {
                leaves[i] = Child(parent, name + i).gameObject.AddComponent<T>();
            }
            return leaves;
        }

        // A button with a localized label whose onClick calls the screen's callback, as the editor wired it
        public static Button Button(Transform parent, string name, string locId, UnityAction onClick)
        {
            Button button = Label(parent, name, locId).gameObject.AddComponent<Button>();
            if (onClick != null)
            {
                button.onClick.AddListener(onClick);
            }
            return button;
        }

        // A button showing the icon of the pad button (or key) that presses it
        public static UUIKeyButton KeyButton(Transform parent, string name, GamepadButtonType key, string locId, UnityAction onClick)
        {
            UUIKeyButton keyButton = Button(parent, name, locId, onClick).gameObject.AddComponent<UUIKeyButton>();
            keyButton.key = key;
            keyButton.keyIcon = Child(keyButton.transform, "keyIcon").gameObject.AddComponent<Image>();
            return keyButton;
        }

        // Sets the fields of target from a data file, one field a line: "path = value". A path names a field,
        // then the fields inside it, separated by '.'; a number indexes an array or list, which grows to hold it.
        // "[path]" starts a section whose lines' paths are relative to it; '#' starts a comment line.
        public static void LoadFields(object target, TextAsset data)
        {
            string section = "";
            string[] lines = data.text.Split('\n');
            for (int n = 0; n < lines.Length; n++)
            {
                string line = lines[n].Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim() + ".";
                    continue;
                }

                int separator = line.IndexOf('=');
                if (separator <= 0)
                {
                    throw new FormatException(string.Format("Data file, line {0}: expected \"path = value\"", n + 1));
                }
                string[] path = (section + line.Substring(0, separator).Trim()).Split('.');
                SetPath(target, path, 0, line.Substring(separator + 1).Trim());
            }
        }

        static object SetPath(object owner, string[] path, int depth, string value)
        {
            Type type;
            object current;
            FieldInfo field = null;
            IList list = owner as IList;
            int index = -1;
            if (list != null)
            {
                index = int.Parse(path[depth], CultureInfo.InvariantCulture);
                type = owner is Array ? owner.GetType().GetElementType() : owner.GetType().GetGenericArguments()[0];
                current = index < list.Count ? list[index] : null;
            }
            else
            {
                field = owner.GetType().GetField(path[depth], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null)
                {
                    throw new FormatException("Data file: no field " + path[depth] + " in " + owner.GetType().Name);
                }
                type = field.FieldType;
                current = field.GetValue(owner);
            }

            if (depth == path.Length - 1)
            {
                current = type == typeof(string) ? value
                        : type.IsEnum ? Enum.Parse(type, value)
                        : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            else
            {
                if (current == null)
                {
                    current = type.IsArray ? Array.CreateInstance(type.GetElementType(), 0) : Activator.CreateInstance(type);
                }
                current = SetPath(current, path, depth + 1, value);
            }

            if (list == null)
            {
                field.SetValue(owner, current);
                return owner;
            }

            // Grow the list (an array is replaced by a longer copy)
            if (owner is Array array && index >= array.Length)
            {
                Array longer = Array.CreateInstance(type, index + 1);
                Array.Copy(array, longer, array.Length);
                list = longer;
            }
            while (list.Count <= index)
            {
                list.Add(type.IsValueType ? Activator.CreateInstance(type) : null);
            }
            list[index] = current;
            return list;
        }

        // A text file shipped in src/Data, as the TextAsset the editor would have referenced.
        public static TextAsset DataText(params string[] path)
        {
            return new TextAsset(File.ReadAllText(Path.Combine(UnityPlayer.DataPath, Path.Combine(path))));
        }
    }
}
