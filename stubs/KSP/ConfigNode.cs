// Stand-in for the game's data classes: ConfigNode text, the game database of GameData .cfg
// files, the resource library and float curves. See README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public interface IConfigNode
{
    void Load(ConfigNode node);
    void Save(ConfigNode node);
}

public class ConfigNode
{
    public class Value
    {
        public string name;
        public string value;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }

    public class ValueList : IEnumerable
    {
        internal readonly List<Value> Items = new List<Value>();
        public int Count { get { return Items.Count; } }
        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
    }

    public string name;
    public readonly ValueList values = new ValueList();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() : this(string.Empty) { }
    public ConfigNode(string name) { this.name = name; }

    public bool HasValue(string name) { return values.Items.Any(x => x.name == name); }

    public string GetValue(string name)
    {
        var found = values.Items.FirstOrDefault(x => x.name == name);
        return found != null ? found.value : null;
    }

    public string[] GetValues(string name) { return values.Items.Where(x => x.name == name).Select(x => x.value).ToArray(); }

    public void AddValue(string name, object value) { values.Items.Add(new Value(name, Convert.ToString(value, CultureInfo.InvariantCulture))); }

    /// <summary>Replaces an existing value; a key that is absent is left absent.</summary>
    public void SetValue(string name, string value)
    {
        var found = values.Items.FirstOrDefault(x => x.name == name);
        if (found != null) found.value = value;
    }

    public void RemoveValues(string name) { values.Items.RemoveAll(x => x.name == name); }

    public ConfigNode GetNode(string name) { return nodes.FirstOrDefault(x => x.name == name); }
    public ConfigNode[] GetNodes(string name) { return nodes.Where(x => x.name == name).ToArray(); }

    public ConfigNode AddNode(string name) { return AddNode(new ConfigNode(name)); }
    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }

    public ConfigNode CreateCopy()
    {
        var copy = new ConfigNode(name);
        foreach (var v in values.Items) copy.values.Items.Add(new Value(v.name, v.value));
        foreach (var n in nodes) copy.nodes.Add(n.CreateCopy());
        return copy;
    }

    public static Color ParseColor(string s)
    {
        var parts = s.Split(',').Select(x => float.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToArray();
        return new Color(parts[0], parts[1], parts[2], parts.Length > 3 ? parts[3] : 1f);
    }

    /// <summary>Parses text into a root node holding its top-level values and nodes.</summary>
    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>();
        stack.Push(root);
        string pendingName = null;
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine;
            var comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line.Substring(0, comment);
            var segment = new StringBuilder();
            foreach (var ch in line + "\n")
            {
                if (ch != '{' && ch != '}' && ch != '\n') { segment.Append(ch); continue; }
                var item = segment.ToString().Trim();
                segment.Clear();
                if (item.Length > 0)
                {
                    var eq = item.IndexOf('=');
                    if (eq >= 0) stack.Peek().AddValue(item.Substring(0, eq).Trim(), item.Substring(eq + 1).Trim());
                    else pendingName = item;
                }
                if (ch == '{')
                {
                    var node = stack.Peek().AddNode(pendingName ?? string.Empty);
                    stack.Push(node);
                    pendingName = null;
                }
                else if (ch == '}' && stack.Count > 1) stack.Pop();
            }
        }
        return root;
    }

    public static ConfigNode Load(string path) { return Parse(File.ReadAllText(path)); }

    public override string ToString()
    {
        var sb = new StringBuilder();
        Write(sb, 0);
        return sb.ToString();
    }

    private void Write(StringBuilder sb, int depth)
    {
        var indent = new string('\t', depth);
        sb.Append(indent).Append(name).Append('\n').Append(indent).Append("{\n");
        foreach (var v in values.Items) sb.Append(indent).Append('\t').Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (var n in nodes) n.Write(sb, depth + 1);
        sb.Append(indent).Append("}\n");
    }
}

public class UrlConfig
{
    public string name;
    public string type;
    public string url;
    public ConfigNode config;
}

public class GameDatabase
{
    public static GameDatabase Instance = new GameDatabase();

    private readonly List<UrlConfig> _configs = new List<UrlConfig>();
    private readonly Dictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>();

    /// <summary>Reads every .cfg under the GameData folder; a .png is known as a texture by its url.</summary>
    public void Load(string gameDataDirectory)
    {
        foreach (var file in Directory.GetFiles(gameDataDirectory, "*.*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
        {
            var url = Path.GetRelativePath(gameDataDirectory, file).Replace('\\', '/');
            url = url.Substring(0, url.Length - Path.GetExtension(url).Length);
            if (file.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) _textures[url] = new Texture2D(1, 1);
            if (!file.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var node in ConfigNode.Load(file).nodes)
                _configs.Add(new UrlConfig { name = node.GetValue("name") ?? node.name, type = node.name, url = url + "/" + node.name, config = node });
        }
    }

    public ConfigNode[] GetConfigNodes(string typeName) { return _configs.Where(x => x.type == typeName).Select(x => x.config).ToArray(); }

    public UrlConfig[] GetConfigs(string typeName) { return _configs.Where(x => x.type == typeName).ToArray(); }

    /// <summary>
    /// asNormalMap is ignored here, and the stored texture comes back unchanged; the game's
    /// GameDatabase returns a normal-map version when it is true.
    /// </summary>
    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        Texture2D texture;
        return _textures.TryGetValue(url, out texture) ? texture : null;
    }
}

public class PartResourceDefinition
{
    public string name;
    public int id;
    public float density;
    public Color color;
}

public class PartResourceLibrary
{
    public static PartResourceLibrary Instance = new PartResourceLibrary();

    private readonly Dictionary<string, PartResourceDefinition> _definitions = new Dictionary<string, PartResourceDefinition>();

    internal void Load(GameDatabase database)
    {
        foreach (var node in database.GetConfigNodes("RESOURCE_DEFINITION"))
        {
            var name = node.GetValue("name");
            _definitions[name] = new PartResourceDefinition
            {
                name = name,
                id = name.GetHashCode(),
                density = float.Parse(node.GetValue("density") ?? "0", CultureInfo.InvariantCulture),
                color = node.HasValue("color") ? ConfigNode.ParseColor(node.GetValue("color")) : Color.white
            };
        }
    }

    public PartResourceDefinition GetDefinition(string name)
    {
        PartResourceDefinition definition;
        return name != null && _definitions.TryGetValue(name, out definition) ? definition : null;
    }
}

/// <summary>Keys "time value" from a node's key values; evaluated linearly, clamped at both ends.</summary>
public class FloatCurve
{
    private readonly List<KeyValuePair<float, float>> _keys = new List<KeyValuePair<float, float>>();

    public void Load(ConfigNode node)
    {
        foreach (var key in node.GetValues("key"))
        {
            var parts = key.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            _keys.Add(new KeyValuePair<float, float>(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture)));
        }
        _keys.Sort((a, b) => a.Key.CompareTo(b.Key));
    }

    /// <summary>
    /// Interpolates linearly between keys and ignores any tangent values after the first two
    /// numbers of a key. The game's FloatCurve wraps a Unity AnimationCurve and uses tangents, so
    /// values between keys differ.
    /// </summary>
    public float Evaluate(float time)
    {
        if (_keys.Count == 0) return 0;
        if (time <= _keys[0].Key) return _keys[0].Value;
        for (var i = 1; i < _keys.Count; i++)
        {
            var a = _keys[i - 1];
            var b = _keys[i];
            if (time <= b.Key) return a.Value + (b.Value - a.Value) * (time - a.Key) / (b.Key - a.Key);
        }
        return _keys[_keys.Count - 1].Value;
    }
}
