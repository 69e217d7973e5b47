using System;
using UnityEngine;

namespace Shared.Menus
{
    // Owns the screens below it in the hierarchy and shows one at a time. ChangeScreen fades the current screen
    // out and then fades the new one in; ChangeScreen(InvalidScreen) closes the current screen and opens none.
    // Screens whose type lies outside 0..NumScreens-1 (the in-game HUDs) are not in the screen table: the
    // manager only updates them, and whoever owns them activates and deactivates them.
    public abstract class BaseMenuManager<T> : MonoBehaviour where T : struct, Enum
    {
        public AudioClip acceptSound;
        public AudioClip cancelSound;
        public AudioClip errorSound;
        public AudioClip changeFocusSound;

        protected bool initialized = false;
        protected BaseScreen<T> currScreen;
        protected BaseScreen<T> nextScreen;

        private BaseScreen<T>[] screenTable;
        private BaseScreen<T>[] allScreens;
        private bool changePending = false;
        private AudioSource audioSource;

        public abstract int NumScreens { get; }

        public abstract T InvalidScreen { get; }

        public T CurrScreenType
        {
            get { return currScreen != null ? currScreen.Type : InvalidScreen; }
        }

        private void Start()
        {
            if (!initialized)
            {
                Init();
            }
        }

        private void Update()
        {
            if (initialized)
            {
                DoUpdate(Time.unscaledDeltaTime);
            }
        }

        // Finds and initializes the screens, hides those of the table and opens the starting screen
        public virtual void Init()
        {
            allScreens = GetComponentsInChildren<BaseScreen<T>>(true);
            screenTable = new BaseScreen<T>[NumScreens];
            foreach (BaseScreen<T> screen in allScreens)
            {
                int index = Convert.ToInt32(screen.Type);
                bool inTable = index >= 0 && index < screenTable.Length;
                if (inTable)
                {
                    screenTable[index] = screen;
                }

                // A screen outside the table keeps the visibility it has in the scene
                screen.InitScreen(this, inTable, !inTable && screen.gameObject.activeSelf);
            }

            initialized = true;
            SelectStartingScreen();
        }

        protected virtual void SelectStartingScreen()
        {
            ChangeScreen((T)Enum.ToObject(typeof(T), 0));
        }

        // Updates every screen that is shown or fading
        protected virtual void DoUpdate(float dt)
        {
            foreach (BaseScreen<T> screen in allScreens)
            {
                screen.UpdateScreen(dt);
            }
        }

        public BaseScreen<T> GetScreen(T screen)
        {
            int index = Convert.ToInt32(screen);
            return index >= 0 && index < screenTable.Length ? screenTable[index] : null;
        }

        public S GetScreen<S>(T screen) where S : BaseScreen<T>
        {
            return GetScreen(screen) as S;
        }

        public void ChangeScreen(T screen)
        {
            BaseScreen<T> target = GetScreen(screen);

            if (currScreen == null)
            {
                nextScreen = target;
                SwitchToNextScreen();
                return;
            }

            // Already on the way there, or already there
            if (changePending)
            {
                if (nextScreen == target)
                {
                    return;
                }
            }
            else if (currScreen == target &&
                     (currScreen.FadingState == ScreenFadeState.FadingIn || currScreen.FadingState == ScreenFadeState.Active))
            {
                return;
            }

            nextScreen = target;
            changePending = true;
            switch (currScreen.FadingState)
            {
                case ScreenFadeState.FadingIn:
                case ScreenFadeState.Active:
                    currScreen.DeactivateScreen();
                    break;
                case ScreenFadeState.Deactivated:
                    SwitchToNextScreen();
                    break;
            }
        }

        // A screen finished fading out: open the screen waiting for it
        internal void OnScreenFadedOut(BaseScreen<T> screen)
        {
            if (screen == currScreen && changePending)
            {
                SwitchToNextScreen();
            }
        }

        private void SwitchToNextScreen()
        {
            changePending = false;
            currScreen = nextScreen;
            if (currScreen != null)
            {
                currScreen.ActivateScreen();
            }
        }

        public void PlayAcceptSound()
        {
            PlaySound(acceptSound);
        }

        public void PlayCancelSound()
        {
            PlaySound(cancelSound);
        }

        public void PlayErrorSound()
        {
            PlaySound(errorSound);
        }

        public void PlayChangeFocusSound()
        {
            PlaySound(changeFocusSound);
        }

        private void PlaySound(AudioClip clip)
        {
            if (clip == null)
            {
                return;
            }

            if (audioSource == null)
            {
                audioSource = GetComponent<AudioSource>();
                if (audioSource == null)
                {
                    audioSource = gameObject.AddComponent<AudioSource>();
                }
            }
            audioSource.PlayOneShot(clip);
        }
    }
}
