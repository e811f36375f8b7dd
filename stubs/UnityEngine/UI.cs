// Stand-in for Unity's UI and event system (part of the engine, which no registry serves): text,
// image and button components, and the click that reaches a button.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events {
    /// <summary>
    /// Calls its listeners when invoked.
    /// </summary>
    public class UnityEvent {
        Action listeners;

        public void AddListener (Action call) {
            listeners += call;
        }

        public void Invoke () {
            if (listeners != null) {
                listeners ();
            }
        }
    }
}

namespace UnityEngine.UI {
    /// <summary>
    /// Shown text with its colour. Null is stored as an empty string.
    /// </summary>
    public class Text : Behaviour {
        string value = string.Empty;
        public Color color;

        public string text {
            get { return value; }
            set { this.value = value ?? string.Empty; }
        }
    }

    /// <summary>
    /// Shows a sprite.
    /// </summary>
    public class Image : Behaviour {
        public Sprite sprite;
    }

    /// <summary>
    /// Invokes onClick when clicked while enabled.
    /// </summary>
    public class Button : Behaviour, IPointerClickHandler {
        public UnityEvent onClick = new UnityEvent ();

        public void OnPointerClick (PointerEventData eventData) {
            if (enabled) {
                onClick.Invoke ();
            }
        }
    }
}

namespace UnityEngine.EventSystems {
    /// <summary>
    /// The scene's input system.
    /// </summary>
    public class EventSystem {
        public static EventSystem current;
    }

    /// <summary>
    /// A click or touch.
    /// </summary>
    public class PointerEventData {
        public PointerEventData (EventSystem eventSystem) {
        }
    }

    public interface IPointerClickHandler {
        void OnPointerClick (PointerEventData eventData);
    }

    /// <summary>
    /// Sends an event to the component of a game object that handles it.
    /// </summary>
    public static class ExecuteEvents {
        public delegate void EventFunction<T> (T handler, PointerEventData eventData);

        public static readonly EventFunction<IPointerClickHandler> pointerClickHandler = (handler, eventData) => handler.OnPointerClick (eventData);

        public static bool Execute<T> (GameObject target, PointerEventData eventData, EventFunction<T> functor) where T : class {
            T handler = target.GetComponent<T> ();
            if (handler != null) {
                functor (handler, eventData);
            }
            return handler != null;
        }
    }
}
