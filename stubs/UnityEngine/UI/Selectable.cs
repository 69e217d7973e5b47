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
            set { m_OnClick = value; }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (IsActive() && interactable)
            {
                m_OnClick.Invoke();
            }
        }
    }

    // Value kept within [minValue, maxValue].
    public class Slider : Selectable
    {
        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private float m_Value;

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
            set { m_Value = Mathf.Clamp(value, m_MinValue, m_MaxValue); }
        }
    }

    // A click flips isOn when active and interactable.
    public class Toggle : Selectable, IPointerClickHandler
    {
        [SerializeField] private bool m_IsOn;

        public bool isOn
        {
            get { return m_IsOn; }
            set { m_IsOn = value; }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (IsActive() && interactable)
            {
                m_IsOn = !m_IsOn;
            }
        }
    }
}
