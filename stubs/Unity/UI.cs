// Stand-in for the Unity engine's UI: RectTransform layout from anchors, Unity UI's images,
// sliders, buttons and texts, their events, and TextMeshPro's text. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100, 100);

        private Rect Parent => parentRaw is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        public Rect rect
        {
            get
            {
                Rect p = Parent;
                float w = p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
        internal override Vector3 Offset
        {
            get
            {
                if (parentRaw is not RectTransform) return new Vector3(anchoredPosition.x, anchoredPosition.y, localPosition.z) + new Vector3(localPosition.x, localPosition.y, 0);
                Rect p = Parent;
                Vector2 a = new Vector2(Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x), Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y));
                return new Vector3(p.x + p.width * a.x + anchoredPosition.x, p.y + p.height * a.y + anchoredPosition.y, localPosition.z);
            }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            Matrix4x4 m = localToWorldMatrix;
            corners[0] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin));
            corners[1] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax));
            corners[2] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax));
            corners[3] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin));
        }
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> listeners = new List<Action>();
        public void AddListener(Action a) => listeners.Add(a);
        public void Invoke() { foreach (Action a in listeners.ToArray()) a(); }
    }

    public class UnityEvent<T>
    {
        private readonly List<Action<T>> listeners = new List<Action<T>>();
        public void AddListener(Action<T> a) => listeners.Add(a);
        public void Invoke(T v) { foreach (Action<T> a in listeners.ToArray()) a(v); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public Material material;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public float pixelsPerUnitMultiplier = 1f;
    }

    public class Text : Graphic { public string text = ""; }

    public class Selectable : UIBehaviour { }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged = new SliderEvent();
        public RectTransform handleRect, fillRect;
        /// <summary>
        /// This is a plain field here, so turning it on leaves the current value unrounded until
        /// the next set. Unity's property re-sets the value at once.
        /// </summary>
        public bool wholeNumbers;
        private float min, max = 1f, current;
        public float minValue { get => min; set { min = value; Set(current); } }
        public float maxValue { get => max; set { max = value; Set(current); } }
        public float value { get => current; set => Set(value); }
        /// <summary>
        /// Clamps, rounds and fires onValueChanged as Unity's slider does, but never moves fillRect
        /// or handleRect, which Unity updates on every change.
        /// </summary>
        private void Set(float v)
        {
            v = Mathf.Clamp(v, min, max);
            if (wholeNumbers) v = Mathf.Round(v);
            if (v == current) return;
            current = v;
            onValueChanged.Invoke(v);
        }
    }

    public class LayoutElement : UIBehaviour { }
    public class ContentSizeFitter : UIBehaviour { }

    public static class DefaultControls
    {
        public struct Resources { public Sprite standard, background, knob; }

        /// <summary>A slider with its background, fill and handle, as the engine lays one out.</summary>
        public static GameObject CreateSlider(Resources resources)
        {
            var root = new GameObject("Slider", typeof(RectTransform));
            ((RectTransform)root.transform).sizeDelta = new Vector2(160, 20);
            GameObject Part(string name, Transform parent, Sprite sprite)
            {
                var g = new GameObject(name, typeof(RectTransform));
                g.transform.SetParent(parent, false);
                var r = (RectTransform)g.transform;
                // Every part here stretches over its whole parent. Unity's own CreateSlider gives
                // the background, fill area, fill and handle narrower anchors and size offsets.
                r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.sizeDelta = Vector2.zero;
                if (sprite != null) g.AddComponent<Image>().sprite = sprite;
                return g;
            }
            Part("Background", root.transform, resources.background);
            GameObject fill = Part("Fill", Part("Fill Area", root.transform, null).transform, resources.standard);
            GameObject handle = Part("Handle", Part("Handle Slide Area", root.transform, null).transform, resources.knob);
            var slider = root.AddComponent<Slider>();
            slider.fillRect = (RectTransform)fill.transform;
            slider.handleRect = (RectTransform)handle.transform;
            return root;
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left = 513, Center = 514, Right = 516, TopLeft = 257 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Truncate = 3 }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public float fontSize = 18f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
