// Stand-in for Unity's UnityEngine.Object: Unity's null semantics, Instantiate and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

[Flags]
public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }

[AttributeUsage(AttributeTargets.Field)]
public class SerializeField : Attribute { }

public class Object
{
    private static int nextId;
    private readonly int id = ++nextId;
    internal bool destroyed;
    private string objectName;
    public HideFlags hideFlags;

    public virtual string name { get => objectName; set => objectName = value; }
    public int GetInstanceID() => id;
    public override string ToString() => name;

    private static bool Alive(Object o) => o is not null && !o.destroyed;
    public static implicit operator bool(Object o) => Alive(o);
    public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => o is Object u ? this == u : o is null && !Alive(this);
    public override int GetHashCode() => id;

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        Instantiate(original, null, position, rotation);

    public static T Instantiate<T>(T original, Transform parent) where T : Object
    {
        GameObject go = original as GameObject ?? ((Component)(Object)original).gameObject;
        return Instantiate(original, parent, go.transform.localPosition, go.transform.localRotation);
    }

    private static T Instantiate<T>(T original, Transform parent, Vector3 position, Quaternion rotation) where T : Object
    {
        GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
        var map = new Dictionary<object, object>();
        GameObject copy = Copy(source, map);
        copy.name = source.name + "(Clone)";
        foreach (var pair in map)
            if (pair.Key is Component c && c is not Transform) CopyFields(c, (Component)pair.Value, map);
        copy.transform.Attach(parent);
        copy.transform.localPosition = position;
        copy.transform.localRotation = rotation;
        if (copy.activeInHierarchy) Engine.Activate(copy, true);
        return (T)map[original];
    }

    // new objects and components for the hierarchy, no script called yet
    private static GameObject Copy(GameObject source, Dictionary<object, object> map)
    {
        var go = new GameObject(source.name) { layer = source.layer, activeSelf = source.activeSelf };
        map[source] = go;
        map[source.transform] = go.transform;
        go.transform.localPosition = source.transform.localPosition;
        go.transform.localRotation = source.transform.localRotation;
        go.transform.localScale = source.transform.localScale;
        foreach (Component c in source.components)
            if (c is not Transform)
            {
                var made = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)made).enabledSelf = b.enabledSelf;
                go.Attach(made);
                map[c] = made;
            }
        foreach (Transform child in source.transform)
            Copy(child.gameObject, map).transform.Attach(go.transform);
        return go;
    }

    // public and [SerializeField] fields, as Unity serializes them
    private static void CopyFields(object from, object to, Dictionary<object, object> map)
    {
        for (Type t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (f.IsInitOnly || f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField)))) continue;
                if (typeof(IDictionary).IsAssignableFrom(f.FieldType)) continue;
                f.SetValue(to, CopyValue(f.GetValue(from), map));
            }
    }

    private static object CopyValue(object v, Dictionary<object, object> map)
    {
        switch (v)
        {
            case null: return null;
            case Object o: return map.TryGetValue(o, out object mapped) ? mapped : o;
            case Array a:
                Array arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                return arr;
            case IList list:
                var copy = (IList)Activator.CreateInstance(list.GetType());
                foreach (object item in list) copy.Add(CopyValue(item, map));
                return copy;
        }
        Type type = v.GetType();
        if (type.IsClass && type != typeof(string) && type.IsSerializable)
        {
            // events get a fresh list of listeners; other serializable classes are copied field by field
            object fresh = Activator.CreateInstance(type, true);
            if (v is not Events.UnityEvent) CopyFields(v, fresh, map);
            return fresh;
        }
        return v;
    }

    /// <summary>
    /// Only components on active objects are searched, so asking for GameObject finds nothing here,
    /// while Unity returns the active GameObjects themselves.
    /// </summary>
    public static T[] FindObjectsOfType<T>() where T : Object
    {
        var found = new List<T>();
        foreach (GameObject go in GameObject.all)
            if (go.activeInHierarchy)
                foreach (Component c in go.components)
                    if (c is T t) found.Add(t);
        return found.ToArray();
    }

    public static void Destroy(Object obj) => Engine.destroyQueue.Add(obj);

    public static void DestroyImmediate(Object obj) => Engine.Remove(obj);

    public static void DontDestroyOnLoad(Object target)
    {
        GameObject go = target as GameObject ?? ((Component)target).gameObject;
        go.transform.root.gameObject.persistent = true;
    }
}

public class ScriptableObject : Object
{
    /// <summary>
    /// Only constructs the object, where Unity would also run Awake and OnEnable on the new
    /// ScriptableObject.
    /// </summary>
    public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
}

public sealed class Coroutine
{
    internal IEnumerator routine;
    internal float resumeAt;
}

public sealed class WaitForSeconds
{
    internal readonly float seconds;
    public WaitForSeconds(float seconds) { this.seconds = seconds; }
}
