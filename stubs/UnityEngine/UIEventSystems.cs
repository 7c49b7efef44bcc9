// Stand-in for Unity's UnityEngine.EventSystems (the engine is not available here): UIBehaviour, the current EventSystem with its selection, and EventTrigger entries.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour : MonoBehaviour
    {
    }

    public partial class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        public void OnEnable() { if (current == null) current = this; }
        public void OnDisable() { if (current == this) current = null; }
    }

    public partial class AbstractEventData { }

    public partial class BaseEventData : AbstractEventData
    {
        public BaseEventData(EventSystem eventSystem) => this.eventSystem = eventSystem;
        public EventSystem eventSystem;
    }

    public enum EventTriggerType { PointerEnter = 0, PointerExit = 1, PointerDown = 2, PointerUp = 3, PointerClick = 4 }

    public partial class EventTrigger : MonoBehaviour
    {
        public partial class TriggerEvent : UnityEvent<BaseEventData> { }

        [Serializable]
        public partial class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerEnter;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers { get; set; } = new List<Entry>();

        // Stand-in only: what the pointer or a test does to this object; runs the matching entries.
    }

}

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        // Clears the UI statics on EngineLoop.Reset.
        static partial void ResetUIState() => EventSystems.EventSystem.current = null;
    }
}
