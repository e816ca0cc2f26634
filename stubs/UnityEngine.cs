// a plain stand-in for the Unity engine: only what IdolDrops, its example and its tests call.
// objects are made, copied and started as Unity does; nothing is drawn, turned or simulated
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

/// <summary>anything the engine owns; a null one is false</summary>
public class Object
{
    public string name;

    /// <summary>
    /// only a null reference is false here; Unity also counts a destroyed object as false
    /// </summary>
    public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null);

    /// <summary>
    /// a copy of a GameObject and its components at a place, each copy's Awake run once all
    /// are there, as Unity does
    /// </summary>
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
    {
        // any original but a GameObject throws here; Unity copies any Object
        var source = original as GameObject;
        var clone = new GameObject(source.name + "(Clone)");
        clone.transform.position = position;
        foreach (Component component in source.Components) clone.Attach(component.Copy());
        foreach (Component component in clone.Components) component.Wake();
        return clone as T;
    }
}

public class GameObject : Object
{
    internal readonly List<Component> Components = new();

    public GameObject(string name) => this.name = name;

    public Transform transform { get; } = new();

    public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

    /// <summary>a new component, awake at once</summary>
    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T();
        Attach(component);
        component.Wake();
        return component;
    }

    internal void Attach(Component component)
    {
        component.gameObject = this;
        Components.Add(component);
    }
}

public class Component : Object
{
    public GameObject gameObject;

    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    internal Component Copy() => (Component)MemberwiseClone();

    // the component's own Awake, private as in a game's scripts
    internal void Wake() =>
        GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?.Invoke(this, null);
}

public class Behaviour : Component
{
}

public class MonoBehaviour : Behaviour
{
}

public class Transform
{
    public Vector3 position;
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }
}

/// <summary>a rotation; the stand-in places things but never turns them</summary>
public struct Quaternion
{
    public static Quaternion identity => default;
}

public static class Random
{
    private static readonly System.Random Source = new();

    /// <summary>from 0 to under 1</summary>
    public static float value => Source.Next(1 << 24) / (float)(1 << 24);
}

public static class Mathf
{
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
}
