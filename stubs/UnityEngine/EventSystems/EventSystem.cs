// Stand-in for UnityEngine.EventSystems: EventSystem, event data, handler interfaces and ExecuteEvents (Unity engine is not rebuilt; see README).
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive()
        {
            return enabled && gameObject.activeInHierarchy;
        }
    }

    // The first enabled event system is "current", as in Unity. Nothing sends navigation or submit events to the
    // selected object here, so the selection is not kept.
    public class EventSystem : UIBehaviour
    {
        public static EventSystem current
        {
            get
            {
                foreach (EventSystem es in FindObjectsOfType<EventSystem>())
                {
                    if (es.enabled)
                    {
                        return es;
                    }
                }
                return null;
            }
        }

        public void SetSelectedGameObject(GameObject selected)
        {
        }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem)
            : base(eventSystem)
        {
        }

        public int clickCount { get; set; }
        public float clickTime { get; set; }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        // Hands a click to one handler; the menus pass the pointer data of the click they make.
        public static EventFunction<IPointerClickHandler> pointerClickHandler
        {
            get { return Click; }
        }

        static void Click(IPointerClickHandler handler, BaseEventData eventData)
        {
            handler.OnPointerClick((PointerEventData)eventData);
        }

        // Calls the functor on every component of the target that implements T (behaviours only when active and enabled).
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null)
            {
                return false;
            }
            List<T> handlers = new List<T>();
            foreach (Component component in target.GetComponents<Component>())
            {
                Behaviour behaviour = component as Behaviour;
                if (component is T && (behaviour == null || (behaviour.enabled && behaviour.gameObject.activeInHierarchy)))
                {
                    handlers.Add((T)(object)component);
                }
            }
            foreach (T handler in handlers)
            {
                functor(handler, eventData);
            }
            return handlers.Count > 0;
        }
    }
}
