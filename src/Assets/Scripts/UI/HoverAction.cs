/*
 * Runs one shared Action, if set, when the pointer enters this UI object or when it becomes
 * selected.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Graphite.UI
{
    public class HoverAction : MonoBehaviour, IPointerEnterHandler, ISelectHandler
    {
        public Action action;
        public void OnPointerEnter(PointerEventData e) => action?.Invoke();
        public void OnSelect(BaseEventData e)          => action?.Invoke();
    }
}
