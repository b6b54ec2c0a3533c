using System.Linq;
using UnityEngine;
using Xunit;

namespace Buddies.Tests
{
    /// <summary>The mouse as the player's click step uses it, for the tests that drive a screen.</summary>
    static class Pointer
    {
        /// <summary>Presses the newest text that reads exactly so, else the newest that holds it.</summary>
        public static void Click(string text)
        {
            GUIText? t = GUIRecord.LastFrame.Where(x => x.Text == text).Select(x => (GUIText?)x).LastOrDefault() ?? GUIRecord.Find(text);
            Assert.True(t.HasValue, "\"" + text + "\" is not drawn; drawn: " + string.Join(" | ", GUIRecord.LastFrame.Select(x => x.Text)));
            Click(t.Value.ScreenRect.center);
        }

        /// <summary>Presses and releases the mouse at a point of the screen.</summary>
        public static void Click(Vector2 p)
        {
            Host.Queue(new Event(EventType.MouseMove) { mousePositionScreen = p });
            Host.Queue(new Event(EventType.MouseDown) { mousePositionScreen = p, button = 0 });
            Host.Frame();
            Host.Queue(new Event(EventType.MouseUp) { mousePositionScreen = p, button = 0 });
            Host.Frame();
        }
    }
}
