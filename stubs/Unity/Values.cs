// Stand-in for Unity's value types, math helpers and UnityEvents.
using System;

namespace UnityEngine {
public struct Vector2 {
  public float x, y;
  public Vector2(float x, float y) { this.x = x; this.y = y; }
  public static Vector2 zero => new Vector2(0, 0);
  public static Vector2 one => new Vector2(1, 1);
  public float sqrMagnitude => x * x + y * y;
  public float magnitude => (float)Math.Sqrt(sqrMagnitude);
  public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
  public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
  public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
  public static Vector2 operator *(Vector2 a, float f) => new Vector2(a.x * f, a.y * f);
  public override string ToString() => $"({x:0.00}, {y:0.00})";
}
public struct Vector3 {
  public float x, y, z;
  public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
  public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
  public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
}
public struct Rect {
  public float x, y, width, height;
  public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
  public float xMin => x;
  public float yMin => y;
  public float xMax => x + width;
  public float yMax => y + height;
}
public struct Color {
  public float r, g, b, a;
  public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
}
public static class Mathf {
  public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
  public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
  /// <summary>
  /// A NaN argument always gives NaN here through Math.Max, whereas Unity's Mathf.Max returns a
  /// &gt; b ? a : b, so there Max(NaN, 1) is 1.
  /// </summary>
  public static float Max(float a, float b) => Math.Max(a, b);
  public static float Abs(float value) => Math.Abs(value);
}
}

namespace UnityEngine.Events {
public delegate void UnityAction();
public delegate void UnityAction<T0>(T0 arg0);
public class UnityEvent {
  event UnityAction listeners;
  public void AddListener(UnityAction call) => listeners += call;
  public void Invoke() => listeners?.Invoke();
}
public class UnityEvent<T0> {
  event UnityAction<T0> listeners;
  public void AddListener(UnityAction<T0> call) => listeners += call;
  public void Invoke(T0 arg0) => listeners?.Invoke(arg0);
}
}
