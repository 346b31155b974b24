// Plays the host's start and main loop: the game's launcher with BepInEx loading the plug-ins, the engine's frame
// pacing, the game's fonts, and a console that reads host commands from standard input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.TextCore.LowLevel;
using Object = UnityEngine.Object;

namespace TwitchChat.Example;

internal static class Program
{
    private const double FrameTime = 1.0 / 60;
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// Clock time in seconds before which the next frame may not start. Frames moves it forward.
    /// </summary>
    private static double nextFrame;
    /// <summary>
    /// The scene builder runs for every scene, but this flag makes the fonts once.
    /// </summary>
    private static bool fontsBuilt;

    private static int Main(string[] args)
    {
        // Invariant culture, so numbers in commands and printed values use a dot whatever the
        // machine's locale.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var utf8 = new UTF8Encoding(false);
        // Standard output has no byte-order mark and flushes every write, so a process reading it
        // sees each line as soon as it is printed.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true });
        // The first argument names the config folder. Without one, a new folder with a random name
        // under the temp path is used, so each such run starts with no saved settings.
        string dir = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "twitchchat-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Console.WriteLine($"[host] config folder {dir}");

        // Order matters. The chat server must publish its address, and Paths.ConfigPath must be
        // set, before LoadPlugins, because BaseUnityPlugin's constructor builds each plug-in's
        // .cfg path from ConfigPath. SceneBuilder is assigned before the first scene load.
        ChatServer.Start();
        Paths.ConfigPath = dir;
        EngineHost.SetScreenSize(1920, 1080);
        EngineHost.SceneBuilder = name =>
        {
            BuildFonts();
            GameHost.BuildScene(name);
            MenuHost.BuildScene(name);
        };
        SceneManager.LoadScene("Menu");
        LoadPlugins();

        var input = new StreamReader(Console.OpenStandardInput(), utf8);
        string line;
        // Each line is a first word and the trimmed rest: `wait 0.5` gives command wait and rest
        // 0.5. Blank lines and lines starting with # are skipped, and quit ends the loop. End of
        // input ends it too.
        while ((line = input.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            if (command == "quit")
            {
                break;
            }
            try
            {
                // A failing command only prints its innermost exception's message, so a script of
                // commands keeps running.
                Run(command, rest);
            }
            catch (Exception e)
            {
                Console.WriteLine($"[host] error in '{line}': {e.GetBaseException().Message}");
            }
        }
        Console.WriteLine("[host] bye");
        // Environment.Exit ends the process even if foreground threads are still running. The
        // return only satisfies Main's signature.
        Environment.Exit(0);
        return 0;
    }

    private static void Run(string command, string rest)
    {
        // The rest split on spaces with empties dropped, for commands taking several arguments.
        string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (command)
        {
            case "frames":
                // Bad or missing numbers make Parse throw, and Main reports the error.
                Frames(int.Parse(rest));
                break;
            case "wait":
                // Seconds become frames at 60 per second, rounded: `wait 0.5` runs 30 frames and
                // `wait 0.01` runs 1 (0.6 rounds up).
                Frames((int)Math.Round(double.Parse(rest, CultureInfo.InvariantCulture) * 60));
                break;
            case "press":
                // All the named keys are pressed before the single frame that follows.
                foreach (string key in words)
                {
                    EngineHost.PressKey(key);
                }
                Frames(1);
                break;
            case "mouse":
                // `mouse X Y` with invariant-culture numbers. Fewer than two words throws, and
                // Main reports it.
                EngineHost.SetMouse(Num(words[0]), Num(words[1]));
                break;
            case "click":
                EngineHost.Click();
                Frames(1);
                break;
            case "scene":
                SceneManager.LoadScene(rest);
                break;
            case "screen":
                Screen();
                break;
            case "show":
                Show(rest);
                break;
            default:
                // Handlers are asked in this order and the first to return true consumes the
                // command, so a name one handler claims never reaches a later one. Names handled
                // in the switch above never reach any of them.
                if (!ChatServer.Handle(command, rest) && !GameHost.Handle(command, rest) && !MenuHost.Handle(command, rest))
                {
                    Console.WriteLine($"unknown command: {command} {rest}".TrimEnd());
                }
                break;
        }
    }

    private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    // Frames paced in real time: each starts no earlier than 1/60 s after the one before.
    private static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            double now = Clock.Elapsed.TotalSeconds;
            // Sleeps only when ahead of schedule.
            if (nextFrame > now)
            {
                Thread.Sleep(TimeSpan.FromSeconds(nextFrame - now));
            }
            // Math.Max restarts the schedule from now when a frame ran late, so slow frames are
            // not followed by a burst of catch-up frames. If now is 0.05 and nextFrame was 0.0333,
            // there is no sleep and nextFrame becomes 0.05 + 0.0167 = 0.0667.
            nextFrame = Math.Max(nextFrame, now) + FrameTime;
            try
            {
                // Game time always advances by a fixed 1/60 s per frame, however long the real
                // frame took. A frame that throws is printed in full, and the remaining frames
                // still run.
                EngineHost.RunFrame((float)FrameTime);
            }
            catch (Exception e)
            {
                Console.WriteLine($"[host] frame error: {e}");
            }
        }
    }

    // The game's fonts: a Latin font whose fallbacks draw Japanese, Korean and colour emoji. Assets outlive scenes.
    private static void BuildFonts()
    {
        if (fontsBuilt)
        {
            return;
        }
        fontsBuilt = true;
        // Each pair is an inclusive range of first and last code points for that font.
        TMP_FontAsset japanese = MakeFont("Japanese Font", GlyphRenderMode.SDFAA, (0x3040, 0x30FF), (0x4E00, 0x9FFF), (0xFF00, 0xFFEF));
        TMP_FontAsset korean = MakeFont("Korean Font", GlyphRenderMode.SDFAA, (0xAC00, 0xD7AF));
        TMP_FontAsset emoji = MakeFont("Emoji Font", GlyphRenderMode.COLOR, (0x2600, 0x27BF), (0x1F300, 0x1FAFF));
        TMP_FontAsset game = MakeFont("Game Font", GlyphRenderMode.SDFAA, (0x20, 0x7E), (0xA0, 0xFF), (0x2000, 0x206F));
        // TextMeshPro tries the fallbacks in list order for characters the game font lacks.
        game.fallbackFontAssetTable = new List<TMP_FontAsset> { japanese, korean, emoji };
    }

    private static TMP_FontAsset MakeFont(string name, GlyphRenderMode renderMode, params (int First, int Last)[] ranges)
    {
        // Sampling size 90, padding 9 and a 1024x1024 atlas. Dynamic population adds glyphs to the
        // atlas as text first needs them.
        TMP_FontAsset asset = TMP_FontAsset.CreateFontAsset(new Font(name, ranges), 90, 9, renderMode, 1024, 1024,
            AtlasPopulationMode.Dynamic);
        asset.name = name + " SDF";
        return asset;
    }

    // The mod loader: every BepInEx plug-in type in the program's folder, dependencies first, on one kept object.
    private static void LoadPlugins()
    {
        var plugins = new Dictionary<string, Type>();
        // Files are read in ordinal order, so the result repeats on every run. If two files
        // declare the same GUID, the later file's type replaces the earlier.
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
        {
            Assembly assembly;
            try
            {
                assembly = Assembly.LoadFrom(file);
            }
            catch (Exception)
            {
                continue; // not a managed assembly
            }
            // Only assemblies that reference BepInEx directly are searched.
            if (assembly.GetReferencedAssemblies().All(r => r.Name != "BepInEx"))
            {
                continue;
            }
            try
            {
                // If reading the types throws, the message is printed and the next file is read.
                foreach (Type type in assembly.GetTypes())
                {
                    // A plug-in is a concrete BaseUnityPlugin subclass carrying BepInPlugin, keyed
                    // by its GUID.
                    if (!type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() is { } info)
                    {
                        plugins[info.GUID] = type;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"[host] cannot read plug-ins of {Path.GetFileName(file)}: {e.GetBaseException().Message}");
            }
        }

        var manager = new GameObject("BepInEx_Manager");
        // Kept across scene loads, so the plug-in components live for the whole run.
        Object.DontDestroyOnLoad(manager);
        // The generic AddComponent<T> is fetched by reflection, since plug-in types are known only
        // at run time.
        MethodInfo addComponent = typeof(GameObject).GetMethods().First(m => m.Name == "AddComponent" && m.IsGenericMethodDefinition);
        // Maps a GUID to whether it loaded. Load marks a GUID false before loading its
        // dependencies, so a cycle ends. With A and B each hard-requiring the other, Load(A)
        // reaches Load(A) again, which returns false; B then fails, and so does A.
        var state = new Dictionary<string, bool>();

        bool Load(string guid)
        {
            if (state.TryGetValue(guid, out bool loaded))
            {
                return loaded;
            }
            state[guid] = false;
            Type type = plugins[guid];
            foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
            {
                // A dependency counts only if it was found and itself loads. One whose flags are
                // not HardDependency is passed over when absent.
                bool present = plugins.ContainsKey(dependency.GUID) && Load(dependency.GUID);
                if (!present && dependency.Flags == BepInDependency.DependencyFlags.HardDependency)
                {
                    Console.WriteLine($"[host] plug-in {guid} not loaded: missing dependency {dependency.GUID}");
                    // The GUID stays marked false, so plug-ins that need this one fail as well.
                    return false;
                }
            }
            try
            {
                // The component's constructor runs here, and with it BaseUnityPlugin's config and
                // logger setup. Errors arrive wrapped by Invoke, so GetBaseException shows the
                // cause.
                addComponent.MakeGenericMethod(type).Invoke(manager, null);
                Console.WriteLine($"[host] loaded plug-in {guid}");
                return state[guid] = true;
            }
            catch (Exception e)
            {
                Console.WriteLine($"[host] plug-in {guid} failed to load: {e.GetBaseException()}");
                return false;
            }
        }

        // GUIDs in ordinal order, though Load brings each plug-in's dependencies in before it.
        foreach (string guid in plugins.Keys.OrderBy(g => g, StringComparer.Ordinal).ToList())
        {
            Load(guid);
        }
    }

    /// <summary>
    /// Matches `&lt;sprite name=X&gt;` and `&lt;sprite name="X"&gt;`. The backreference makes the
    /// closing quote match the opening one, and group 2 is the name.
    /// </summary>
    private static readonly Regex SpriteTag = new("<sprite name=(\"?)([^\">]*)\\1>");

    // Prints each text now shown, with where it is drawn.
    private static void Screen()
    {
        foreach (TMP_Text text in EngineHost.LiveObjects.OfType<TMP_Text>().ToList())
        {
            // Destroyed, disabled, inactive and empty texts are skipped.
            if (text == null || !text.enabled || !text.gameObject.activeInHierarchy || string.IsNullOrEmpty(text.text))
            {
                continue;
            }
            // Line breaks print as \n, so each text stays on one output line. CRLF is replaced
            // first so no stray \r remains.
            string shown = text.text.Replace("\r\n", "\\n").Replace("\n", "\\n");
            // Each sprite tag keeps its own text and gains a status looked up in the text's sprite
            // asset and its fallbacks: `<sprite name=smile>` becomes `<sprite name=smile> (ok)
            // [...]` or `<sprite name=smile> (missing)`.
            shown = SpriteTag.Replace(shown, m => m.Value + Resolved(FindSprite(text.spriteAsset, m.Groups[2].Value, new HashSet<TMP_SpriteAsset>())));
            Console.WriteLine($"{Where(text)} {PathOf(text.transform)}: {shown}");
        }
        Console.WriteLine("[screen] end");
    }

    private static string Where(TMP_Text text)
    {
        // TextMeshPro, unlike the UGUI text, is drawn in the world.
        if (text is TextMeshPro)
        {
            return "[world]";
        }
        Canvas root = null;
        // The walk goes all the way up, so root ends as the outermost Canvas above the text.
        for (Transform t = text.transform; t != null; t = t.parent)
        {
            Canvas canvas = t.GetComponent<Canvas>();
            if (canvas != null)
            {
                root = canvas;
            }
        }
        Camera camera = null;
        // Overlay canvases, and canvases with no camera drawing into a render texture, count as
        // [screen]. Only a camera with a targetTexture gives `[rt NAME]`.
        if (root != null && root.renderMode != RenderMode.ScreenSpaceOverlay)
        {
            camera = root.worldCamera;
            // A world-space canvas is seen by the cameras whose culling mask holds its layer.
            if (camera == null && root.renderMode == RenderMode.WorldSpace)
            {
                // Layer 5 gives bit 1 << 5 = 32, tested against each camera's cullingMask.
                int bit = 1 << root.gameObject.layer;
                camera = EngineHost.LiveObjects.OfType<Camera>()
                    .FirstOrDefault(c => c != null && c.isActiveAndEnabled && (c.cullingMask & bit) != 0 && c.targetTexture != null);
            }
        }
        return camera != null && camera.targetTexture != null ? $"[rt {camera.targetTexture.name}]" : "[screen]";
    }

    // The asset (itself or a fallback) that holds the sprite NAME, or null.
    private static TMP_SpriteAsset FindSprite(TMP_SpriteAsset asset, string name, HashSet<TMP_SpriteAsset> seen)
    {
        // seen stops a ring of fallbacks from recursing forever: an asset met a second time gives
        // null. The search is depth-first, with the asset's own table before its fallbacks in
        // order.
        if (asset == null || !seen.Add(asset))
        {
            return null;
        }
        return (asset.spriteCharacterTable?.Any(c => c != null && c.name == name) ?? false) ? asset
            : asset.fallbackSpriteAssets?.Select(f => FindSprite(f, name, seen)).FirstOrDefault(f => f != null);
    }

    // A resolved sprite also shows its sheet's size and first pixel, so a user sees which image (or GIF frame) is drawn.
    private static string Resolved(TMP_SpriteAsset asset)
    {
        if (asset == null)
        {
            return " (missing)";
        }
        // The first pixel prints as hex RGB, so 255,0,0 shows #FF0000. A sheet that is not a
        // Texture2D, or has no pixels, shows only (ok).
        return asset.spriteSheet is Texture2D t && t.GetPixels32() is { Length: > 0 } p ? $" (ok) [{t.width}x{t.height} #{p[0].r:X2}{p[0].g:X2}{p[0].b:X2}]" : " (ok)";
    }

    /// <summary>
    /// Names run from the root down, joined by /, such as `Menu Canvas/Page/Label`.
    /// </summary>
    private static string PathOf(Transform transform)
    {
        var names = new List<string>();
        for (Transform t = transform; t != null; t = t.parent)
        {
            names.Insert(0, t.gameObject.name);
        }
        return string.Join("/", names);
    }

    // Prints the public state of each live object named NAME, component by component.
    private static void Show(string name)
    {
        // Every live object with that exact name is printed, not just the first.
        List<GameObject> found = EngineHost.LiveObjects.OfType<GameObject>().Where(g => g != null && g.name == name).ToList();
        if (found.Count == 0)
        {
            Console.WriteLine($"[show] {name}: not found");
        }
        foreach (GameObject go in found)
        {
            Console.WriteLine($"[show] {PathOf(go.transform)} activeSelf = {go.activeSelf}, activeInHierarchy = {go.activeInHierarchy}, layer = {go.layer}");
            // Inactive components are included, then filtered to those on this object itself, not
            // its children.
            foreach (Component component in go.GetComponentsInChildren<Component>(true).Where(c => c.gameObject == go))
            {
                Type type = component.GetType();
                var members = new List<string>();
                const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;
                foreach (MemberInfo member in type.GetFields(flags).Cast<MemberInfo>().Concat(type.GetProperties(flags)))
                {
                    // Members declared by Object, Component or MonoBehaviour are skipped, along
                    // with write-only properties, indexed properties and obsolete members.
                    if (member.DeclaringType == typeof(Object) || member.DeclaringType == typeof(Component) || member.DeclaringType == typeof(MonoBehaviour)
                        || member is PropertyInfo { CanRead: false } || member is PropertyInfo p && p.GetIndexParameters().Length > 0
                        || member.IsDefined(typeof(ObsoleteAttribute))
                        // Reading a renderer's `material` would give it its own copy, so showing must not.
                        || component is Renderer && member.Name == "material")
                    {
                        continue;
                    }
                    try
                    {
                        object value = member is FieldInfo f ? f.GetValue(component) : ((PropertyInfo)member).GetValue(component);
                        members.Add($"{member.Name} = {Format(value, 0)}");
                    }
                    catch (Exception)
                    {
                        // A getter that throws is left out.
                    }
                }
                Console.WriteLine($"[show]   {type.FullName}: {string.Join(", ", members)}");
            }
        }
    }

    /// <summary>
    /// Destroyed Unity objects compare equal to null and print as null (destroyed). Config entries
    /// print their value. A collection shows up to 30 items at the top level, and nested
    /// collections show as […]. A ConfigFile therefore prints as `[Section.Key = value, ...]`.
    /// </summary>
    private static string Format(object value, int depth) => value switch
    {
        null => "null",
        string s => "\"" + s.Replace("\n", "\\n") + "\"",
        Object o => o == null ? "null (destroyed)" : $"{o.GetType().Name}({o.name})",
        ConfigEntryBase entry => Format(entry.BoxedValue, depth),
        KeyValuePair<ConfigDefinition, ConfigEntryBase> pair => $"{pair.Key} = {Format(pair.Value, depth)}",
        IEnumerable list when depth < 1 => "[" + string.Join(", ", list.Cast<object>().Take(30).Select(v => Format(v, depth + 1))) + "]",
        IEnumerable => "[…]",
        _ => value.ToString()
    };
}
