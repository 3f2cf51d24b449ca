using System.Collections.Generic;
using UnityEngine;

namespace UnityGUIFramework.Controls
{
    public enum LayoutDirection
    {
        Horizontal,
        Vertical
    }

    /// <summary>
    /// Lays its children out in a row or a column.
    /// </summary>
    public class LayoutControl : GUIControl
    {
        private readonly List<GUIControl> _children = new List<GUIControl>();

        public LayoutDirection Direction { get; set; }

        public IList<GUIControl> Children
        {
            get { return _children; }
        }

        protected override void OnRender()
        {
            if (Direction == LayoutDirection.Horizontal)
                GUILayout.BeginHorizontal(LayoutOptions());
            else
                GUILayout.BeginVertical(LayoutOptions());

            // Direction must not change while the children render, because the End call below has
            // to match the Begin call above.
            RenderChildren();

            if (Direction == LayoutDirection.Horizontal)
                GUILayout.EndHorizontal();
            else
                GUILayout.EndVertical();
        }

        protected void RenderChildren()
        {
            // This iterates a snapshot, so a child's handler can add or remove children during the
            // render without breaking the loop.
            foreach (var child in _children.ToArray())
            {
                child.Render();
            }
        }
    }

    /// <summary>
    /// A scrolled column of children.
    /// </summary>
    public class ScrollAreaControl : LayoutControl
    {
        /// <summary>
        /// Kept across frames: BeginScrollView returns the position after this frame's scrolling.
        /// </summary>
        private Vector2 _scrollPosition;

        protected override void OnRender()
        {
            _scrollPosition = GUILayout.BeginScrollView(_scrollPosition, LayoutOptions());
            // Direction is not used here; the scroll view stacks its children in a column.
            RenderChildren();
            GUILayout.EndScrollView();
        }
    }
}
