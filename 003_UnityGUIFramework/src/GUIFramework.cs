using System.Threading;

namespace UnityGUIFramework
{
    /// <summary>
    /// Shared by the windows of one plug-in; gives each window its own Unity window id.
    /// </summary>
    public class GUIFramework
    {
        private int _lastWindowId = 0x4C53;

        internal int NextWindowId()
        {
            return Interlocked.Increment(ref _lastWindowId);
        }
    }

    /// <summary>
    /// How a post-displayed window leaves the draw queue on EndPostDisplay.
    /// </summary>
    public enum CloseBehavior
    {
        Immediately
    }
}
