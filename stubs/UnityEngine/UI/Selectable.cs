// Stand-in for UnityEngine.UI's Selectable, Button, Slider and Toggle (Unity engine is not rebuilt; see README).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        [SerializeField] private bool m_Interactable = true;

        public bool interactable
        {
            get { return m_Interactable; }
            set { m_Interactable = value; }
        }

        public virtual bool IsInteractable()
        {
            return m_Interactable;
        }
    }

    // A click or submit invokes onClick when the button is active and interactable.
    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get { return m_OnClick; }
            set { m_OnClick = value; }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            Press();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            Press();
        }

        private void Press()
        {
            if (IsActive() && IsInteractable())
            {
                m_OnClick.Invoke();
            }
        }
    }

    // Value kept within [minValue, maxValue]; a change invokes onValueChanged.
    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private float m_Value;
        [SerializeField] private SliderEvent m_OnValueChanged = new SliderEvent();

        public float minValue
        {
            get { return m_MinValue; }
            set
            {
                m_MinValue = value;
                this.value = m_Value;
            }
        }

        public float maxValue
        {
            get { return m_MaxValue; }
            set
            {
                m_MaxValue = value;
                this.value = m_Value;
            }
        }

        public virtual float value
        {
            get { return m_Value; }
            set
            {
                float clamped = Mathf.Clamp(value, m_MinValue, m_MaxValue);
                if (clamped != m_Value)
                {
                    m_Value = clamped;
                    m_OnValueChanged.Invoke(m_Value);
                }
            }
        }

        public SliderEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }
    }

    // A click or submit flips isOn when active and interactable; a change invokes onValueChanged.
    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        [SerializeField] private bool m_IsOn;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get { return m_IsOn; }
            set
            {
                if (m_IsOn != value)
                {
                    m_IsOn = value;
                    onValueChanged.Invoke(m_IsOn);
                }
            }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            InternalToggle();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            InternalToggle();
        }

        private void InternalToggle()
        {
            if (IsActive() && IsInteractable())
            {
                isOn = !isOn;
            }
        }
    }
}
