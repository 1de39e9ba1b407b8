// Stand-in for the Unity engine's UI: events, the event system and the uGUI components. Graphics
// hold their state; the host clicks a button by invoking its onClick.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction listener in listeners.ToArray())
            {
                listener();
            }
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in listeners.ToArray())
            {
                listener(arg0);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
    }

    public class PointerEventData : BaseEventData
    {
    }

    public interface IPointerEnterHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface ICancelHandler
    {
        void OnCancel(BaseEventData eventData);
    }

    public interface IDeselectHandler
    {
        void OnDeselect(BaseEventData eventData);
    }

    public class UIBehaviour : MonoBehaviour
    {
    }

    // Keeps the selected object; a newly selected object deselects the old one, and the keyboard's
    // Escape is sent to the selected object as a cancel.
    public sealed class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; private set; }

        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>
        /// Unity's EventSystem also sends OnSelect to the newly selected object, and it reaches
        /// only the handlers on the target object itself; this stub sends only OnDeselect, to the
        /// previous object and to all of its children.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            GameObject previous = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            if (previous != null && previous != selected)
            {
                foreach (IDeselectHandler handler in previous.GetComponentsInChildren<IDeselectHandler>())
                {
                    handler.OnDeselect(new BaseEventData());
                }
            }
        }

        private void OnEnable()
        {
            current = this;
        }

        /// <summary>
        /// In Unity an input module turns its cancel action into OnCancel, and only on the selected
        /// object itself; here the event system reads the Escape key directly and calls every
        /// cancel handler in the selected object's children.
        /// </summary>
        private void Update()
        {
            GameObject selected = currentSelectedGameObject;
            Keyboard keyboard = Keyboard.current;
            if (selected != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                foreach (ICancelHandler handler in selected.GetComponentsInChildren<ICancelHandler>())
                {
                    handler.OnCancel(new BaseEventData());
                }
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public virtual Material material { get; set; }

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class MaskableGraphic : Graphic
    {
    }

    public sealed class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }

        public bool preserveAspect { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
    }

    public struct Navigation
    {
        public enum Mode { None }

        public Mode mode;
    }

    public class Selectable : UIBehaviour
    {
        public Graphic targetGraphic { get; set; }

        public Navigation navigation { get; set; }

        public ColorBlock colors { get; set; }
    }

    public sealed class Button : Selectable
    {
        public UnityEvent onClick { get; } = new UnityEvent();
    }

    public sealed class ScrollRect : UIBehaviour
    {
        public enum MovementType { Clamped }

        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
        public bool horizontal { get; set; }
        public bool vertical { get; set; }
        public MovementType movementType { get; set; }
        public bool inertia { get; set; }
        public float scrollSensitivity { get; set; }
    }

    public sealed class RectMask2D : UIBehaviour
    {
    }

    public sealed class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
    }
}
