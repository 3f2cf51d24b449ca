using UnityEngine;

namespace UnityGUIFramework.Controls
{
    /// <summary>
    /// Base of all controls: invisible ones are not drawn, disabled ones take no input.
    /// </summary>
    public abstract class GUIControl
    {
        protected GUIControl()
        {
            Visible = true;
            Enabled = true;
        }

        public string Name { get; set; }

        /// <summary>Width in pixels; 0 lets the layout decide.</summary>
        public float Width { get; set; }

        public bool Visible { get; set; }
        public bool Enabled { get; set; }

        internal void Render()
        {
            if (!Visible)
                return;

            // Combined with the enclosing GUI.enabled, so a disabled container also disables its
            // children. The finally restores it, so an exception in OnRender cannot leave later
            // controls disabled.
            var wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && Enabled;
            try
            {
                OnRender();
            }
            finally
            {
                GUI.enabled = wasEnabled;
            }
        }

        protected abstract void OnRender();

        protected GUILayoutOption[] LayoutOptions()
        {
            // A zero or negative width gives no options, and the layout sizes the control itself.
            return Width > 0 ? new[] { GUILayout.Width(Width) } : new GUILayoutOption[0];
        }

        protected static GUIStyle CreateStyle(Color color, FontStyle fontStyle, TextAnchor align)
        {
            var style = new GUIStyle { fontStyle = fontStyle, alignment = align };
            style.normal.textColor = color;
            return style;
        }
    }
}
