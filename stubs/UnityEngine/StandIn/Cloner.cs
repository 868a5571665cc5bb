// Part of the Unity stand-in: Instantiate, copying a whole object tree with Unity's serialized state and remapping
// references inside the tree to the copies; the copies then wake up (Awake, OnEnable) as Unity's do.
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    static class Cloner
    {
        public static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new System.ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go: return CloneTree(go, parent, worldSpace, position, rotation, null);
                case Component c:
                {
                    var map = new Dictionary<Object, Object>();
                    CloneTree(c.gameObject, parent, worldSpace, position, rotation, map);
                    return map[c];
                }
                case ScriptableObject so:
                {
                    var copy = (ScriptableObject)UnitySerialization.CreateInstance(so.GetType());
                    UnitySerialization.CopyFields(so, copy, null);
                    UnitySerialization.FillDefaults(copy);
                    copy.name = so.name + "(Clone)";
                    ScriptableObject.Init(copy);
                    return copy;
                }
                default:
                {
                    var copy = (Object)UnitySerialization.CreateInstance(original.GetType());
                    UnitySerialization.CopyFields(original, copy, null);
                    copy.name = original.name + "(Clone)";
                    return copy;
                }
            }
        }

        static GameObject CloneTree(GameObject src, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation, Dictionary<Object, Object> map)
        {
            map ??= new Dictionary<Object, Object>();
            var pairs = new List<(Component from, Component to)>();
            bool was = Engine.CreatingAssets;
            Engine.CreatingAssets = true;
            GameObject root;
            try { root = CopyStructure(src, map, pairs); }
            finally { Engine.CreatingAssets = was; }

            foreach (var (from, to) in pairs)
            {
                if (from is Transform) continue;
                UnitySerialization.CopyFields(from, to, map);
                UnitySerialization.FillDefaults(to);
                if (from is Behaviour fb) ((Behaviour)to)._enabled = fb._enabled;
            }

            root.name = src.name + "(Clone)";
            var t = root.transform;
            Vector3 wp = position ?? src.transform.position;
            Quaternion wr = rotation ?? src.transform.rotation;
            if (parent != null)
            {
                t._parent = parent;
                parent._children.Add(t);
                if (position.HasValue || worldSpace) { t.position = wp; t.rotation = wr; }
            }
            else if (position.HasValue) { t.localPosition = wp; t.localRotation = wr; }

            MakeLive(root, parent != null ? parent.gameObject._sceneName : Engine.ActiveScene);
            if (root.IsLive) Engine.OnHierarchyActiveChanged(root, false);
            return root;
        }

        static GameObject CopyStructure(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var dst = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : new System.Type[0]);
            dst._activeSelf = src._activeSelf;
            dst.layer = src.layer; dst.tag = src.tag; dst.isStatic = src.isStatic;
            map[src] = dst;
            var st = src.transform; var dt = dst.transform;
            dt._localPosition = st._localPosition; dt._localRotation = st._localRotation; dt._localScale = st._localScale;
            if (st is RectTransform srt) UnitySerialization.CopyFields(srt, dt, null);
            map[st] = dt;
            foreach (var c in src._components)
            {
                if (c._destroyed || c is Transform) continue;
                var copy = (Component)UnitySerialization.CreateInstance(c.GetType());
                copy._gameObject = dst;
                dst._components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var ch in st._children)
            {
                var chCopy = CopyStructure(ch.gameObject, map, pairs);
                chCopy.transform._parent = dt;
                dt._children.Add(chCopy.transform);
            }
            return dst;
        }

        static void MakeLive(GameObject go, string scene)
        {
            go._isAsset = false;
            Engine.Register(go);
            go._sceneName = scene;
            foreach (var ch in go.transform._children) MakeLive(ch.gameObject, scene);
        }
    }
}
