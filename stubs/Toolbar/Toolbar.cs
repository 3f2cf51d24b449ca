// Stand-in for the Toolbar plug-in's API: buttons added by plug-ins, shown in the scenes their
// visibility names; a click raises OnClick. See README.
using System.Collections.Generic;
using System.Linq;

namespace Toolbar
{
    public delegate void ClickHandler(ClickEvent e);

    public class ClickEvent
    {
        public IButton Button;
        public int MouseButton;
    }

    public interface IVisibility
    {
        bool Visible { get; }
    }

    public class GameScenesVisibility : IVisibility
    {
        private readonly GameScenes[] _scenes;
        public GameScenesVisibility(params GameScenes[] scenes) { _scenes = scenes; }
        public bool Visible { get { return _scenes.Contains(HighLogic.LoadedScene); } }
    }

    public interface IButton
    {
        string Text { get; set; }
        string ToolTip { get; set; }
        string TexturePath { get; set; }
        bool Visible { get; set; }
        bool Enabled { get; set; }
        IVisibility Visibility { get; set; }
        event ClickHandler OnClick;
        void Destroy();
    }

    public class ToolbarManager
    {
        public static ToolbarManager Instance = new ToolbarManager();

        private readonly Dictionary<string, Button> _buttons = new Dictionary<string, Button>();

        public IButton add(string ns, string id)
        {
            var button = new Button(this, ns + "." + id);
            _buttons[button.Id] = button;
            return button;
        }

        /// <summary>The player clicks the button "ns.id"; false when it is not there or not shown.</summary>
        public bool Click(string id)
        {
            Button button;
            if (!_buttons.TryGetValue(id, out button) || !button.Visible || !button.Enabled || (button.Visibility != null && !button.Visibility.Visible))
                return false;
            button.RaiseClick();
            return true;
        }

        private sealed class Button : IButton
        {
            private readonly ToolbarManager _manager;
            public readonly string Id;

            public Button(ToolbarManager manager, string id) { _manager = manager; Id = id; }

            public string Text { get; set; }
            public string ToolTip { get; set; }
            public string TexturePath { get; set; }
            public bool Visible { get; set; }
            public bool Enabled { get; set; }
            public IVisibility Visibility { get; set; }
            public event ClickHandler OnClick;

            public void RaiseClick()
            {
                // The event's MouseButton is always 0, the left button, while the Toolbar plug-in
                // reports whichever mouse button the player used.
                if (OnClick != null) OnClick(new ClickEvent { Button = this });
            }

            public void Destroy() { _manager._buttons.Remove(Id); }
        }
    }
}
