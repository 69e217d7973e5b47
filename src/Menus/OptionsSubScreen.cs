/*
 * A component for one page of the options screen. It adds its focusable widgets and their labels
 * to the parent OptionsScreen's shared iterativeWidgets and labels lists when shown, and removes
 * them when hidden. Both show and hide rebuild the parent lists, then focus the first remaining
 * widget, or set FocusedWidget to -1 when none are left. Because OptionsScreen.FocusControl pairs
 * widgets with labels by index, each subscreen's labels array must line up with its
 * iterativeWidgets array.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Rewired;
using UnityEngine.SceneManagement;
using Shared;
using Shared.Menus;

namespace Menus
{
    public class OptionsSubScreen : MonoBehaviour
    {
        /// <summary>
        /// Localization key for the subscreen title, which OptionsScreen looks up and displays.
        /// </summary>
        public string nonLocTitle = "";

        public GameObject[] iterativeWidgets;
        public TextMeshProUGUI[] labels;

        private OptionsScreen screen;


        private void Start()
        {
            // Show and hide may run before Start, so both look up the parent screen themselves if
            // this field is still null.
            screen = GetComponentInParent<OptionsScreen>();
        }

        public void HideSubscreen()
        {
            if (screen == null)
            {
                screen = GetComponentInParent<OptionsScreen>();
            }

            // Every widget in this page is unfocused before removal so it does not stay
            // highlighted while hidden; widgets from other pages keep their order.
            List<GameObject> allWidgets = new List<GameObject>(screen.iterativeWidgets);
            for (int i = 0; i < iterativeWidgets.Length; ++i)
            {
                screen.FocusControl(iterativeWidgets[i], false);
                allWidgets.Remove(iterativeWidgets[i]);
            }

            List<TextMeshProUGUI> allLabels = new List<TextMeshProUGUI>(screen.labels);
            for (int i = 0; i < labels.Length; ++i)
            {
                allLabels.Remove(labels[i]);
            }

            screen.iterativeWidgets = allWidgets.ToArray();
            screen.labels = allLabels;
            // Once the lists are rebuilt, focus is reset to the first remaining widget and the
            // rest are unfocused.
            if (screen.iterativeWidgets.Length != 0)
            {
                for (int i = 1; i < screen.iterativeWidgets.Length; ++i)
                {
                    screen.FocusControl(screen.iterativeWidgets[i], false);
                }

                screen.FocusControl(screen.iterativeWidgets[0], true);
                screen.FocusedWidget = 0;
            }
            else
            {
                screen.FocusedWidget = -1;
            }

            // The object is deactivated only after the lists are rebuilt.
            gameObject.SetActive(false);
        }

        public void ShowSubscreen()
        {
            if (screen == null)
            {
                screen = GetComponentInParent<OptionsScreen>();
            }

            // The object is activated first, before its widgets are added and focused.
            gameObject.SetActive(true);

            List<GameObject> allWidgets = new List<GameObject>(screen.iterativeWidgets);
            for (int i = 0; i < iterativeWidgets.Length; ++i)
            {
                // Widgets and labels already in the shared lists are skipped, so showing an
                // already visible page adds no duplicates; new entries go at the end.
                if (allWidgets.IndexOf(iterativeWidgets[i]) < 0)
                {
                    allWidgets.Add(iterativeWidgets[i]);
                }
            }

            List<TextMeshProUGUI> allLabels = new List<TextMeshProUGUI>(screen.labels);
            for (int i = 0; i < labels.Length; ++i)
            {
                if (allLabels.IndexOf(labels[i]) < 0)
                {
                    allLabels.Add(labels[i]);
                }
            }

            screen.iterativeWidgets = allWidgets.ToArray();
            screen.labels = allLabels;
            if (screen.iterativeWidgets.Length != 0)
            {
                for (int i = 1; i < screen.iterativeWidgets.Length; ++i)
                {
                    screen.FocusControl(screen.iterativeWidgets[i], false);
                }

                screen.FocusControl(screen.iterativeWidgets[0], true);
                screen.FocusedWidget = 0;
            }
            else
            {
                screen.FocusedWidget = -1;
            }
        }
    }
}
