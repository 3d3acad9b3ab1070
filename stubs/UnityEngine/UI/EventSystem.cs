// Stand-in for UnityEngine.EventSystems: UIBehaviour, the EventSystem's selection, event data and the handler
// interfaces. Selecting an object sends OnDeselect/OnSelect, and OnPointerExit/OnPointerEnter with them (headless,
// selection stands in for the pointer's hover).
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        internal abstract void OnEnable();
        protected abstract void OnDisable();
    }

    public interface ISelectHandler { void OnSelect(BaseEventData eventData); }
    /// <summary>
    /// This interface and IPointerExitHandler are internal in this stub, unlike Unity's, which are
    /// public, so code outside this assembly cannot implement them.
    /// </summary>
    interface IDeselectHandler { void OnDeselect(BaseEventData eventData); }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }

    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left }
        public InputButton button { get; set; }
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Enabled = new List<EventSystem>();
        GameObject m_Selected;
        bool m_Selecting;

        public static EventSystem current => s_Enabled.Count > 0 ? s_Enabled[0] : null;
        public GameObject currentSelectedGameObject => m_Selected;

        public void SetSelectedGameObject(GameObject selected)
        {
            if (m_Selecting)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }
            if (selected == m_Selected) return;
            m_Selecting = true;
            var data = new PointerEventData();
            Send<IDeselectHandler>(m_Selected, h => h.OnDeselect(data));
            Send<IPointerExitHandler>(m_Selected, h => h.OnPointerExit(data));
            m_Selected = selected;
            Send<ISelectHandler>(selected, h => h.OnSelect(data));
            Send<IPointerEnterHandler>(selected, h => h.OnPointerEnter(data));
            m_Selecting = false;
        }

        // To each active, enabled component of the object that handles the event.
        static void Send<T>(GameObject go, Action<T> call)
        {
            if (go == null) return;
            foreach (var h in go.GetComponents<T>())
            {
                if (h is Behaviour b && !b.isActiveAndEnabled) continue;
                try { call(h); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        internal override void OnEnable() => s_Enabled.Add(this);
        protected override void OnDisable() => s_Enabled.Remove(this);
    }
}
