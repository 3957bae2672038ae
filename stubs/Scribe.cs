// Stand-in of the game (the host), not the game: saving and loading an IExposable tree as XML.
// Loading runs two passes over the tree, LoadingVars then PostLoadInit; a node missing from the
// save loads as null (lists and deep objects) or as the default (values).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Verse;

public enum LoadSaveMode { Inactive, Saving, LoadingVars, PostLoadInit }

public enum LookMode { Deep }

public static class Scribe {
    public static LoadSaveMode mode;
    internal static XElement curParent;

    public static string SaveToXml<T>(T root) where T : IExposable {
        mode = LoadSaveMode.Saving;
        curParent = new XElement("savegame");
        Scribe_Deep.Look(ref root, "thing");
        mode = LoadSaveMode.Inactive;
        return curParent.ToString();
    }

    public static T LoadFromXml<T>(string xml, params object[] ctorArgs) where T : IExposable {
        T root = default;
        foreach (LoadSaveMode pass in new[] { LoadSaveMode.LoadingVars, LoadSaveMode.PostLoadInit }) {
            mode = pass;
            curParent = XElement.Parse(xml);
            Scribe_Deep.Look(ref root, "thing", ctorArgs);
        }
        mode = LoadSaveMode.Inactive;
        return root;
    }

    internal static void Enter(XElement node, Action expose) {
        XElement parent = curParent;
        curParent = node;
        expose();
        curParent = parent;
    }

    /// <summary>A saved node names its class only where it differs from the declared one.</summary>
    internal static void Save(string label, IExposable value, Type declared) {
        XElement node = new(label, value.GetType() == declared ? null : new XAttribute("Class", value.GetType().FullName));
        curParent.Add(node);
        Enter(node, value.ExposeData);
    }

    internal static object Make(XElement node, Type declared, object[] ctorArgs) {
        string className = node.Attribute("Class")?.Value;
        return Activator.CreateInstance(className == null ? declared : GenTypes.GetTypeInAnyAssembly(className), ctorArgs);
    }
}

public static class Scribe_Values {
    public static void Look<T>(ref T value, string label, T defaultValue = default) {
        if (Scribe.mode == LoadSaveMode.Saving && !Equals(value, defaultValue)) Scribe.curParent.Add(new XElement(label, Convert.ToString(value, CultureInfo.InvariantCulture)));
        if (Scribe.mode != LoadSaveMode.LoadingVars) return;
        XElement node = Scribe.curParent.Element(label);
        value = node == null ? defaultValue : (T)Convert.ChangeType(node.Value, typeof(T), CultureInfo.InvariantCulture);
    }
}

public static class Scribe_Defs {
    public static void Look<T>(ref T value, string label) where T : Def {
        if (Scribe.mode == LoadSaveMode.Saving && value != null) Scribe.curParent.Add(new XElement(label, value.defName));
        if (Scribe.mode != LoadSaveMode.LoadingVars) return;
        XElement node = Scribe.curParent.Element(label);
        value = node == null ? null : DefDatabase<T>.GetNamed(node.Value);
    }
}

public static class Scribe_Deep {
    public static void Look<T>(ref T target, string label, params object[] ctorArgs) where T : IExposable {
        if (Scribe.mode == LoadSaveMode.Saving) {
            if (target != null) Scribe.Save(label, target, typeof(T));
            return;
        }
        XElement node = Scribe.curParent.Element(label);
        if (Scribe.mode == LoadSaveMode.LoadingVars) target = node == null ? default : (T)Scribe.Make(node, typeof(T), ctorArgs);
        if (target != null && node != null) Scribe.Enter(node, target.ExposeData);
    }
}

public static class Scribe_Collections {
    /// <summary>
    /// The lookMode argument is ignored and every item is saved deeply; a null list writes no node
    /// here, where the game writes one marked as null, though both load back as null.
    /// </summary>
    public static void Look<T>(ref List<T> list, string label, LookMode lookMode) where T : IExposable {
        if (Scribe.mode == LoadSaveMode.Saving) {
            if (list == null) return;
            XElement node = new(label);
            Scribe.curParent.Add(node);
            List<T> items = list;
            Scribe.Enter(node, () => items.ForEach(item => Scribe.Save("li", item, typeof(T))));
            return;
        }
        List<XElement> saved = Scribe.curParent.Element(label)?.Elements("li").ToList();
        if (Scribe.mode == LoadSaveMode.LoadingVars) list = saved?.Select(li => (T)Scribe.Make(li, typeof(T), new object[0])).ToList();
        for (int i = 0; list != null && i < list.Count; i++) Scribe.Enter(saved[i], list[i].ExposeData);
    }
}
