// Stand-in for the Unity engine: RectTransform, canvases and the UI components (sliders, toggles, images, layout).
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    // A plain layout: the pivot sits at the anchor reference point in the parent's rect plus
    // anchoredPosition, kept in localPosition; the size is sizeDelta plus the anchors' share of the parent.
    public sealed class RectTransform : Transform
    {
        private Vector2 _anchorMin = new(0.5f, 0.5f);
        private Vector2 _anchorMax = new(0.5f, 0.5f);
        private Vector2 _pivot = new(0.5f, 0.5f);

        // Changing the anchors or the pivot keeps anchoredPosition, as the engine does.
        public Vector2 anchorMin { get => _anchorMin; set { var kept = anchoredPosition; _anchorMin = value; anchoredPosition = kept; } }
        public Vector2 anchorMax { get => _anchorMax; set { var kept = anchoredPosition; _anchorMax = value; anchoredPosition = kept; } }
        public Vector2 pivot { get => _pivot; set { var kept = anchoredPosition; _pivot = value; anchoredPosition = kept; } }
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);

        public Vector2 anchoredPosition
        {
            get { var reference = AnchorReference(); return new Vector2(localPosition.x - reference.x, localPosition.y - reference.y); }
            set { var reference = AnchorReference(); localPosition = new Vector3(reference.x + value.x, reference.y + value.y, localPosition.z); }
        }

        // In local space, around the pivot.
        public Rect rect
        {
            get
            {
                var parentRect = ParentRect();
                var width = sizeDelta.x + parentRect.width * (_anchorMax.x - _anchorMin.x);
                var height = sizeDelta.y + parentRect.height * (_anchorMax.y - _anchorMin.y);
                return new Rect(-_pivot.x * width, -_pivot.y * height, width, height);
            }
        }

        // Bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            var matrix = localToWorldMatrix;
            fourCornersArray[0] = matrix.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = matrix.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = matrix.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = matrix.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin, 0f));
        }

        private Rect ParentRect() => parent is RectTransform rectParent ? rectParent.rect : new Rect(0f, 0f, 0f, 0f);

        // Where the anchors are; stretched anchors are narrowed to a point by the pivot.
        private Vector2 AnchorReference()
        {
            var parentRect = ParentRect();
            return new Vector2(
                parentRect.xMin + parentRect.width * (_anchorMin.x + (_anchorMax.x - _anchorMin.x) * _pivot.x),
                parentRect.yMin + parentRect.height * (_anchorMin.y + (_anchorMax.y - _anchorMin.y) * _pivot.y));
        }
    }

    public sealed class Canvas : Behaviour
    {
        // Layout is applied as soon as a RectTransform is set, so nothing is pending.
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasRenderer : Component { }

    public sealed class Sprite : Object { }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        // Only pointer input heeds it; code still sets values.
        public bool interactable { get; set; } = true;
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : UnityEvent<float> { }

        private float _value;
        private float _minValue;
        private float _maxValue = 1f;
        private bool _wholeNumbers;

        public SliderEvent onValueChanged { get; set; } = new();
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }

        // Changing the range or rounding re-clamps the value, notifying as a change would.
        public float minValue { get => _minValue; set { _minValue = value; Set(_value, true); } }
        public float maxValue { get => _maxValue; set { _maxValue = value; Set(_value, true); } }
        public bool wholeNumbers { get => _wholeNumbers; set { _wholeNumbers = value; Set(_value, true); } }
        public float value { get => _value; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            var clamped = Mathf.Clamp(input, _minValue, _maxValue);
            if (_wholeNumbers) clamped = Mathf.Round(clamped);
            if (clamped == _value) return;
            _value = clamped;
            if (notify) onValueChanged.Invoke(clamped);
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }

        private bool _isOn;

        public ToggleEvent onValueChanged { get; set; } = new();
        public bool isOn { get => _isOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        // A left click flips it, as the engine's toggle does.
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && interactable && isActiveAndEnabled)
                isOn = !isOn;
        }

        private void Set(bool value, bool notify)
        {
            if (_isOn == value) return;
            _isOn = value;
            if (notify) onValueChanged.Invoke(value);
        }
    }
}
