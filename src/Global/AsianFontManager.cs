/*
 * Swaps TextMeshPro fonts and materials between two parallel sets, depending on whether the
 * current language is one of a fixed list. One instance is kept across scene loads: Start destroys
 * later duplicates, and Instance searches the scene for one if none has registered yet.
 * SetIsAsianLanguage stores the flag and re-skins every label under the menu manager, the in-game
 * UI manager and the loading screen, inactive ones included. Fonts and materials are paired by
 * array index, so latinFonts[i] must match asianFonts[i], and the two material arrays must line up
 * the same way.
 */
using UnityEngine;
using Menus;
using TMPro;

public class AsianFontManager : MonoBehaviour {
    //MUST BE UPDATED IF MORE LANGUAGES ARE IMPLEMENTED
    public readonly string[] AsianLanguages = new string[] {
        "CHINESE",
        "JAPANESE",
        "RUSSIAN"
    };

    private static AsianFontManager instance;
    public static AsianFontManager Instance { get {
            if (instance == null)
                Create();
            return instance;
        } }
    /// <summary>
    /// Finds an existing component rather than creating one; if none is loaded, it logs a warning
    /// and returns null, and the next call searches again.
    /// </summary>
    public static AsianFontManager Create() {
        if (instance == null) {
            instance = FindObjectOfType<AsianFontManager>();
            if (instance == null) {
                Logger.LogWarning(LogChannels.Menus, "Couldn't find the Asian Font Manager!");
            }
        }
        return instance;
    }

    public TMP_FontAsset[] latinFonts;
    public TMP_FontAsset[] asianFonts;
    public Material[] latinTextMaterials;
    public Material[] asianTextMaterials;

    private bool isAsianLanguage;

    public bool CurrLangAsian { get { return isAsianLanguage; } }

    private void Start() {
        // A manager that arrives with a later scene destroys its own GameObject, so the first one
        // stays the singleton.
        if (instance != null && instance != this) {
            Destroy(gameObject);
        } else {
            instance = this;
            DontDestroyOnLoad(gameObject);
        }
    }

    public bool IsAsianLanguage(string language) {
        bool isAsian = false;
        // Upper-casing makes the match case-insensitive, e.g. "japanese" becomes "JAPANESE"; a
        // null language throws here.
        string t = language.ToUpper();
        // The loop stops at the first match.
        for (int i = 0; !isAsian && i < AsianLanguages.Length; ++i) {
            isAsian = AsianLanguages[i] == t;
        }
        return isAsian;
    }

    public void SetIsAsianLanguage(bool isAsian) {
        Logger.LogFormat(LogChannels.Menus, "Setting language to be asian: {0}", isAsian);
        this.isAsianLanguage = isAsian;
        //Trigger a text change, since languages swap
        UpdateAllTexts();
    }

    public void UpdateAllTexts() {
        TextMeshProUGUI[] labels;

        //MenuManagerUUI
        MenuManagerUUI menuManager = FindObjectOfType<MenuManagerUUI>();
        if (menuManager != null) {
            // Passing true includes inactive children, so hidden panels also switch and show the
            // right font when they are enabled later.
            labels = menuManager.GetComponentsInChildren<TextMeshProUGUI>(true);
            UpdateTextsInLabels(labels);
        }

        //InGameUIManager
        InGameUIManagerUUI uuiManager = FindObjectOfType<InGameUIManagerUUI>();
        if (uuiManager != null) {
            labels = uuiManager.GetComponentsInChildren<TextMeshProUGUI>(true);
            UpdateTextsInLabels(labels);
        }

        //Loading Screens
        LoadingScreenController loadScreen = FindObjectOfType<LoadingScreenController>();
        if (loadScreen != null) {
            labels = loadScreen.GetComponentsInChildren<TextMeshProUGUI>(true);
            UpdateTextsInLabels(labels);
        }

    }

    /// <summary>
    /// Each label is looked up by its current font in the opposite set and takes the font at the
    /// same index. A label using latinFonts[1] switches to asianFonts[1] only if asianFonts has at
    /// least two entries. Labels whose font is not in that set, such as ones already switched, are
    /// left alone, so calling this twice changes nothing.
    /// </summary>
    private void UpdateTextsInLabels(TextMeshProUGUI[] labels) {
        for (int i = 0; i < labels.Length; ++i) {
            TextMeshProUGUI label = labels[i];
            var currFont = label.font;
            var currMaterial = label.fontSharedMaterial;

            if (isAsianLanguage) {
                //Switch to Asian
                int fontIndex = System.Array.IndexOf(latinFonts, currFont);
                if (fontIndex >= 0 && fontIndex < asianFonts.Length) {
                    label.font = asianFonts[fontIndex];
                }

                int materialIndex = System.Array.IndexOf(latinTextMaterials, currMaterial);
                if (materialIndex >= 0 && materialIndex < asianTextMaterials.Length) {
                    // Setting the shared material assigns the asset itself, rather than making a
                    // material instance for each label.
                    label.fontSharedMaterial = asianTextMaterials[materialIndex];
                }
            } else {
                //Switch to Latin
                int fontIndex = System.Array.IndexOf(asianFonts, currFont);
                if (fontIndex >= 0 && fontIndex < latinFonts.Length) {
                    label.font = latinFonts[fontIndex];
                }

                int materialIndex = System.Array.IndexOf(asianTextMaterials, currMaterial);
                if (materialIndex >= 0 && materialIndex < latinTextMaterials.Length) {
                    label.fontSharedMaterial = latinTextMaterials[materialIndex];
                }
            }
        }
    }

}
