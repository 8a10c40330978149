// Stand-in for the Unity engine's Transform and RectTransform (the hierarchy, with positions, rotations and
// scales composed through the parents) and for Object.Instantiate's copy of an object tree.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform _parent;
        [NonSerialized] internal List<Transform> _children = new List<Transform>();
        internal Vector3 _localPosition = Vector3.zero;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = Vector3.one;

        public Transform parent => _parent;

        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Math.Max(0, Math.Min(index, _parent._children.Count)), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, _parent)) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            StandInRuntime.RefreshTree(gameObject);
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Quaternion localRotation
        {
            get => _localRotation;
            set => _localRotation = value;
        }

        public Vector3 localScale
        {
            get => _localScale;
            set => _localScale = value;
        }

        public Vector3 localEulerAngles
        {
            // This property is write-only in this stub, while a Unity Transform also reads
            // localEulerAngles back from its rotation.
            set => _localRotation = Quaternion.Euler(value);
        }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = _parent == null ? p : _parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(_localRotation) * (inParent - _localPosition);
            return new Vector3(Div(v.x, _localScale.x), Div(v.y, _localScale.y), Div(v.z, _localScale.z));
        }

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        // Finds a child by name, or a descendant by a path such as "a/b/c"; inactive objects count.
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t._children.FirstOrDefault(c => c._go._name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);

        /// <summary>
        /// This maps straight onto localPosition's x and y and ignores the anchors and the parent's
        /// rectangle, which Unity takes into account when it places a RectTransform.
        /// </summary>
        public Vector2 anchoredPosition
        {
            get => new Vector2(_localPosition.x, _localPosition.y);
            set => _localPosition = new Vector3(value.x, value.y, _localPosition.z);
        }

        // Fills the four world corners of a sizeDelta rectangle around the pivot, clockwise from bottom-left.
        public void GetWorldCorners(Vector3[] corners)
        {
            // Unity takes the corners from the rect, whose size equals sizeDelta only when
            // anchorMin and anchorMax are equal. With stretched anchors Unity adds part of the
            // parent's size, but this stub does not.
            float x0 = -pivot.x * sizeDelta.x, y0 = -pivot.y * sizeDelta.y;
            float x1 = x0 + sizeDelta.x, y1 = y0 + sizeDelta.y;
            corners[0] = TransformPoint(new Vector3(x0, y0, 0f));
            corners[1] = TransformPoint(new Vector3(x0, y1, 0f));
            corners[2] = TransformPoint(new Vector3(x1, y1, 0f));
            corners[3] = TransformPoint(new Vector3(x1, y0, 0f));
        }
    }

    // Copies an object tree as Instantiate does: every object and component, fields copied, references into the
    // copied tree pointed at the copies; then Awake and OnEnable run on the active copies.
    static class Cloner
    {
        static readonly Assembly EngineAssembly = typeof(Object).Assembly;

        internal static Object Clone(Object original, Transform parent)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = original.CloneAsset();
                CopyFields(original, copy, new Dictionary<Object, Object>());
                copy._name = original._name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            var root = CreateTree(source, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
            root._name = source._name + "(Clone)";
            if (parent != null) root.transform.SetParent(parent, false);
            else StandInRuntime.RefreshTree(root);
            return map[original];
        }

        static GameObject CreateTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source._name, source.transform is RectTransform)
            {
                _active = source._active, layer = source.layer,
            };
            map[source] = go;
            map[source.transform] = go.transform;
            foreach (var c in source._components.Skip(1))
            {
                if (c._destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy._go = go;
                go._components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in source.transform._children)
            {
                var childCopy = CreateTree(child.gameObject, map);
                childCopy.transform._parent = go.transform;
                go.transform._children.Add(childCopy.transform);
            }
            return go;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                bool engine = t.Assembly == EngineAssembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly && !engine) continue;
                    if (!engine && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array a:
                    var array = (Array)a.Clone();
                    for (int i = 0; i < array.Length; i++) array.SetValue(CopyValue(a.GetValue(i), map), i);
                    return array;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) newList.Add(CopyValue(item, map));
                    return newList;
                // Dictionaries are copied entry by entry here. Unity's serializer skips dictionary
                // fields, so in Unity a clone's dictionary holds only what its field initializer
                // made.
                case IDictionary dict:
                    var newDict = (IDictionary)Activator.CreateInstance(value.GetType());
                    foreach (DictionaryEntry e in dict) newDict[e.Key] = CopyValue(e.Value, map);
                    return newDict;
                case Events.UnityEventBase ev:
                    return Activator.CreateInstance(ev.GetType());
                // Any other reference, such as an instance of a plain serializable class, is
                // shared between the original and the clone here. Unity's serializer gives the
                // clone its own copy of such a value.
                default:
                    return value;
            }
        }
    }
}
