// Stand-in of the game (the host), not the game: windows whose widgets record what they draw and
// take the input that the host feeds in for the next draw. Nothing is rendered.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Verse;

public enum GameFont { Small, Medium }

public static class Text { public static GameFont Font { get; set; } }

public abstract class Window {
    public bool doCloseX, forcePause, closeOnClickedOutside, absorbInputAroundWindow;
    public virtual Vector2 InitialSize => new(500f, 500f);
    public abstract void DoWindowContents(Rect inRect);
    public void Close() => Find.WindowStack.TryRemove(this);
}

public class WindowStack {
    public List<Window> Windows { get; } = new();
    public void Add(Window window) => Windows.Add(window);
    public bool TryRemove(Window window) => Windows.Remove(window);

    /// <summary>One frame: every open window draws its contents in a rect of its initial size.</summary>
    public void WindowStackOnGUI() {
        Widgets.Drawn.Clear();
        foreach (Window window in Windows.ToList()) window.DoWindowContents(new(0f, 0f, window.InitialSize.x, window.InitialSize.y));
    }
}

/// <summary>
/// Drawn lists the last frame's labels, text fields as [text] and buttons as &lt;label&gt;. Typed
/// holds text to type into the n-th field of the next frame; Clicks, the n-th button of a label.
/// </summary>
public static class Widgets {
    public static readonly List<string> Drawn = new();
    public static readonly Dictionary<int, string> Typed = new();
    public static readonly List<(string label, int index)> Clicks = new();

    public static void Label(Rect rect, string label) => Drawn.Add(label);

    public static string TextField(Rect rect, string text) {
        if (Typed.Remove(Drawn.Count(d => d.StartsWith('[')), out string typed)) text = typed;
        Drawn.Add("[" + text + "]");
        return text;
    }

    public static bool ButtonText(Rect rect, string label) {
        int index = Drawn.Count(d => d == "<" + label + ">");
        Drawn.Add("<" + label + ">");
        return Clicks.Remove((label, index));
    }

    public static void DrawHighlight(Rect rect) { }
    public static void DrawTextureFitted(Rect outerRect, Texture tex, float scale) { }
    public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect) { }
    public static void EndScrollView() { }
}
