// Stands in for the Unity engine's AssetBundle. There is no binary bundle: LoadFromFile reads a
// plain-text file, written by hand, that describes the assets and builds them as engine objects.
// Prefabs are built between StandInRuntime.BeginAssets() and EndAssets(), so they are assets.
//
// File format. '#' at the start of a line is a comment; blank lines are skipped. Indentation
// (spaces) nests lines. Tokens are split on spaces; "double quotes" keep spaces in one token.
// A name must be declared above any line that uses it. Errors throw FormatException "file:line: ...".
//
//   texture <name> <width> <height>          a Texture2D
//   sprite <name> <width> <height> [ppu]     a Sprite on its own (unlisted) texture of that size,
//                                            whole rect, pivot in the centre, ppu 100 by default
//   controller <name>                        a RuntimeAnimatorController
//     state <name> <seconds>                 its states; the first is the default
//   mesh <name> <vertexCount>                a Mesh
//     shape <weight> <dx> <dy> <dz> <name>...  one blend shape frame per name, every vertex moved by d
//   material <name> [shader]                 a Material (shader "Standard" unless given)
//     float <prop> <v>  |  vector <prop> <x> <y> <z> <w>  |  color <prop> <r> <g> <b> <a>
//     texture <prop> <textureName>
//   template <name>                          body lines to reuse (not an asset)
//   prefab <name> [: <base>]                 a GameObject asset; a base prefab's body runs first,
//                                            then this body, so it can add to or change the copy
//
// Body lines (under template/prefab) act on the current object, starting at the prefab root:
//   <child> [x y z] [rot=x,y,z] [scale=x,y,z|s] [inactive]
//                                            a new child at that local position; its indented
//                                            lines act on it
//   + <Type> [key=value...]                  add a component
//   ~ <Type> [key=value...]                  change the object's existing component of that type
//   use <template> [factor]                  run the template here, child positions times factor
//   at <path>                                the indented lines act on the existing descendant a/b/c
//
// Types are looked up in this library by full name (UnityEngine. may be left out), e.g. Animator,
// JigglePhysicsPlugin.JiggleRigBuilder. Keys:
//   Animator            avatar=humanoid|generic (a new Avatar named <object>Avatar), controller=<name>
//   any Renderer        materials=<a>,<b>,...
//   SkinnedMeshRenderer mesh=<name>, root=<path from the object's parent> (bones: root and all below)
//   anything else       sets a public field or property: number, bool, string or enum.
//
// Assets are keyed "<name>.prefab|.png|.controller|.mat|.asset"; LoadAsset takes the name
// with or without that extension, any letter case.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly List<KeyValuePair<string, Object>> _assets = new List<KeyValuePair<string, Object>>();

        private AssetBundle()
        {
        }

        /// <summary>
        /// Loading ends in one of three ways. A missing file logs an error and returns null, as
        /// Unity does. A file that fails to parse lets the reader's FormatException escape from
        /// this method, unlike Unity, which logs an error and returns null for a bundle it cannot
        /// read. Loading the same file twice builds a second, independent set of objects, whereas
        /// Unity refuses a bundle whose contents are already loaded and returns null.
        /// </summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("[AssetBundle] Unable to open archive file: " + path);
                return null;
            }
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            StandInRuntime.BeginAssets();
            try
            {
                new Reader(path, bundle._assets).Read(File.ReadAllLines(path));
            }
            finally
            {
                StandInRuntime.EndAssets();
            }
            return bundle;
        }

        public T[] LoadAllAssets<T>() where T : Object => _assets.Select(a => a.Value).OfType<T>().ToArray();

        /// <summary>
        /// A stored asset matches on its key with extension ("Hero.prefab") or on the object's own
        /// name ("Hero"). If two assets share a name, the first one declared that fits the type
        /// wins.
        /// </summary>
        public Object LoadAsset(string name, Type type)
        {
            foreach (var a in _assets)
            {
                bool match = string.Equals(a.Key, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(a.Value.name, name, StringComparison.OrdinalIgnoreCase);
                if (match && type.IsInstanceOfType(a.Value))
                    return a.Value;
            }
            return null;
        }

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));

        private sealed class Line
        {
            public int No;
            public int Indent;
            public string[] T;
            public readonly List<Line> Children = new List<Line>();
        }

        private sealed class Reader
        {
            private readonly string _file;
            private readonly List<KeyValuePair<string, Object>> _assets;
            private readonly Dictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>();
            private readonly Dictionary<string, RuntimeAnimatorController> _controllers =
                new Dictionary<string, RuntimeAnimatorController>();
            private readonly Dictionary<string, Mesh> _meshes = new Dictionary<string, Mesh>();
            private readonly Dictionary<string, Material> _materials = new Dictionary<string, Material>();
            private readonly Dictionary<string, Line> _templates = new Dictionary<string, Line>();
            private readonly Dictionary<string, Line> _prefabs = new Dictionary<string, Line>();

            public Reader(string file, List<KeyValuePair<string, Object>> assets)
            {
                _file = Path.GetFileName(file);
                _assets = assets;
            }

            private Exception Error(Line line, string message) =>
                new FormatException($"{_file}:{line.No}: {message}");

            public void Read(string[] text)
            {
                // Nest lines by indentation.
                var root = new Line { Indent = -1 };
                var stack = new Stack<Line>();
                stack.Push(root);
                for (int i = 0; i < text.Length; i++)
                {
                    string s = text[i];
                    string trimmed = s.Trim();
                    if (trimmed.Length == 0 || trimmed.StartsWith("#"))
                        continue;
                    var line = new Line { No = i + 1, Indent = s.Length - s.TrimStart().Length };
                    line.T = Tokenize(trimmed, line);
                    while (stack.Peek().Indent >= line.Indent)
                        stack.Pop();
                    stack.Peek().Children.Add(line);
                    stack.Push(line);
                }
                foreach (var decl in root.Children)
                    Declare(decl);
            }

            private string[] Tokenize(string s, Line line)
            {
                var tokens = new List<string>();
                int i = 0;
                while (i < s.Length)
                {
                    if (char.IsWhiteSpace(s[i]))
                    {
                        i++;
                        continue;
                    }
                    int start = i;
                    if (s[i] == '"')
                    {
                        int end = s.IndexOf('"', i + 1);
                        if (end < 0)
                            throw Error(line, "unclosed quote");
                        tokens.Add(s.Substring(i + 1, end - i - 1));
                        i = end + 1;
                        continue;
                    }
                    while (i < s.Length && !char.IsWhiteSpace(s[i]))
                        i++;
                    tokens.Add(s.Substring(start, i - start));
                }
                return tokens.ToArray();
            }

            private void Declare(Line d)
            {
                string kind = d.T[0];
                Need(d, 2);
                string name = d.T[1];
                switch (kind)
                {
                    case "texture":
                        Need(d, 4);
                        var tex = new Texture2D(Int(d, d.T[2]), Int(d, d.T[3])) { name = name };
                        Add(d, _textures, name, tex, ".png");
                        break;
                    case "sprite":
                        Need(d, 4);
                        int w = Int(d, d.T[2]), h = Int(d, d.T[3]);
                        var own = new Texture2D(w, h) { name = name };
                        var sprite = Sprite.Create(own, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f),
                            d.T.Length > 4 ? Float(d, d.T[4]) : 100f);
                        sprite.name = name;
                        _assets.Add(new KeyValuePair<string, Object>(name + ".png", sprite));
                        break;
                    case "controller":
                        var controller = new RuntimeAnimatorController(name);
                        foreach (var s in d.Children)
                        {
                            Expect(s, "state", 3);
                            controller.AddState(s.T[1], Float(s, s.T[2]));
                        }
                        Add(d, _controllers, name, controller, ".controller");
                        break;
                    case "mesh":
                        Need(d, 3);
                        var mesh = new Mesh { name = name, vertices = new Vector3[Int(d, d.T[2])] };
                        foreach (var s in d.Children)
                        {
                            Expect(s, "shape", 6);
                            var delta = new Vector3(Float(s, s.T[2]), Float(s, s.T[3]), Float(s, s.T[4]));
                            var deltas = Enumerable.Repeat(delta, mesh.vertexCount).ToArray();
                            for (int i = 5; i < s.T.Length; i++)
                                mesh.AddBlendShapeFrame(s.T[i], Float(s, s.T[1]), deltas, null, null);
                        }
                        Add(d, _meshes, name, mesh, ".asset");
                        break;
                    case "material":
                        var mat = new Material(Shader.Find(d.T.Length > 2 ? d.T[2] : "Standard")) { name = name };
                        foreach (var p in d.Children)
                            MaterialProperty(mat, p);
                        Add(d, _materials, name, mat, ".mat");
                        break;
                    case "template":
                        Add(d, _templates, name, d, null);
                        break;
                    case "prefab":
                        if (d.T.Length != 2 && (d.T.Length != 4 || d.T[2] != ":"))
                            throw Error(d, "expected: prefab <name> [: <base>]");
                        var go = new GameObject(name);
                        BuildPrefab(go, d);
                        Add(d, _prefabs, name, d, null);
                        _assets.Add(new KeyValuePair<string, Object>(name + ".prefab", go));
                        break;
                    default:
                        throw Error(d, $"unknown declaration '{kind}'");
                }
            }

            private void Add<T>(Line d, Dictionary<string, T> table, string name, T value, string extension)
            {
                if (table.ContainsKey(name))
                    throw Error(d, $"'{name}' is declared twice");
                table[name] = value;
                if (extension != null)
                    _assets.Add(new KeyValuePair<string, Object>(name + extension, (Object)(object)value));
            }

            private T Lookup<T>(Line line, Dictionary<string, T> table, string name, string what)
            {
                if (!table.TryGetValue(name, out var value))
                    throw Error(line, $"no {what} '{name}' declared above");
                return value;
            }

            private void MaterialProperty(Material mat, Line p)
            {
                Need(p, 3);
                string prop = p.T[1];
                switch (p.T[0])
                {
                    case "float":
                        mat.SetFloat(prop, Float(p, p.T[2]));
                        break;
                    case "vector":
                        Need(p, 6);
                        mat.SetVector(prop, new Vector4(Float(p, p.T[2]), Float(p, p.T[3]), Float(p, p.T[4]), Float(p, p.T[5])));
                        break;
                    case "color":
                        Need(p, 6);
                        mat.SetColor(prop, new Color(Float(p, p.T[2]), Float(p, p.T[3]), Float(p, p.T[4]), Float(p, p.T[5])));
                        break;
                    case "texture":
                        mat.SetTexture(prop, Lookup(p, _textures, p.T[2], "texture"));
                        break;
                    default:
                        throw Error(p, $"unknown material property kind '{p.T[0]}'");
                }
            }

            private void BuildPrefab(GameObject root, Line d)
            {
                if (d.T.Length == 4)
                    BuildPrefab(root, Lookup(d, _prefabs, d.T[3], "prefab"));
                Body(root, d.Children, 1f);
            }

            private void Body(GameObject current, List<Line> lines, float factor)
            {
                foreach (var line in lines)
                {
                    switch (line.T[0])
                    {
                        case "+":
                        case "~":
                            Need(line, 2);
                            if (line.Children.Count > 0)
                                throw Error(line, "a component line has no indented lines");
                            var type = FindType(line, line.T[1]);
                            var c = line.T[0] == "+" ? current.AddComponent(type) : current.GetComponent(type);
                            if (c == null)
                                throw Error(line, $"'{current.name}' has no {line.T[1]}");
                            for (int i = 2; i < line.T.Length; i++)
                                SetKey(c, line, line.T[i]);
                            break;
                        case "use":
                            Need(line, 2);
                            var template = Lookup(line, _templates, line.T[1], "template");
                            Body(current, template.Children, factor * (line.T.Length > 2 ? Float(line, line.T[2]) : 1f));
                            break;
                        case "at":
                            Need(line, 2);
                            var target = current.transform.Find(line.T[1]);
                            if (target == null)
                                throw Error(line, $"'{current.name}' has no descendant '{line.T[1]}'");
                            Body(target.gameObject, line.Children, factor);
                            break;
                        default:
                            Node(current, line, factor);
                            break;
                    }
                }
            }

            private void Node(GameObject parent, Line line, float factor)
            {
                var go = new GameObject(line.T[0]);
                go.transform.SetParent(parent.transform, false);
                int i = 1;
                if (line.T.Length >= 4 && !line.T[1].Contains("=") && line.T[1] != "inactive")
                {
                    go.transform.localPosition = new Vector3(Float(line, line.T[1]) * factor,
                        Float(line, line.T[2]) * factor, Float(line, line.T[3]) * factor);
                    i = 4;
                }
                bool active = true;
                for (; i < line.T.Length; i++)
                {
                    string tok = line.T[i];
                    if (tok == "inactive")
                        active = false;
                    else if (tok.StartsWith("rot="))
                    {
                        var e = Vec(line, tok.Substring(4));
                        go.transform.localRotation = Quaternion.Euler(e.x, e.y, e.z);
                    }
                    else if (tok.StartsWith("scale="))
                        go.transform.localScale = Vec(line, tok.Substring(6));
                    else
                        throw Error(line, $"unexpected '{tok}' (child lines: <name> [x y z] [rot=x,y,z] [scale=x,y,z] [inactive])");
                }
                Body(go, line.Children, factor);
                if (!active)
                    go.SetActive(false);
            }

            private Type FindType(Line line, string typeName)
            {
                var asm = typeof(AssetBundle).Assembly;
                var type = asm.GetType(typeName) ?? asm.GetType("UnityEngine." + typeName);
                if (type == null || !typeof(Component).IsAssignableFrom(type))
                    throw Error(line, $"no component type '{typeName}'");
                return type;
            }

            private void SetKey(Component c, Line line, string token)
            {
                int eq = token.IndexOf('=');
                if (eq <= 0)
                    throw Error(line, $"expected key=value, got '{token}'");
                string key = token.Substring(0, eq), value = token.Substring(eq + 1);

                if (c is Animator animator && key == "avatar")
                {
                    if (value != "humanoid" && value != "generic")
                        throw Error(line, "avatar=humanoid or avatar=generic");
                    animator.avatar = new Avatar(c.gameObject.name + "Avatar", value == "humanoid");
                }
                else if (c is Animator animator2 && key == "controller")
                    animator2.runtimeAnimatorController = Lookup(line, _controllers, value, "controller");
                else if (c is Renderer renderer && key == "materials")
                    renderer.sharedMaterials = value.Split(',').Select(m => Lookup(line, _materials, m, "material")).ToArray();
                else if (c is SkinnedMeshRenderer smr && key == "mesh")
                    smr.sharedMesh = Lookup(line, _meshes, value, "mesh");
                else if (c is SkinnedMeshRenderer smr2 && key == "root")
                {
                    var from = c.transform.parent != null ? c.transform.parent : c.transform;
                    var rootBone = from.Find(value);
                    if (rootBone == null)
                        throw Error(line, $"no bone '{value}' under '{from.name}'");
                    smr2.rootBone = rootBone;
                    var bones = new List<Transform>();
                    CollectBones(rootBone, bones);
                    smr2.bones = bones.ToArray();
                }
                else
                    SetMember(c, line, key, value);
            }

            private static void CollectBones(Transform t, List<Transform> bones)
            {
                bones.Add(t);
                for (int i = 0; i < t.childCount; i++)
                    CollectBones(t.GetChild(i), bones);
            }

            // A public field or writable property of a simple type.
            private void SetMember(Component c, Line line, string key, string value)
            {
                var flags = BindingFlags.Public | BindingFlags.Instance;
                var field = c.GetType().GetField(key, flags);
                var prop = field == null ? c.GetType().GetProperty(key, flags) : null;
                var type = field?.FieldType ?? (prop != null && prop.CanWrite ? prop.PropertyType : null);
                if (type == null)
                    throw Error(line, $"{c.GetType().Name} has no settable '{key}'");
                object v;
                try
                {
                    v = type.IsEnum ? Enum.Parse(type, value)
                        : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    throw Error(line, $"'{value}' is not a valid {type.Name} for '{key}'");
                }
                if (field != null)
                    field.SetValue(c, v);
                else
                    prop.SetValue(c, v);
            }

            private Vector3 Vec(Line line, string s)
            {
                var parts = s.Split(',');
                if (parts.Length == 1)
                {
                    float f = Float(line, parts[0]);
                    return new Vector3(f, f, f);
                }
                if (parts.Length != 3)
                    throw Error(line, $"expected x,y,z, got '{s}'");
                return new Vector3(Float(line, parts[0]), Float(line, parts[1]), Float(line, parts[2]));
            }

            private void Need(Line line, int count)
            {
                if (line.T.Length < count)
                    throw Error(line, $"'{line.T[0]}' needs {count - 1} value(s)");
            }

            private void Expect(Line line, string keyword, int count)
            {
                if (line.T[0] != keyword)
                    throw Error(line, $"expected '{keyword}'");
                Need(line, count);
                if (line.Children.Count > 0)
                    throw Error(line.Children[0], "unexpected indented line");
            }

            private float Float(Line line, string s)
            {
                if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                    throw Error(line, $"'{s}' is not a number");
                return f;
            }

            private int Int(Line line, string s)
            {
                if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                    throw Error(line, $"'{s}' is not a whole number");
                return n;
            }
        }
    }
}
