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
    }

    // A click invokes onClick when the button is active and interactable.
    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get { return m_OnClick; }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (IsActive() && interactable)
            {
                m_OnClick.Invoke();
            }
        }
    }

    // Value kept within [minValue, maxValue]; a change calls onValueChanged.
    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        [SerializeField] private SliderEvent m_OnValueChanged = new SliderEvent();
        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private float m_Value;

        public float minValue
        {
            get { return m_MinValue; }
        }

        public float maxValue
        {
            get { return m_MaxValue; }
        }

        public virtual float value
        {
            get { return m_Value; }
            set
            {
                float old = m_Value;
                m_Value = Mathf.Clamp(value, m_MinValue, m_MaxValue);
                if (m_Value != old)
                {
                    m_OnValueChanged.Invoke(m_Value);
                }
            }
        }

        public SliderEvent onValueChanged
        {
            get { return m_OnValueChanged; }
        }
    }

    // A click flips isOn when active and interactable; a change calls onValueChanged.
    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        [SerializeField] private ToggleEvent m_OnValueChanged = new ToggleEvent();
        [SerializeField] private bool m_IsOn;

        public bool isOn
        {
            get { return m_IsOn; }
            set
            {
                if (m_IsOn != value)
                {
                    m_IsOn = value;
                    m_OnValueChanged.Invoke(value);
                }
            }
        }

        public ToggleEvent onValueChanged
        {
            get { return m_OnValueChanged; }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (IsActive() && interactable)
            {
                isOn = !isOn;
            }
        }
    }
}
