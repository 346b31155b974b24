// Stand-in for Unity's Material and Shader (UnityEngine): a material keeps its shader, textures, floats, colours and
// keywords; nothing is drawn. Shader.Find knows the few shaders the plug-in and the game ask for.
using System.Collections.Generic;

namespace UnityEngine;

public sealed class Shader : Object
{
    private static readonly string[] Known = { "TextMeshPro/Sprite", "TextMeshPro/Distance Field", "UI/Default", "Standard" };
    private static readonly Dictionary<string, Shader> Loaded = new();
    private static readonly List<string> PropertyNames = new();

    private Shader(string name)
    {
        this.name = name;
    }

    public static Shader Find(string name)
    {
        if (System.Array.IndexOf(Known, name) < 0)
            return null;
        if (!Loaded.TryGetValue(name, out var shader) || shader == null)
            Loaded[name] = shader = new Shader(name);
        return shader;
    }

    // Property ids as ShaderUtilities hands them out: 1-based index into the names seen so far.
    internal static int PropertyId(string name)
    {
        var index = PropertyNames.IndexOf(name);
        if (index < 0)
        {
            PropertyNames.Add(name);
            index = PropertyNames.Count - 1;
        }
        return index + 1;
    }

    internal static string PropertyName(int id) => id > 0 && id <= PropertyNames.Count ? PropertyNames[id - 1] : "#" + id;
}

public class Material : Object
{
    private readonly Dictionary<string, object> values;
    private readonly HashSet<string> keywords;

    public Material(Shader shader)
    {
        values = new Dictionary<string, object>();
        keywords = new HashSet<string>();
    }

    public Material(Material source)
    {
        name = source.name;
        values = new Dictionary<string, object>(source.values);
        keywords = new HashSet<string>(source.keywords);
    }

    public Texture mainTexture
    {
        get => GetTexture("_MainTex");
        set => SetTexture("_MainTex", value);
    }

    public void SetTexture(string name, Texture value) => values[name] = value;

    private Texture GetTexture(string name) => values.TryGetValue(name, out var value) ? value as Texture : null;

    public bool HasProperty(string name) => name == "_MainTex" || values.ContainsKey(name);

    public void EnableKeyword(string keyword) => keywords.Add(keyword);

    public void SetFloat(int nameID, float value) => values[Shader.PropertyName(nameID)] = value;

    public void SetColor(int nameID, Color value) => values[Shader.PropertyName(nameID)] = value;
}
