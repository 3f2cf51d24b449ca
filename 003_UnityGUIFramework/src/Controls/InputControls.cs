using System;
using UnityEngine;

namespace UnityGUIFramework.Controls
{
    public class ButtonControl : GUIControl
    {
        public string Text { get; set; }
        public string Tooltip { get; set; }

        /// <summary>Raised when the user clicks the button.</summary>
        public event Action ButtonPressed;

        protected override void OnRender()
        {
            if (!GUILayout.Button(new GUIContent(Text, Tooltip), LayoutOptions()))
                return;

            // Copied to a local so that an unsubscribe between the check and the call cannot leave
            // a null handler.
            var handler = ButtonPressed;
            if (handler != null) handler();
        }
    }

    public class ToggleControl : GUIControl
    {
        public string Text { get; set; }
        public bool IsChecked { get; set; }

        protected override void OnRender()
        {
            // Toggle returns the state after this frame's input. Writing it back is what makes a
            // click stick.
            IsChecked = GUILayout.Toggle(IsChecked, Text, LayoutOptions());
        }
    }

    public class SliderControl : GUIControl
    {
        public SliderControl()
        {
            // A new slider spans 0 to 1 until MinValue and MaxValue are set.
            MaxValue = 1;
        }

        public float Value { get; set; }
        public float MinValue { get; set; }
        public float MaxValue { get; set; }

        /// <summary>Raised with the new value when the user moves the slider.</summary>
        public event Action<float> ValueChanged;

        protected override void OnRender()
        {
            var value = GUILayout.HorizontalSlider(Value, MinValue, MaxValue, LayoutOptions());
            // The event fires only when the slider returns a different value. Setting Value from
            // code raises nothing.
            if (value == Value)
                return;

            Value = value;
            var handler = ValueChanged;
            if (handler != null) handler(value);
        }
    }
}
