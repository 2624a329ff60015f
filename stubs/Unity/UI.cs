// Stand-in for Unity's UI package (UnityEngine.UI, UnityEngine.Events) and for TextMeshPro (TMPro):
// graphics that keep their colour, texture, sprite and text; a button that the host's click reaches.
// A plain replacement written for this project's calls; nothing is drawn.
using System;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        Action _calls;
        public void AddListener(Action call) => _calls += call;
        public void Invoke() => _calls?.Invoke();
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;
        public RectTransform rectTransform => (RectTransform)transform;

        public Canvas canvas
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c) return c;
                return null;
            }
        }
    }

    public class MaskableGraphic : Graphic
    {
    }

    public sealed class Image : MaskableGraphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public sealed class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }

    public sealed class RectMask2D : Behaviour
    {
    }

    /// <summary>The host's click at a screen point inside this button's rect calls onClick.</summary>
    public sealed class Button : Behaviour
    {
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
        public sealed class ButtonClickedEvent : UnityEvent { }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Center, MidlineLeft, MidlineRight }

    /// <summary>Text that measures itself at a fixed average advance of 0.55 em a character.</summary>
    public sealed class TextMeshProUGUI : UnityEngine.UI.MaskableGraphic
    {
        public string text = "";
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping = true;
        public float preferredWidth => (text ?? "").Length * fontSize * 0.55f;
        public void ForceMeshUpdate() { }
    }
}
