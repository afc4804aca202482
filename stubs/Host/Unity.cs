// Stand-in for the Unity engine, which runs only inside the game: its vector math, Time, the log,
// game objects with components, and a frame loop that runs coroutines as Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public struct Vector3(float x, float y, float z)
{
    public float x = x, y = y, z = z;
    public static Vector3 zero => default;
    public readonly float magnitude => MathF.Sqrt(x * x + y * y + z * z);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public override readonly string ToString() => FormattableString.Invariant($"({x}, {y}, {z})");
}

public struct Quaternion(float x, float y, float z, float w)
{
    public float x = x, y = y, z = z, w = w;
    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    /// <summary>Degrees, turned about z, then x, then y, as Unity turns them.</summary>
    public static Quaternion Euler(float x, float y, float z) => Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

    public static Quaternion Inverse(Quaternion q)
    {
        float norm = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
        return new(-q.x / norm, -q.y / norm, -q.z / norm, q.w / norm);
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var turned = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
        return new(turned.x, turned.y, turned.z);
    }

    private static Quaternion Axis(float x, float y, float z, float degrees)
    {
        float half = degrees * MathF.PI / 360f, sin = MathF.Sin(half);
        return new(x * sin, y * sin, z * sin, MathF.Cos(half));
    }
}

public struct Bounds(Vector3 center, Vector3 size)
{
    public Vector3 min = center - new Vector3(size.x / 2f, size.y / 2f, size.z / 2f);
    public Vector3 max = center + new Vector3(size.x / 2f, size.y / 2f, size.z / 2f);

    public void Encapsulate(Vector3 point)
    {
        min = new(MathF.Min(min.x, point.x), MathF.Min(min.y, point.y), MathF.Min(min.z, point.z));
        max = new(MathF.Max(max.x, point.x), MathF.Max(max.y, point.y), MathF.Max(max.z, point.z));
    }
}

public static class Mathf
{
    public static float Abs(float value) => Math.Abs(value);
}

public static class Time
{
    public static int frameCount { get; internal set; }
    public static float timeScale { get; set; } = 1f;
}

/// <summary>The log: every line that the game, BepInEx and the plug-ins write, in order.</summary>
public static class Debug
{
    public static readonly List<string> Lines = new();
    public static void Log(object message) => Lines.Add(message?.ToString() ?? "");
    public static void LogError(object message) => Log("Error: " + message);
}

public class Object
{
    public string name = "";
}

public class Component : Object
{
    public GameObject gameObject = null!;
    public Transform transform => gameObject.transform;
}

public sealed class Transform : Component
{
    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;
}

public sealed class GameObject : Object
{
    private readonly List<Component> components = new();
    public readonly Transform transform;

    public GameObject(string name)
    {
        this.name = name;
        transform = AddComponent<Transform>();
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    /// <summary>Creates the component and, for a MonoBehaviour, runs its Awake at once.</summary>
    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true)!;
        component.gameObject = this;
        component.name = name;
        components.Add(component);
        if (component is MonoBehaviour)
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
        return component;
    }

    public Component? GetComponent(Type type) => components.Find(type.IsInstanceOfType);
    public T? GetComponent<T>() where T : Component => (T?)GetComponent(typeof(T));
}

public class MonoBehaviour : Component
{
    public void StartCoroutine(IEnumerator routine) => Frames.Start(routine);
}

/// <summary>
/// The host's frame loop. A coroutine runs to its first yield when it starts, then one step a
/// frame; a yielded IEnumerator runs to its end before its caller goes on. For example, a
/// coroutine that yields null twice ends in the second frame after its start.
/// </summary>
public static class Frames
{
    private static readonly List<Stack<IEnumerator>> running = new();

    public static bool Idle => running.Count == 0;

    public static void Reset()
    {
        running.Clear();
        Time.frameCount = 0;
        Time.timeScale = 1f;
    }

    public static void Next()
    {
        Time.frameCount++;
        foreach (var routine in running.ToArray())
            if (!Step(routine)) running.Remove(routine);
    }

    public static void RunUntilIdle(int bound)
    {
        for (int frame = 0; frame < bound && !Idle; frame++) Next();
        if (!Idle) throw new InvalidOperationException($"Coroutines were still running after {bound} frames.");
    }

    internal static void Start(IEnumerator routine)
    {
        var stack = new Stack<IEnumerator>();
        stack.Push(routine);
        if (Step(stack)) running.Add(stack);
    }

    private static bool Step(Stack<IEnumerator> stack)
    {
        try
        {
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) stack.Pop();
                else if (top.Current is IEnumerator nested) stack.Push(nested);
                else return true;
            }
            return false;
        }
        catch (Exception e)
        {
            Debug.LogError("Coroutine stopped: " + e.Message);
            return false;
        }
    }
}
