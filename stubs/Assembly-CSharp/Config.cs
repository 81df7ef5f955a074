// Stand-in for the game's ConfigNode (its text format: load, save, ToString) and GameDatabase,
// which reads every .cfg file under GameData and serves the art there: PNG textures, and models
// whose placeholder files name the empty transforms of a missing model.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public class ConfigNode
{
    public sealed class Value { public string name, value; }
    public sealed class ConfigNodeList : List<ConfigNode> { }
    public string name = "";
    public readonly List<Value> values = new List<Value>();
    public readonly ConfigNodeList nodes = new ConfigNodeList();
    public ConfigNode() { }
    public ConfigNode(string name) { this.name = name ?? ""; }

    public void AddValue(string name, object value) => values.Add(new Value { name = name, value = value?.ToString() ?? "" });
    public bool SetValue(string name, string value, bool createIfNotFound = false)
    {
        Value existing = values.FirstOrDefault(v => v.name == name);
        if (existing != null) { existing.value = value ?? ""; return true; }
        if (createIfNotFound) AddValue(name, value);
        return createIfNotFound;
    }
    public string GetValue(string name) => values.FirstOrDefault(v => v.name == name)?.value;
    public string[] GetValues(string name) => values.Where(v => v.name == name).Select(v => v.value).ToArray();
    public ConfigNode AddNode(string name) { var node = new ConfigNode(name); nodes.Add(node); return node; }
    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }
    public ConfigNode GetNode(string name) => nodes.FirstOrDefault(n => n.name == name);
    public ConfigNode[] GetNodes(string name) => nodes.Where(n => n.name == name).ToArray();
    public void RemoveNodes(string name) => nodes.RemoveAll(n => n.name == name);

    /// <summary>Writes the node's values and children, not its own name, as the game's files hold them.</summary>
    public bool Save(string path)
    {
        var text = new StringBuilder();
        WriteBody(text, 0);
        File.WriteAllText(path, text.ToString());
        return true;
    }
    /// <summary>The root node of the file, named "root", or null when the file is missing.</summary>
    public static ConfigNode Load(string path) => File.Exists(path) ? Parse(File.ReadAllText(path)) : null;
    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>();
        stack.Push(root);
        string pendingName = null;
        foreach (string raw in text.Replace("\r", "").Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("//", StringComparison.Ordinal)) continue;
            while (line.Length > 0)
            {
                if (line[0] == '{')
                {
                    var node = new ConfigNode(pendingName ?? "");
                    stack.Peek().nodes.Add(node); stack.Push(node); pendingName = null;
                    line = line.Substring(1).Trim();
                }
                else if (line[0] == '}')
                {
                    if (stack.Count > 1) stack.Pop();
                    pendingName = null;
                    line = line.Substring(1).Trim();
                }
                else
                {
                    int equals = line.IndexOf('=');
                    int brace = line.IndexOfAny(new[] { '{', '}' });
                    if (equals > 0 && (brace < 0 || equals < brace))
                    {
                        // Text after the equals sign is kept whole, so a trailing // comment stays
                        // part of the value in this stub, while the game's parser strips such
                        // comments from value lines.
                        stack.Peek().values.Add(new Value { name = line.Substring(0, equals).Trim(), value = line.Substring(equals + 1).Trim() });
                        line = "";
                    }
                    else if (brace > 0) { pendingName = line.Substring(0, brace).Trim(); line = line.Substring(brace); }
                    else { pendingName = line; line = ""; }
                }
            }
        }
        return root;
    }
    public override string ToString()
    {
        var text = new StringBuilder();
        text.Append(name).Append('\n').Append("{\n");
        WriteBody(text, 1);
        text.Append("}\n");
        return text.ToString();
    }
    private void WriteBody(StringBuilder text, int depth)
    {
        string indent = new string('\t', depth);
        foreach (Value v in values) text.Append(indent).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (ConfigNode child in nodes)
        {
            text.Append(indent).Append(child.name).Append('\n').Append(indent).Append("{\n");
            child.WriteBody(text, depth + 1);
            text.Append(indent).Append("}\n");
        }
    }
}

public class GameDatabase
{
    private static GameDatabase instance;
    private readonly List<ConfigNode> configs = new List<ConfigNode>();
    private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
    private readonly Dictionary<string, GameObject> models = new Dictionary<string, GameObject>();
    public const string PlaceholderMarker = "placeholder for missing model art";
    public static GameDatabase Instance => instance ?? (instance = new GameDatabase());
    private static string GameData => Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
    private GameDatabase()
    {
        if (!Directory.Exists(GameData)) return;
        foreach (string file in Directory.GetFiles(GameData, "*.cfg", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            configs.AddRange(ConfigNode.Load(file).nodes);
    }
    /// <summary>Every top-level node of that name across the loaded .cfg files.</summary>
    public ConfigNode[] GetConfigNodes(string typeName) => configs.Where(n => n.name == typeName).ToArray();
    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        if (textures.TryGetValue(url, out Texture2D cached)) return cached;
        // Only PNG files are read in this stub, and asNormalMap is ignored. The game also loads
        // other image formats, and sets the texture up as a normal map when asNormalMap is true.
        string path = Path.Combine(GameData, url + ".png");
        Texture2D texture = null;
        if (File.Exists(path))
        {
            texture = new Texture2D(2, 2) { name = url };
            if (!texture.LoadImage(File.ReadAllBytes(path), false)) texture = null;
        }
        return textures[url] = texture;
    }
    /// <summary>
    /// An inactive prefab kept across scenes. A model file whose first line marks it as a
    /// placeholder gives an empty root with one empty child transform for each further line.
    /// </summary>
    public GameObject GetModelPrefab(string url)
    {
        if (models.TryGetValue(url, out GameObject cached) && cached != null) return cached;
        string path = Path.Combine(GameData, url + ".mu");
        GameObject model = null;
        if (File.Exists(path))
        {
            string[] lines = File.ReadAllLines(path);
            if (lines.Length > 0 && lines[0].IndexOf(PlaceholderMarker, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                model = new GameObject(Path.GetFileName(url));
                model.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(model);
                foreach (string line in lines.Skip(1).Select(l => l.Trim()).Where(l => l.Length > 0))
                    new GameObject(line).transform.SetParent(model.transform, false);
            }
        }
        return models[url] = model;
    }
}
