// Stand-in for the game's ConfigNode. It is not the real game's class, but it reads and writes
// the game's config text format for real: "name = value" lines, "NAME" followed by a { ... }
// block for a child node, "//" comments, tab indentation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public class ConfigNode
{
    private readonly List<KeyValuePair<string, string>> _values = new List<KeyValuePair<string, string>>();
    private readonly List<ConfigNode> _nodes = new List<ConfigNode>();

    public string name;

    public ConfigNode()
        : this("")
    {
    }

    public ConfigNode(string name)
    {
        this.name = name;
    }

    /// <summary>
    /// Returns a root node holding the file's top-level values and nodes, or null when there is no
    /// such file.
    /// </summary>
    public static ConfigNode Load(string fileFullName)
    {
        if (!File.Exists(fileFullName))
            return null;
        return Parse(File.ReadAllText(fileFullName));
    }

    /// <summary>
    /// Writes this node's values and child nodes as the file's top level; like the game, the
    /// node's own name is not written, so Load gives the contents back at the root.
    /// </summary>
    public void Save(string fileFullName)
    {
        StringBuilder text = new StringBuilder();
        Write(text, 0);
        File.WriteAllText(fileFullName, text.ToString());
    }

    public ConfigNode GetNode(string name)
    {
        for (int i = 0; i < _nodes.Count; i++)
        {
            if (_nodes[i].name == name)
                return _nodes[i];
        }
        return null;
    }

    /// <summary>
    /// The first value by that name, or null.
    /// </summary>
    public string GetValue(string name)
    {
        for (int i = 0; i < _values.Count; i++)
        {
            if (_values[i].Key == name)
                return _values[i].Value;
        }
        return null;
    }

    public void AddValue(string name, string value)
    {
        _values.Add(new KeyValuePair<string, string>(name, value));
    }

    public ConfigNode AddNode(string name)
    {
        return AddNode(new ConfigNode(name));
    }

    public ConfigNode AddNode(ConfigNode node)
    {
        _nodes.Add(node);
        return node;
    }

    private void Write(StringBuilder text, int depth)
    {
        string indent = new string('\t', depth);
        for (int i = 0; i < _values.Count; i++)
            text.Append(indent).Append(_values[i].Key).Append(" = ").Append(_values[i].Value).Append(Environment.NewLine);
        for (int i = 0; i < _nodes.Count; i++)
        {
            text.Append(indent).Append(_nodes[i].name).Append(Environment.NewLine);
            text.Append(indent).Append('{').Append(Environment.NewLine);
            _nodes[i].Write(text, depth + 1);
            text.Append(indent).Append('}').Append(Environment.NewLine);
        }
    }

    /// <summary>
    /// Braces may stand on their own line or share one with a name or values, as the game
    /// accepts; a stray closing brace at the top level is ignored.
    /// </summary>
    private static ConfigNode Parse(string text)
    {
        ConfigNode root = new ConfigNode("root");
        Stack<ConfigNode> parents = new Stack<ConfigNode>();
        ConfigNode current = root;
        string pendingName = null;
        StringBuilder statement = new StringBuilder();

        foreach (string rawLine in text.Split('\n'))
        {
            string line = rawLine;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0)
                line = line.Substring(0, comment);

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '{')
                {
                    string word = statement.ToString().Trim();
                    statement.Length = 0;
                    ConfigNode child = new ConfigNode(word.Length > 0 ? word : (pendingName ?? ""));
                    pendingName = null;
                    current.AddNode(child);
                    parents.Push(current);
                    current = child;
                }
                else if (c == '}')
                {
                    EndStatement(current, statement, ref pendingName);
                    pendingName = null;
                    current = parents.Count > 0 ? parents.Pop() : root;
                }
                else
                {
                    statement.Append(c);
                }
            }
            EndStatement(current, statement, ref pendingName);
        }
        return root;
    }

    /// <summary>
    /// A line with "=" is a value; a bare word is the name of the node whose "{" comes next.
    /// </summary>
    private static void EndStatement(ConfigNode node, StringBuilder statement, ref string pendingName)
    {
        string line = statement.ToString().Trim();
        statement.Length = 0;
        if (line.Length == 0)
            return;

        int equals = line.IndexOf('=');
        if (equals < 0)
        {
            pendingName = line;
            return;
        }
        pendingName = null;
        node.AddValue(line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim());
    }
}
