using System;
using UnityEngine;

namespace UnityGUIFramework.Controls
{
    public class LabelControl : GUIControl
    {
        public LabelControl()
        {
            TextColor = Color.white;
            Align = TextAnchor.MiddleLeft;
        }

        public string Text { get; set; }
        public Color TextColor { get; set; }
        public FontStyle Style { get; set; }
        public TextAnchor Align { get; set; }

        protected override void OnRender()
        {
            // A new style is built each frame from the current properties, so a change to colour,
            // style or alignment shows on the next frame.
            GUILayout.Label(Text, CreateStyle(TextColor, Style, Align), LayoutOptions());
        }
    }

    public class TextBoxControl : GUIControl
    {
        public TextBoxControl()
        {
            Text = string.Empty;
            TextColor = Color.white;
        }

        public string Text { get; set; }
        public Color TextColor { get; set; }
        public FontStyle Style { get; set; }

        /// <summary>Raised with the new text when the user edits it.</summary>
        public event Action<string> TextChanged;

        protected override void OnRender()
        {
            var text = GUILayout.TextField(Text, CreateStyle(TextColor, Style, TextAnchor.MiddleLeft), LayoutOptions());
            // The event fires only when the field returned different text. Assigning Text from
            // code raises nothing.
            if (text == Text)
                return;

            Text = text;
            var handler = TextChanged;
            if (handler != null) handler(text);
        }
    }
}
