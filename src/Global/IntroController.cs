/*
 * Runs the startup intro: it fades in a logo, then a localized save warning, then a loading image
 * while the menus scene loads in the background. Two enums drive it. State picks which UI element
 * is animated, and SubState picks fade-in, hold or fade-out. Update adds frame time to one shared
 * timer and dispatches on SubState, and each phase resets the timer when it hands off. Start has
 * to run first: it hides everything, creates localization, applies graphics options and starts a
 * coroutine that later picks the language from the system culture.
 */
using System.Collections;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Shared;
using Shared.Menus;

public class IntroController : MonoBehaviour
{
    //================================================================
    //
    // STATE
    //
    //================================================================

    public enum State
    {
        /// <summary>
        /// Order matters because UpdateFadingOut advances with state++. PublisherLogo is stepped
        /// over there, so the sequence actually shown is Logo, Warning, Loading.
        /// </summary>
        Logo = 0,
        PublisherLogo,
        Warning,
        Loading,

        Count
    };

    public enum SubState
    {
        FadingIn = 0,
        Showing,
        FadingOut,

        Count
    };

    /// <summary>
    /// Seconds per fade. Both fade updates divide the timer by this value.
    /// </summary>
    public float fadeTime = 0.5f;
    /// <summary>
    /// Seconds that a Logo or Warning screen holds at full opacity before fading out, unless a key
    /// ends the hold early.
    /// </summary>
    public float showTime = 2.0f;

    public TextAsset localization;
    public RawImage logoTexture;
    public RawImage publisherLogoTexture;
    public RawImage loadWarningTexture;
    public TextMeshProUGUI loadWarningLabel;
    public RawImage loadingGameTexture;
    public Slider loadingProgressBar;

    State state;
    SubState substate;
    /// <summary>
    /// Seconds spent in the current substate. It is reset to zero on every substate change, so any
    /// overshoot past fadeTime or showTime is dropped.
    /// </summary>
    float timer;

    /// <summary>
    /// Together with loadingOp, this keeps the menus load from starting more than once, even though
    /// UpdateShowing calls LoadMenus every frame.
    /// </summary>
    bool menusLoaded;
    AsyncOperation loadingOp;

    // UNITY CALLBACKS

    private void Awake()
    {
        // Created here so the instance exists by the time Start reads GameSetupInfo.Instance.
        GameSetupInfo.Create();

        ObjectTracker.RegisterObject(this);
    }

    private void OnDestroy()
    {
        ObjectTracker.UnregisterObject(this);
    }


    private void Start()
    {
        GameSetupInfo gameSetupInfo = GameSetupInfo.Instance;
        if (!gameSetupInfo.Initialized)
        {
            // Falls back to default setup data when nothing earlier filled it in.
            gameSetupInfo.GenerateDefaultInfo();
        }

        // Initially set all logos to completely transparent
        logoTexture.color = new Color(0.0f,0.0f,0.0f,0.0f);
        publisherLogoTexture.color = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        loadWarningTexture.color = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        loadWarningLabel.color = new Color(0.0f, 0.0f, 0.0f, 0.0f);

        // The progress bar stays hidden until the Loading state.
        loadingGameTexture.color = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        loadingProgressBar.gameObject.SetActive(false);

        // load and set localization
        LocalizationManager.Create(localization);
        // English is set first so the warning text can be fetched right away.
        // DelayedSelectLanguage later sets the manager's language from the system culture.
        LocalizationManager.Instance.Language = "ENGLISH";

        loadWarningLabel.text = LocalizationManager.Get("INTRO_SAVING_WARNING");

        // set up the logo timer and state
        state = State.Logo;
        substate = SubState.FadingIn;
        timer = 0.0f;
        // Shows only the logo objects for the first state.
        StartNewState(state);

        // load and set graphics options
        GraphicsOptions options = GraphicsOptions.Instance;
        options.Load();
        options.Apply();

        StartCoroutine(DelayedSelectLanguage()); // Waiting a bit because Language persistence relies on IO operations which fail when run this early on the "main thread"
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        timer += dt;

        // update the current state/substate
        switch (substate)
        {
            case SubState.FadingIn:
                UpdateFadingIn();
                break;

            case SubState.Showing:
                UpdateShowing();
                break;

            case SubState.FadingOut:
                UpdateFadingOut();
                break;
        }

        // Runs every frame regardless of substate. This lets the bar track the load, and lets the
        // object be destroyed once the load completes.
        UpdateAsyncLoading();
    }

    // STATE UPDATES

    void UpdateFadingIn()
    {
        // With fadeTime 0.5, a timer of 0.25 gives alpha 0.5. Clamp01 caps alpha at 1 once the
        // timer passes fadeTime, so the last frame is fully opaque white.
        float alpha = Mathf.Clamp01(timer / fadeTime);
        Color c = new Color(1.0f, 1.0f, 1.0f, alpha);

        switch (state)
        {
            case State.Logo:
                logoTexture.color = c;
                break;

            case State.PublisherLogo:
                publisherLogoTexture.color = c;
                break;

            case State.Warning:
                loadWarningTexture.color = c;
                loadWarningLabel.color = c;
                break;

            case State.Loading:
                loadingGameTexture.color = c;
                break;
        }

        if (timer >= fadeTime)
        {
            substate = SubState.Showing;
            timer = 0.0f;

            if (state == State.Loading)
            {
                loadingProgressBar.gameObject.SetActive(true);
            }
        }
    }

    void UpdateFadingOut()
    {
        // Alpha falls from 1 to 0, and RGB is scaled along with it, so the image darkens toward
        // black. For example, a timer of 0.125 with fadeTime 0.5 gives 0.75 on all four channels.
        float alpha = 1.0f - Mathf.Clamp01(timer / fadeTime);
        Color c = new Color(alpha, alpha, alpha, alpha);

        switch (state)
        {
            case State.Logo:
                logoTexture.color = c;
                break;

            case State.PublisherLogo:
                publisherLogoTexture.color = c;
                break;

            case State.Warning:
                loadWarningTexture.color = c;
                loadWarningLabel.color = c;
                break;

            case State.Loading:
                loadingGameTexture.color = c;
                loadingProgressBar.gameObject.SetActive(false);
                break;
        }

        if (timer >= fadeTime)
        {
            substate = SubState.FadingIn;
            // Advances in enum order, skipping PublisherLogo, so Warning follows Logo. Loading
            // never reaches this point, because UpdateShowing never leaves Showing in that state.
            state++;

            if (state == State.PublisherLogo)
            {
                state++;
            }

            StartNewState(state);
            timer = 0.0f;
        }
    }

    void UpdateShowing()
    {
        // Called every frame during the Loading hold. The loadingOp guard inside LoadMenus makes
        // repeat calls return immediately.
        if (state == State.Loading && !menusLoaded)
        {
            LoadMenus();
        }

        if (state != State.Loading)
        {
            // Any held key or mouse button cuts the hold short for Logo and Warning. The Loading
            // screen waits for the async load instead.
            if (timer >= showTime || Input.anyKey)
            {
                substate = SubState.FadingOut;
                timer = 0.0f;
            }
        }
    }

    /// <summary>
    /// Activates only the objects that belong to the given state and deactivates all the others.
    /// The parameter shadows the field of the same name.
    /// </summary>
    void StartNewState(State state)
    {
        switch (state)
        {
            case State.Logo:
                logoTexture.gameObject.SetActive(true);
                publisherLogoTexture.gameObject.SetActive(false);
                loadWarningTexture.gameObject.SetActive(false);
                loadWarningLabel.gameObject.SetActive(false);
                loadingGameTexture.gameObject.SetActive(false);
                loadingProgressBar.gameObject.SetActive(false);
                break;

            case State.PublisherLogo:
                logoTexture.gameObject.SetActive(false);
                publisherLogoTexture.gameObject.SetActive(true);
                loadWarningTexture.gameObject.SetActive(false);
                loadWarningLabel.gameObject.SetActive(false);
                loadingGameTexture.gameObject.SetActive(false);
                loadingProgressBar.gameObject.SetActive(false);
                break;

            case State.Warning:
                logoTexture.gameObject.SetActive(false);
                publisherLogoTexture.gameObject.SetActive(false);
                loadWarningTexture.gameObject.SetActive(true);
                loadWarningLabel.gameObject.SetActive(true);
                loadingGameTexture.gameObject.SetActive(false);
                loadingProgressBar.gameObject.SetActive(false);
                break;

            case State.Loading:
                logoTexture.gameObject.SetActive(false);
                publisherLogoTexture.gameObject.SetActive(false);
                loadWarningTexture.gameObject.SetActive(false);
                loadWarningLabel.gameObject.SetActive(false);
                loadingGameTexture.gameObject.SetActive(true);
                loadingProgressBar.gameObject.SetActive(true);
                break;
        }
    }

    // METHODS

    void LoadMenus()
    {
        if (loadingOp != null)
        {
            return;
        }

        // Single mode replaces the loaded scenes with the menus scene once loading finishes.
        loadingOp = SceneManager.LoadSceneAsync(GameConstants.MenusScene, LoadSceneMode.Single);
        menusLoaded = true;
    }

    void UpdateAsyncLoading()
    {
        if (loadingOp == null)
        {
            return;
        }

        // When the load is done, the intro object is destroyed. Until then, the bar mirrors the
        // operation's progress.
        if (loadingOp.isDone)
        {
            // no longer need this object
            Destroy(gameObject);
            return;
        }
        else
        {
            // Guards against the bar having already been destroyed.
            if (loadingProgressBar != null)
            {
                loadingProgressBar.value = loadingOp.progress;
            }
        }
    }

    IEnumerator DelayedSelectLanguage()
    {
        yield return new WaitForSeconds(0.25f);

        string desiredLanguage = "English";
        // Uses the culture the OS was installed with, not the current thread culture. Five codes
        // match exactly, while zh, ru and pt are found with Contains. Any other code stays
        // English.
        string twoLetterISOLanguage = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
        if (twoLetterISOLanguage == "es")
        {
            desiredLanguage = "Spanish";
        }
        else if (twoLetterISOLanguage == "fr")
        {
            desiredLanguage = "French";
        }
        else if (twoLetterISOLanguage == "de")
        {
            desiredLanguage = "German";
        }
        else if (twoLetterISOLanguage == "it")
        {
            desiredLanguage = "Italian";
        }
        else if (twoLetterISOLanguage == "ja")
        {
            desiredLanguage = "Japanese";
        }
        else if (twoLetterISOLanguage.Contains("zh"))
        {
            desiredLanguage = "Chinese";
        }
        else if (twoLetterISOLanguage.Contains("ru"))
        {
            desiredLanguage = "Russian";
        }
        else if (twoLetterISOLanguage.Contains("pt"))
        {
            desiredLanguage = "Portuguese";
        }
        // Logs the raw two-letter code, not the chosen language name.
        Logger.LogFormat("Desired Language = {0}", twoLetterISOLanguage);

        // Uppercased to match the ENGLISH-style key used in Start. For example, "fr" becomes
        // "French", which becomes "FRENCH".
        desiredLanguage = desiredLanguage.ToUpper();
        Logger.LogFormat("Selected Language = {0}", desiredLanguage);

        LocalizationManager.Instance.Language = desiredLanguage;

        // Without user info, only the localization manager's language changes. Otherwise the
        // choice is also stored in the user's options, and the Asian font flag is updated.
        UserInfo userInfo = GameSetupInfo.Instance.UserInfo;
        if (userInfo != null)
        {
            userInfo.optionsInfo.Language = desiredLanguage;
            AsianFontManager asianFontManager = AsianFontManager.Instance;
            if (asianFontManager != null)
            {
                // Lets the font manager switch fonts based on whether the chosen language counts
                // as Asian.
                bool isAsianLanguage = asianFontManager.IsAsianLanguage(desiredLanguage);
                asianFontManager.SetIsAsianLanguage(isAsianLanguage);
            }
        }
    }
}
