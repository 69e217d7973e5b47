using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Shared.Inputs;

namespace Shared.Menus
{
    // One screen of a menu manager. ActivateScreen shows its GameObject and fades it in; DeactivateScreen fades
    // it out and then hides it. While fully shown the screen reads its player's inputs every frame: up/down moves
    // the focus over iterativeWidgets (left/right moves a focused slider), A clicks the focused widget, and then
    // the screen's UpdateScreenInputs runs, which by default does an OnCancel on back/B.
    public abstract class BaseScreen<T> : MonoBehaviour where T : struct, Enum
    {
        public const float TIME_TO_WAIT_AFTER_PRESS = 0.25f;
        public const float TIME_TO_WAIT_AFTER_MOVE = 0.2f;

        // Part of a slider's range one left/right move changes
        private const float SliderStep = 0.1f;

        public GameObject[] iterativeWidgets = new GameObject[0];

        [SerializeField]
        private float fadeTime = 0.25f;

        protected BaseMenuManager<T> manager;
        protected GamepadInputs inputs = new GamepadInputs();
        protected float timeSinceLastPress = 0.0f;
        protected float timeSinceLastMove = 0.0f;
        protected ScreenFadeState fadeState = ScreenFadeState.Deactivated;

        private int focusedWidget = -1;
        private bool initPending = false;
        private float fadeTimer = 0.0f;
        private float deltaTime = 0.0f;

        public abstract T Type { get; }

        public ScreenFadeState FadingState
        {
            get { return fadeState; }
        }

        public bool FadingIn
        {
            get { return fadeState == ScreenFadeState.FadingIn; }
        }

        public bool FadingOut
        {
            get { return fadeState == ScreenFadeState.FadingOut; }
        }

        // Index in iterativeWidgets of the focused widget, -1 for none
        public int FocusedWidget
        {
            get { return focusedWidget; }
            set { focusedWidget = value; }
        }

        private GameObject FocusedObject
        {
            get { return focusedWidget >= 0 && focusedWidget < iterativeWidgets.Length ? iterativeWidgets[focusedWidget] : null; }
        }

        // Called by the manager once, when it initializes. A screen outside the manager's table that is hidden
        // (the in-game HUDs) initializes when it is first shown, once its owner has given it what it shows.
        internal void InitScreen(BaseMenuManager<T> manager, bool inTable, bool shown)
        {
            this.manager = manager;
            initPending = !inTable && !shown;
            if (!initPending)
            {
                Init();
            }

            fadeState = shown ? ScreenFadeState.Active : ScreenFadeState.Deactivated;
            if (!shown)
            {
                gameObject.SetActive(false);
            }
        }

        // Called by the manager every frame
        internal void UpdateScreen(float dt)
        {
            if (fadeState == ScreenFadeState.Deactivated)
            {
                return;
            }

            deltaTime = dt;
            timeSinceLastPress += dt;
            timeSinceLastMove += dt;

            if (fadeState == ScreenFadeState.FadingIn || fadeState == ScreenFadeState.FadingOut)
            {
                UpdateFading();
            }

            // Inputs are followed while fading too, so the first frame shown finds no stale presses
            if (fadeState == ScreenFadeState.Active)
            {
                UpdateInputs();
            }
            else if (fadeState != ScreenFadeState.Deactivated)
            {
                GatherInputs();
            }

            if (fadeState != ScreenFadeState.Deactivated)
            {
                ScreenUpdate();
            }
        }

        protected virtual void Init()
        {
            inputs = new GamepadInputs();
            focusedWidget = -1;
        }

        public virtual void ActivateScreen()
        {
            if (initPending)
            {
                initPending = false;
                Init();
            }
            gameObject.SetActive(true);

            fadeState = ScreenFadeState.FadingIn;
            fadeTimer = 0.0f;
            timeSinceLastPress = 0.0f;
            timeSinceLastMove = 0.0f;

            // Focus the first shown widget
            focusedWidget = -1;
            for (int i = 0; i < iterativeWidgets.Length; ++i)
            {
                bool focus = focusedWidget < 0 && iterativeWidgets[i].activeInHierarchy;
                if (focus)
                {
                    focusedWidget = i;
                }
                FocusControl(iterativeWidgets[i], focus);
            }
        }

        public virtual void DeactivateScreen()
        {
            if (fadeState == ScreenFadeState.FadingIn || fadeState == ScreenFadeState.Active)
            {
                StartFadingOut();
            }
        }

        protected virtual void StartFadingOut()
        {
            fadeState = ScreenFadeState.FadingOut;
            fadeTimer = 0.0f;
        }

        protected virtual void FinishFadingIn()
        {
            fadeState = ScreenFadeState.Active;
        }

        // Hides the screen and lets the manager open the next one
        protected virtual void FinishFadingOut()
        {
            fadeState = ScreenFadeState.Deactivated;
            gameObject.SetActive(false);
            manager.OnScreenFadedOut(this);
        }

        protected virtual void UpdateFading()
        {
            fadeTimer += deltaTime;
            if (fadeTimer < fadeTime)
            {
                return;
            }

            if (FadingIn)
            {
                FinishFadingIn();
            }
            else if (FadingOut)
            {
                FinishFadingOut();
            }
        }

        protected virtual void UpdateInputs()
        {
            GatherInputs();
            UpdateFocusNavigation();
            UpdateScreenInputs();
        }

        // Reads the first local player's pad or keyboard; game screens read their own player's
        protected virtual void GatherInputs()
        {
            inputs.Update(InputType.Default);
        }

        protected virtual void UpdateScreenInputs()
        {
            if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS)
            {
                return;
            }

            if (inputs.backPressed || inputs.bJustReleased)
            {
                SendCancel();
                timeSinceLastPress = 0.0f;
            }
        }

        // Keeps the focus on a shown widget when widgets are hidden or replaced
        protected virtual void ScreenUpdate()
        {
            GameObject focused = FocusedObject;
            if (iterativeWidgets.Length > 0 && (focused == null || !focused.activeInHierarchy))
            {
                MoveFocus(1);
            }
        }

        public virtual void FocusControl(GameObject obj, bool focus)
        {
            EventSystem eventSystem = EventSystem.current;
            if (focus && eventSystem != null)
            {
                eventSystem.SetSelectedGameObject(obj);
            }
        }

        // Clicks a button as a pointer would (only an active, interactable button reacts)
        public void FakeButtonClick(Button button)
        {
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem != null)
            {
                eventSystem.SetSelectedGameObject(button.gameObject);
            }
            ClickWidget(button.gameObject);
        }

        private void UpdateFocusNavigation()
        {
            if (iterativeWidgets.Length == 0 ||
                timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS ||
                timeSinceLastMove < TIME_TO_WAIT_AFTER_MOVE)
            {
                return;
            }

            int step = 0;
            if (inputs.leftStickVertical > 0.5f || inputs.dpadUp)
            {
                step = -1;
            }
            else if (inputs.leftStickVertical < -0.5f || inputs.dpadDown)
            {
                step = 1;
            }

            if (step != 0)
            {
                if (MoveFocus(step))
                {
                    manager.PlayChangeFocusSound();
                }
                timeSinceLastMove = 0.0f;
                return;
            }

            GameObject focused = FocusedObject;
            if (focused == null)
            {
                return;
            }

            float horizontal = inputs.leftStickHorizontal;
            if (inputs.dpadLeft)
            {
                horizontal = -1.0f;
            }
            else if (inputs.dpadRight)
            {
                horizontal = 1.0f;
            }

            Slider slider = focused.GetComponent<Slider>();
            if (slider != null && Mathf.Abs(horizontal) > 0.5f)
            {
                slider.value += Mathf.Sign(horizontal) * SliderStep * (slider.maxValue - slider.minValue);
                timeSinceLastMove = 0.0f;
            }
            else if (inputs.aJustReleased)
            {
                ClickWidget(focused);
                timeSinceLastPress = 0.0f;
            }
        }

        // Focuses the next shown widget in the step's direction, wrapping around; false if none is shown
        private bool MoveFocus(int step)
        {
            int count = iterativeWidgets.Length;
            int index = focusedWidget >= 0 ? focusedWidget : (step > 0 ? -1 : count);
            for (int tries = 0; tries < count; ++tries)
            {
                index = (index + step + count) % count;
                GameObject widget = iterativeWidgets[index];
                if (widget.activeInHierarchy)
                {
                    GameObject previous = FocusedObject;
                    if (previous != null && previous != widget)
                    {
                        FocusControl(previous, false);
                    }
                    focusedWidget = index;
                    FocusControl(widget, true);
                    return true;
                }
            }
            return false;
        }

        // Back sends OnCancel to the focused widget, or to the screen itself when nothing is focused,
        // as the UI's cancel event does
        private void SendCancel()
        {
            GameObject target = FocusedObject != null ? FocusedObject : gameObject;
            target.SendMessage("OnCancel", null, SendMessageOptions.DontRequireReceiver);
        }

        private static void ClickWidget(GameObject widget)
        {
            PointerEventData eventData = new PointerEventData(EventSystem.current);
            eventData.clickCount = 1;
            ExecuteEvents.Execute(widget, eventData, ExecuteEvents.pointerClickHandler);
        }
    }
}
