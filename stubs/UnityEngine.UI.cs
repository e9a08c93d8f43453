// Stand-in for Unity's UI and event-system modules (UnityEngine.UI, UnityEngine.EventSystems,
// UnityEngine.Events): graphics, layout components and pointer handlers, which hold their
// settings; nothing is drawn, and the host delivers pointer events to a row itself.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; }
        public bool raycastTarget { get; set; } = true;
    }

    public sealed class Image : Graphic
    {
        public Sprite? sprite { get; set; }
    }

    public sealed class LayoutElement : MonoBehaviour
    {
        public float minHeight { get; set; }
        public float preferredHeight { get; set; }
    }

    public sealed class VerticalLayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new(0, 0, 0, 0);
        public float spacing { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; }
        public bool childForceExpandHeight { get; set; }
    }

    public sealed class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public sealed class GraphicRaycaster : MonoBehaviour
    {
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : MonoBehaviour
    {
        public static EventSystem? current { get; private set; }
        public GameObject? currentSelectedGameObject { get; private set; }

        private void Awake() => current = this;

        /// <summary>
        /// Only records the object here; Unity's event system also sends deselect and select events
        /// to the previous and the new selection.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }

    public sealed class PointerEventData
    {
        public PointerEventData(EventSystem? eventSystem)
        {
        }
    }

    public interface IPointerDownHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerEnterHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (var listener in _listeners.ToArray())
            {
                listener(arg0);
            }
        }
    }
}
