// Plain stand-in for the Unity engine: objects, components, frames and coroutines, nothing drawn
// or heard. MonoBehaviour.RunFrame is the stand-in's own, for the host's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    private static readonly List<Object> live = new List<Object>();
    private bool destroyed;

    public Object()
    {
        live.Add(this);
    }

    public string name { get; set; }

    public static Object[] FindObjectsOfType(Type type) => live.Where(type.IsInstanceOfType).ToArray();

    public static T[] FindObjectsOfType<T>() where T : Object => live.OfType<T>().ToArray();

    public static void Destroy(Object obj)
    {
        // Destruction here takes effect at once, and OnDestroy runs at once; Unity delays the
        // actual destruction until after the current frame's updates.
        if (obj == null) return;
        obj.destroyed = true;
        live.Remove(obj);
        if (obj is GameObject gameObject)
        {
            foreach (var component in gameObject.components)
                Destroy(component);
        }
        if (obj is MonoBehaviour behaviour)
            behaviour.Call("OnDestroy");
    }

    // As in Unity, a destroyed object compares equal to null.
    public static bool operator ==(Object a, Object b) =>
        a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);

    public static bool operator !=(Object a, Object b) => !(a == b);
}

public class GameObject : Object
{
    internal readonly List<Component> components = new List<Component>();

    public GameObject(string name)
    {
        this.name = name;
    }

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this };
        components.Add(component);
        (component as MonoBehaviour)?.Call("Awake");
        return component;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
}

public class MonoBehaviour : Component
{
    private static readonly List<(MonoBehaviour owner, IEnumerator routine)> routines =
        new List<(MonoBehaviour, IEnumerator)>();

    // Runs the routine up to its first yield at once, as Unity does; RunFrame steps the rest.
    public void StartCoroutine(IEnumerator routine)
    {
        if (routine.MoveNext())
            routines.Add((this, routine));
    }

    public static void RunFrame(float deltaTime)
    {
        Time.deltaTime = deltaTime;
        // Routines started by this frame's Update have already run to their first yield.
        var due = routines.ToArray();
        foreach (var behaviour in FindObjectsOfType<MonoBehaviour>())
            behaviour.Call("Update");
        foreach (var entry in due)
        {
            if (entry.owner == null || !entry.routine.MoveNext())
                routines.Remove(entry);
        }
    }

    internal void Call(string method) =>
        GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
}

public static class Time
{
    public static float deltaTime { get; internal set; }
}

public static class Mathf
{
    public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Max(0f, Math.Min(1f, t));
}

public class AudioSource : Component
{
    public AudioClip clip;
    public float volume = 1f;
    public bool mute;
    public bool loop;
    public bool playOnAwake;
    public float spatialBlend;
    public int priority;

    public bool isPlaying { get; private set; }

    /// <summary>
    /// Play only sets a flag, and isPlaying stays true until Stop; in Unity a source that is not
    /// looping stops by itself when its clip ends.
    /// </summary>
    public void Play() => isPlaying = true;

    public void Stop() => isPlaying = false;
}

public class AudioClip : Object
{
    public AudioDataLoadState loadState { get; internal set; }
    public float length { get; internal set; }
    public int channels { get; internal set; }
}

public enum AudioType
{
    MPEG
}

public enum AudioDataLoadState
{
    Loading,
    Loaded,
    Failed
}
