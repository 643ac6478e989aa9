// Stand-in for the Unity player: runs the frame loop at about 30 frames a second and takes commands, one a line, from stdin.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;

public static class Program
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void Main()
    {
        string dataPath = Environment.GetEnvironmentVariable("PLAYER_DATA_PATH");
        if (!string.IsNullOrEmpty(dataPath))
        {
            Engine.PersistentDataPath = dataPath;
        }
        BlockingCollection<string> lines = new BlockingCollection<string>();
        Thread reader = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lines.Add(line);
            }
            lines.CompleteAdding();
        });
        reader.IsBackground = true;
        reader.Start();

        Scene.Build();
        Stopwatch clock = Stopwatch.StartNew();
        double last = 0, waitUntil = 0;
        // The Unity player reads no commands and runs frames as fast as the display or target
        // frame rate allows. This loop takes at most one stdin line per frame. It then sleeps so
        // that each frame lasts about a thirtieth of a second or more.
        while (!Engine.HasQuit)
        {
            double now = clock.Elapsed.TotalSeconds;
            // A new command is taken only once the last wait has run out and no touch gesture is
            // still playing. This way every frame of a gesture plays before the next command acts.
            if (now >= waitUntil && !Input.Touching)
            {
                string line;
                if (lines.TryTake(out line))
                {
                    waitUntil = now + Run(line.Trim());
                }
                else if (lines.IsCompleted)
                {
                    // When stdin ends, the player quits as if a script had called
                    // Application.Quit. The Unity player does not stop when its input closes.
                    Application.Quit();
                    break;
                }
            }
            Engine.Frame((float)(now - last));
            last = now;
            double rest = 1.0 / 30 - (clock.Elapsed.TotalSeconds - now);
            if (rest > 0)
            {
                Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
        }
        Console.Out.Flush();
        Environment.Exit(0);
    }

    // Runs one command and returns how long the loop runs before the next one is taken.
    static double Run(string line)
    {
        string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return 0;
        }
        string arg = words.Length > 1 ? words[1].Trim() : string.Empty;
        float x, y;
        switch (words[0])
        {
            case "wait":
                double seconds;
                if (double.TryParse(arg, NumberStyles.Float, Inv, out seconds))
                {
                    return seconds;
                }
                break;
            case "screen":
                foreach (GUIElement e in GUI.Drawn)
                {
                    Console.WriteLine(string.Join("\t", e.Kind, Escape(e.Text), Numbers(e.Rect.x, e.Rect.y, e.Rect.width, e.Rect.height)) + (e.Enabled ? "" : "\tdisabled"));
                }
                Console.WriteLine();
                return 0;
            case "click":
                string[] xy = arg.Split(' ');
                if (xy.Length == 2 && float.TryParse(xy[0], NumberStyles.Float, Inv, out x) && float.TryParse(xy[1], NumberStyles.Float, Inv, out y))
                {
                    Input.Click(x, y);
                    return 0;
                }
                GUIElement hit = GUI.Drawn.LastOrDefault(e => Escape(e.Text) == arg);
                if (hit == null)
                {
                    Console.WriteLine("? not drawn: " + arg);
                    return 0;
                }
                Input.Click(hit.Rect.x + hit.Rect.width / 2, hit.Rect.y + hit.Rect.height / 2);
                return 0;
            case "tap":
            case "swipe":
            case "swipe2":
            case "pinch":
                float[] n = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => float.TryParse(v, NumberStyles.Float, Inv, out x) ? x : float.NaN).ToArray();
                if (n.Length == (words[0] == "tap" ? 2 : 4) && !n.Contains(float.NaN))
                {
                    Touch(words[0], n);
                    return 0;
                }
                break;
            case "key":
                KeyCode key;
                if (Enum.TryParse(arg, out key))
                {
                    Input.PressKey(key);
                    return 0;
                }
                break;
            case "scene":
                foreach (GameObject go in Engine.SceneObjects)
                {
                    Console.WriteLine(Describe(go));
                }
                Console.WriteLine();
                return 0;
            case "quit":
                Application.Quit();
                return 0;
        }
        Console.WriteLine("? unknown command or argument: " + line);
        return 0;
    }

    // The fingers' ways, in screen pixels with y from the bottom: a tap is down and up at one point, a move takes ten
    // frames. swipe2 moves two fingers 40 pixels apart together; pinch moves two fingers on a horizontal line through
    // (X, Y) from the distance FROM to TO.
    static void Touch(string gesture, float[] n)
    {
        Vector2 a = new Vector2(n[0], n[1]), b = gesture == "tap" ? a : new Vector2(n[2], n[3]), d = new Vector2(20f, 0f);
        Vector2[][] ends = gesture == "swipe2" ? new[] { new[] { a - d, b - d }, new[] { a + d, b + d } }
            : gesture == "pinch" ? new[] { new[] { new Vector2(a.x - n[2] / 2f, a.y), new Vector2(a.x - n[3] / 2f, a.y) },
                                           new[] { new Vector2(a.x + n[2] / 2f, a.y), new Vector2(a.x + n[3] / 2f, a.y) } }
            : new[] { new[] { a, b } };
        int frames = gesture == "tap" ? 2 : 11;
        Input.Touch(ends.Select(e => Enumerable.Range(0, frames).Select(k => Vector2.Lerp(e[0], e[1], k / (frames - 1f))).ToArray()).ToArray());
    }

    static string Escape(string text)
    {
        return (text ?? string.Empty).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\t", "\\t");
    }

    static string Numbers(params float[] values)
    {
        return string.Join(",", values.Select(v => Math.Round(v).ToString(Inv)));
    }

    // One scene line: path, active, world position, then the state of the components a renderer shows.
    static string Describe(GameObject go)
    {
        string path = go.name;
        for (Transform t = go.transform.parent; t != null; t = t.parent)
        {
            path = t.name + "/" + path;
        }
        Vector3 p = go.transform.position;
        StringBuilder s = new StringBuilder(path + "\t" + (go.activeInHierarchy ? "active" : "inactive") + "\t" + string.Join(",", new[] { p.x, p.y, p.z }.Select(v => v.ToString("0.##", Inv))));
        Renderer r = go.GetComponent<Renderer>();
        if (r != null)
        {
            s.Append("\trenderer " + (r.enabled ? "on " : "off ") + (r.sharedMaterial == null || r.sharedMaterial.name.Length == 0 ? "-" : r.sharedMaterial.name));
        }
        Camera c = go.GetComponent<Camera>();
        if (c != null)
        {
            s.Append("\tcamera " + (c.enabled ? "on" : "off"));
            Vector3 f = go.transform.forward;
            s.Append("\tforward " + string.Join(",", new[] { f.x, f.y, f.z }.Select(v => v.ToString("0.###", Inv))));
        }
        Skybox k = go.GetComponent<Skybox>();
        if (k != null)
        {
            s.Append("\tskybox " + (k.material == null ? "-" : k.material.name));
        }
        Light l = go.GetComponent<Light>();
        if (l != null)
        {
            s.Append("\tlight " + (l.enabled ? "on" : "off"));
        }
        AudioSource a = go.GetComponent<AudioSource>();
        if (a != null)
        {
            s.Append("\taudio " + (a.isPlaying ? "playing" : "stopped") + (a.mute ? " muted" : ""));
        }
        TextMesh m = go.GetComponent<TextMesh>();
        if (m != null)
        {
            s.Append("\ttext " + Escape(m.text));
        }
        Animation n = go.GetComponent<Animation>();
        if (n != null)
        {
            s.Append("\tanimation " + (n.currentClip ?? "-"));
        }
        return s.ToString();
    }
}
