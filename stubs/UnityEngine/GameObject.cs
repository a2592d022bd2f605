// Stand-in for Unity's GameObject, Component, Behaviour and MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> all = new();
    internal readonly List<Component> components = new();
    internal bool persistent;
    public int layer;
    public bool activeSelf { get; internal set; } = true;
    public Transform transform { get; }

    public GameObject(string name = "New Game Object")
    {
        this.name = name;
        transform = new Transform();
        Attach(transform);
        all.Add(this);
    }

    public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (activeSelf == value) return;
        bool was = activeInHierarchy;
        activeSelf = value;
        if (was != activeInHierarchy) Engine.Activate(this, !was);
    }

    internal void Attach(Component c)
    {
        c.gameObject = this;
        components.Add(c);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        Attach(c);
        if (activeInHierarchy && c is MonoBehaviour mb) Engine.Wake(mb);
        return c;
    }

    public T GetComponent<T>() => transform.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>()
    {
        foreach (Component c in gameObject.components)
            if (c is T t && !c.destroyed) return t;
        return default;
    }

    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        T[] found = GetComponentsInChildren<T>(includeInactive);
        return found.Length > 0 ? found[0] : default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(transform, includeInactive, found);
        return found.ToArray();
    }

    private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
    {
        if (!includeInactive && !t.gameObject.activeInHierarchy) return;
        foreach (Component c in t.gameObject.components)
            if (c is T x && !c.destroyed) found.Add(x);
        foreach (Transform child in t) Collect(child, includeInactive, found);
    }

    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (Transform t = transform; t is not null; t = t.parent)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
            T c = t.GetComponent<T>();
            if (c != null) return c;
        }
        return default;
    }
}

public class Behaviour : Component
{
    internal bool enabledSelf = true;

    public bool enabled
    {
        get => enabledSelf;
        set
        {
            if (enabledSelf == value) return;
            enabledSelf = value;
            if (this is MonoBehaviour mb && mb.awoken && gameObject.activeInHierarchy)
                Engine.Call(mb, value ? "OnEnable" : "OnDisable");
        }
    }

    public bool isActiveAndEnabled => enabledSelf && gameObject.activeInHierarchy && !destroyed;
}

public class MonoBehaviour : Behaviour
{
    internal bool awoken, started;
    internal readonly List<Coroutine> coroutines = new();

    /// <summary>
    /// Adds and advances the routine even when the object is inactive, where Unity refuses, logs an
    /// error and returns null.
    /// </summary>
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        var c = new Coroutine { routine = routine };
        coroutines.Add(c);
        Engine.Advance(this, c);
        return c;
    }
}
