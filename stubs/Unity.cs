// Stand-in of the game's engine, not the engine: plain data in place of textures, colours and
// rectangles. Nothing is rendered.
using System.Linq;

namespace UnityEngine;

public class Texture { public string name; }

public class Texture2D : Texture { }

public class Material { public Texture mainTexture; }

public record struct Vector2(float x, float y);

public record struct Rect(float x, float y, float width, float height) {
    public float xMax => x + width;
}

public record struct Color(float r, float g, float b) {
    public static Color white => new(1f, 1f, 1f);
    public static Color gray => new(0.5f, 0.5f, 0.5f);
}

public static class Mathf {
    public static int Min(params int[] values) => values.Min();
    public static int Max(int a, int b) => a > b ? a : b;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
}

public static class GUI { public static Color contentColor = Color.white; }
