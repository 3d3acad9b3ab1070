/*
 * Builds a single-line uGUI InputField in the hand-drawn style. Create lays out a nearly invisible
 * click area, a stroke rule along its bottom and, through Write, the ink text, a faint placeholder
 * and an optional note. It then wires these into the field and returns it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Graphite.UI
{
    /// <summary>
    /// The hand-drawn text field of the account and room pages: one rough rule to write
    /// on, the typed text in ink above it, the placeholder in faint pencil, and a small
    /// pencil note over the rule saying what the field is for.
    /// </summary>
    public static class SketchInput
    {
        public static InputField Create(RectTransform parent, string name, Vector2 pos, float width, int size,
            string placeholder, InputField.ContentType contentType, int characterLimit, string purpose = null)
        {
            var a = GraphiteAssets.I;
            var mid = new Vector2(0.5f, 0.5f);
            var box = SketchUIBehaviour.Rect("Input " + name, parent, mid, mid, mid, pos, new Vector2(width, size + 16f));
            var hit = box.gameObject.AddComponent<Image>(); // invisible: the field's clickable area
            // The alpha is barely above zero, so the area shows nothing but can still act as the
            // field's targetGraphic.
            hit.color = new Color(1f, 1f, 1f, 0.001f);

            var rule = SketchUIBehaviour.Rect("Rule", box, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(0f, 2f), new Vector2(width, 6f));
            var ruleImg = rule.gameObject.AddComponent<Image>();
            ruleImg.sprite = a.stroke;
            ruleImg.color = SketchUIBehaviour.Ink;
            ruleImg.material = a.uiMaterial;
            ruleImg.raycastTarget = false;

            var text = Write(box, "Text", "", size, SketchUIBehaviour.Ink, a.uiMaterial);
            // With rich text off, angle brackets the player types stay literal characters and are
            // not read as tags.
            text.supportRichText = false;
            var hint = Write(box, "Placeholder", placeholder, size - 2, SketchUIBehaviour.Pencil, a.uiMaterial);
            // The placeholder keeps the pencil colour at 60% alpha and is two points smaller than
            // the typed text.
            hint.color = new Color(SketchUIBehaviour.Pencil.r, SketchUIBehaviour.Pencil.g, SketchUIBehaviour.Pencil.b, 0.6f);
            if (!string.IsNullOrEmpty(purpose))
            {
                // The note is half the field's size but never under 16: size 40 gives 20, and size
                // 24 gives 16.
                var note = Write(box, "Purpose", purpose, Mathf.Max(16, size / 2), SketchUIBehaviour.Pencil, a.uiMaterial);
                var r = note.rectTransform;
                // Anchoring and pivoting on the box's top-left corner puts the note above the top
                // edge, 8 in from the left, instead of over the typed text.
                r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
                r.pivot = new Vector2(0f, 0f);
                r.anchoredPosition = new Vector2(8f, 0f);
                r.sizeDelta = new Vector2(width - 16f, size / 2f + 6f);
            }

            var field = box.gameObject.AddComponent<InputField>();
            field.targetGraphic = hit;
            field.textComponent = text;
            field.placeholder = hint;
            field.contentType = contentType;
            field.characterLimit = characterLimit;
            field.lineType = InputField.LineType.SingleLine;
            field.caretColor = SketchUIBehaviour.Ink;
            field.customCaretColor = true;
            field.selectionColor = new Color(SketchUIBehaviour.Pencil.r, SketchUIBehaviour.Pencil.g, SketchUIBehaviour.Pencil.b, 0.3f);
            return field;
        }

        // A line of handwriting filling the box above its rule.
        static Text Write(RectTransform box, string name, string value, int size, Color color, Material material)
        {
            // Each line of text is stretched over the whole box with a fixed inset. Create
            // re-anchors the note afterwards.
            var r = SketchUIBehaviour.Rect(name, box, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(8f, 6f), new Vector2(-16f, -8f));
            var t = r.gameObject.AddComponent<Text>();
            t.font = SketchUIBehaviour.HandwritingFont;
            t.fontSize = size;
            t.text = value;
            t.color = color;
            t.material = material;
            t.alignment = TextAnchor.MiddleLeft;
            // Overflow on both axes lets long input run past the box instead of wrapping or being
            // cut off.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            return t;
        }
    }
}
