// The start: does Unity's part for the game. Registers the scenes, runs frames in real time and reads
// the typed commands of shared/DESIGN.md (call, key, tap, tapworld, wait, show, quit), one a line.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        string scene = "scene_splash", server = "http://127.0.0.1:8080", prefs = null, data = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--server") server = args[++i];
            else if (args[i] == "--prefs") prefs = args[++i];
            else if (args[i] == "--data") data = args[++i];
            else scene = args[i];
        }
        Scenes.Setup(server, prefs ?? Path.Combine(Directory.GetCurrentDirectory(), ".prefs"), data ?? Server.Program.FindData());
        if (scene == "scene_editor")
        {
            // The editor works on a signed-in app (its save is an admin call): sign in first, as a session would.
            Engine.LoadScene("scene_splash");
            Engine.RunUntil(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "scene_main", 30);
        }
        Engine.LoadScene(scene);

        var lines = new BlockingCollection<string>();
        new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        while (true)
        {
            if (lines.TryTake(out string line, 16))
            {
                if (!Run(line)) break;
            }
            else if (lines.IsCompleted) break;
            Engine.Frame();
        }
        Engine.Quit();
        return 0;
    }

    /// <summary>
    /// One command; false ends the run.
    /// </summary>
    public static bool Run(string line)
    {
        var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0 || a[0].StartsWith("#")) return true;
        try
        {
            switch (a[0])
            {
                case "quit": return false;
                case "wait": Engine.RunFor(F(a[1])); break;
                case "key": Engine.KeyDown(Enum.Parse<KeyCode>(a[1], true)); Engine.Frame(); break;
                case "tap": Engine.Tap(new Vector2(F(a[1]), F(a[2]))); Engine.Frame(); Engine.Frame(); break;
                case "tapworld":
                    var p = Camera.main.WorldToScreenPoint(new Vector3(F(a[1]), F(a[2]), F(a[3])));
                    Engine.Tap(new Vector2(p.x, p.y)); Engine.Frame(); Engine.Frame(); break;
                case "show": Show(); break;
                case "call": Print(Call(a[1], a[2], a.Skip(3).ToArray())); break;
                default: Console.WriteLine("unknown command: " + a[0]); break;
            }
        }
        catch (Exception e) { Console.WriteLine("command failed: " + (e.InnerException ?? e).Message); }
        return true;
    }

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    // What a call gives back; a picture (a thumbnail, a PNG) by its size.
    static void Print(object r)
    {
        if (r is byte[] png) { var t = new Texture2D(2, 2); t.LoadImage(png); Console.WriteLine($"= PNG {t.width}x{t.height}, {png.Length} bytes"); }
        else if (r is Texture tex) Console.WriteLine($"= {r.GetType().Name} {tex.width}x{tex.height}");
        else if (r != null && !(r is System.Collections.IEnumerator)) Console.WriteLine("= " + r);
    }

    /// <summary>
    /// What a scene button does: calls METHOD on the N-th (from 1) active component of TYPE. An argument
    /// for a component parameter names one the same way (TYPE#N), as the button that passes its own row.
    /// </summary>
    public static object Call(string type_n, string method, params string[] args)
    {
        var type = TypeOf(type_n.Split('#')[0]);
        // a static class (e.g. FirebaseMessaging Receive: a push message arrives) has no component
        var target = type.IsAbstract && type.IsSealed ? null : Find(type_n);
        type = target?.GetType() ?? type;
        var m = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
            .Where(x => x.Name == method && x.GetParameters().Length >= args.Length && x.GetParameters().Skip(args.Length).All(q => q.IsOptional))
            .OrderBy(x => x.GetParameters().Take(args.Length).Count(q => typeof(Component).IsAssignableFrom(q.ParameterType))).First();
        var ps = m.GetParameters().Select((q, i) => i >= args.Length ? q.DefaultValue
            : typeof(Component).IsAssignableFrom(q.ParameterType) ? Find(args[i])
            : Convert.ChangeType(args[i], q.ParameterType, CultureInfo.InvariantCulture)).ToArray();
        var r = m.Invoke(target, ps);
        if (r is System.Collections.IEnumerator e) ((MonoBehaviour)target).StartCoroutine(e);
        return r;
    }

    static Type TypeOf(string name) => typeof(app).Assembly.GetType(name) ?? typeof(Engine).Assembly.GetTypes().First(t => t.Name == name);

    static Component Find(string type_n)
    {
        var parts = type_n.Split('#');
        int n = parts.Length > 1 ? int.Parse(parts[1]) : 1;
        var all = UnityEngine.Object.FindObjectsOfType(TypeOf(parts[0]), true).Cast<Component>().ToList();
        var active = all.Where(c => c.gameObject.activeInHierarchy).ToList();
        // a button may also be wired to a panel that is hidden until that call shows it
        return (active.Count > 0 ? active : all).ElementAt(n - 1);
    }

    /// <summary>
    /// Every active Text under an active canvas, with its path: what a player reads.
    /// </summary>
    public static void Show()
    {
        foreach (var t in UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Text>())
        {
            if (!t.gameObject.activeInHierarchy || string.IsNullOrEmpty(t.text) || !Visible(t.transform)) continue;
            Console.WriteLine(PathOf(t.transform) + ": " + t.text);
        }
    }

    // Hidden by a CanvasGroup at alpha 0 counts as not shown.
    static bool Visible(Transform t)
    {
        for (; t != null; t = t.parent)
        {
            var g = t.GetComponent<CanvasGroup>();
            if (g != null && g.alpha <= 0) return false;
        }
        return true;
    }

    public static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
}
