// Stand-in for the Unity player (the host program that can't be had here): a console program that loads
// the game assembly, runs its RuntimeInitializeOnLoadMethod hooks, loads the first scene, runs frames
// at 1/60 s and plays the steps given on its command line against the engine stand-in.
//   dotnet run --project stubs/Player -- [--scene Boot] [--data DIR] [--size 1280x720] STEP...
//   steps: frames N | click TEXT | tap X Y | hold X Y N | drag X0 Y0 X1 Y1 N | type TEXT | key NAME
//          | wait TEXT [N] | dump
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

static class Program
{
    static int Main(string[] args)
    {
        string scene = "Boot", data = ".player";
        int w = 1280, h = 720;
        var steps = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--scene": scene = args[++i]; break;
                case "--data": data = args[++i]; break;
                case "--size":
                    var p = args[++i].Split('x');
                    w = int.Parse(p[0], CultureInfo.InvariantCulture); h = int.Parse(p[1], CultureInfo.InvariantCulture);
                    break;
                default: steps.Add(args[i]); break;
            }
        }
        Host.Configure(data, w, h);
        var game = Assembly.Load("Buddies");
        Host.Boot(game, scene);
        Host.Frame();
        // Unity's player runs frames on its own clock. This program calls Host.Frame only from the
        // steps, so game time moves only as far as the frames, wait, press, hold, type and key
        // steps drive it.
        int code = Run(steps);
        if (!Host.QuitRequested) Host.Shutdown();
        return code;
    }

    static int Run(List<string> s)
    {
        for (int i = 0; i < s.Count && !Host.QuitRequested; i++)
        {
            string step = s[i];
            switch (step)
            {
                case "frames":
                    Frames(int.Parse(s[++i], CultureInfo.InvariantCulture));
                    break;
                case "click":
                {
                    string text = s[++i];
                    var hit = GUIRecord.Find(text);
                    if (hit == null) { Console.WriteLine($"[player] click: \"{text}\" is not drawn"); return 1; }
                    Console.WriteLine($"[player] click {hit.Value}");
                    Press(hit.Value.ScreenRect.center);
                    break;
                }
                case "tap":
                {
                    float x = float.Parse(s[++i], CultureInfo.InvariantCulture), y = float.Parse(s[++i], CultureInfo.InvariantCulture);
                    Press(new Vector2(x, y));
                    break;
                }
                case "hold":
                {
                    var p = new Vector2(F(s[++i]), F(s[++i]));
                    Hold(p, p, int.Parse(s[++i], CultureInfo.InvariantCulture));
                    break;
                }
                case "drag":
                {
                    var a = new Vector2(F(s[++i]), F(s[++i]));
                    var b = new Vector2(F(s[++i]), F(s[++i]));
                    Hold(a, b, int.Parse(s[++i], CultureInfo.InvariantCulture));
                    break;
                }
                case "type":
                    foreach (char c in s[++i])
                        Host.Queue(new Event(EventType.KeyDown) { character = c, keyCode = KeyOf(c), mousePositionScreen = Mouse });
                    Host.Frame();
                    break;
                case "key":
                {
                    var k = ParseKey(s[++i]);
                    Host.Queue(new Event(EventType.KeyDown) { keyCode = k, character = k == KeyCode.Return ? '\n' : '\0', mousePositionScreen = Mouse });
                    Host.Frame();
                    Host.Queue(new Event(EventType.KeyUp) { keyCode = k, mousePositionScreen = Mouse });
                    Host.Frame();
                    break;
                }
                case "wait":
                {
                    string text = s[++i];
                    int max = 600;
                    if (i + 1 < s.Count && int.TryParse(s[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) { max = n; i++; }
                    int f = 0;
                    while (GUIRecord.Find(text) == null && f < max && !Host.QuitRequested) { Host.Frame(); f++; }
                    if (GUIRecord.Find(text) == null) { Console.WriteLine($"[player] wait: \"{text}\" was not drawn in {max} frames"); return 1; }
                    Console.WriteLine($"[player] wait: \"{text}\" drawn after {f} frames");
                    break;
                }
                case "dump":
                    Console.WriteLine($"[dump] scene {SceneManager.GetActiveScene().name}, frame {Time.frameCount}");
                    foreach (var t in GUIRecord.LastFrame) Console.WriteLine("  " + t);
                    break;
                default:
                    Console.WriteLine($"[player] unknown step \"{step}\"");
                    return 2;
            }
        }
        return 0;
    }

    static Vector2 Mouse;

    static float F(string v) => float.Parse(v, CultureInfo.InvariantCulture);

    // Presses at a, moves to b over n frames (staying put when a == b), then releases.
    static void Hold(Vector2 a, Vector2 b, int n)
    {
        n = Math.Max(1, n);
        Host.Queue(new Event(EventType.MouseMove) { mousePositionScreen = a, delta = a - Mouse });
        Host.Queue(new Event(EventType.MouseDown) { mousePositionScreen = a, button = 0, clickCount = 1 });
        Mouse = a;
        Host.Frame();
        for (int k = 1; k <= n && !Host.QuitRequested; k++)
        {
            var p = Vector2.Lerp(a, b, (float)k / n);
            if (p != Mouse) Host.Queue(new Event(EventType.MouseDrag) { mousePositionScreen = p, delta = p - Mouse, button = 0 });
            Mouse = p;
            Host.Frame();
        }
        Host.Queue(new Event(EventType.MouseUp) { mousePositionScreen = b, button = 0, clickCount = 1 });
        Host.Frame();
    }

    static void Frames(int n) { for (int k = 0; k < n && !Host.QuitRequested; k++) Host.Frame(); }

    static void Press(Vector2 p)
    {
        var from = Mouse;
        Mouse = p;
        Host.Queue(new Event(EventType.MouseMove) { mousePositionScreen = p, delta = p - from });
        Host.Queue(new Event(EventType.MouseDown) { mousePositionScreen = p, button = 0, clickCount = 1 });
        Host.Frame();
        Host.Queue(new Event(EventType.MouseUp) { mousePositionScreen = p, button = 0, clickCount = 1 });
        Host.Frame();
    }

    static KeyCode KeyOf(char c)
    {
        if (c >= 'a' && c <= 'z') return KeyCode.A + (c - 'a');
        if (c >= 'A' && c <= 'Z') return KeyCode.A + (c - 'A');
        if (c >= '0' && c <= '9') return KeyCode.Alpha0 + (c - '0');
        if (c == ' ') return KeyCode.Space;
        return KeyCode.None;
    }

    static KeyCode ParseKey(string name)
    {
        if (Enum.TryParse(name, true, out KeyCode k)) return k;
        switch (name.ToLowerInvariant())
        {
            case "enter": return KeyCode.Return;
            case "esc": return KeyCode.Escape;
            case "leftctrl": return KeyCode.LeftControl;
            case "rightctrl": return KeyCode.RightControl;
            case "numpadenter": return KeyCode.KeypadEnter;
            case "left": return KeyCode.LeftArrow;
            case "right": return KeyCode.RightArrow;
            case "up": return KeyCode.UpArrow;
            case "down": return KeyCode.DownArrow;
        }
        if (name.StartsWith("Digit", StringComparison.OrdinalIgnoreCase) && name.Length == 6) return KeyCode.Alpha0 + (name[5] - '0');
        throw new ArgumentException("unknown key " + name);
    }
}
