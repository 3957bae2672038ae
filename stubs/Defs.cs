// Stand-in of the game (the host), not the game: defs, the def loader, translations, the log and
// the host's start-up, only as far as the mod and the example call them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace Verse;

[AttributeUsage(AttributeTargets.Class)]
public class StaticConstructorOnStartupAttribute : Attribute { }

public class Def {
    public string defName, label;
    public string LabelCap => string.IsNullOrEmpty(label) ? label : char.ToUpper(label[0]) + label.Substring(1);
}

public class ThingCategoryDef : Def { }

public class ThingDef : Def {
    public Type thingClass = typeof(Thing);
    public GraphicData graphicData;
    public List<CompProperties> comps = new();
    public IngestibleProperties ingestible;
    public List<ThingCategoryDef> thingCategories;
    public RaceProperties race;
    public Texture2D uiIcon;
    public Graphic graphic; // made by the renderer, which the stand-in has not
}

public class GraphicData { public string texPath; }

public class HediffDef : Def {
    public Type hediffClass = typeof(Hediff);
    public bool isBad = true, tendable;
    public float maxSeverity = float.MaxValue;
}

public class JobDef : Def { public Type driverClass; }

public class BodyDef : Def {
    public List<BodyPartRecord> parts = new();
    public List<BodyPartRecord> AllParts => parts;
}

public class BodyPartRecord {
    public string label;
    public float maxHealth = 10f;
}

public class RaceProperties { public BodyDef body; }

public static class DefDatabase<T> where T : Def {
    public static List<T> AllDefsListForReading { get; } = new();
    public static void Add(T def) => AllDefsListForReading.Add(def);
    public static T GetNamed(string defName) {
        T def = AllDefsListForReading.FirstOrDefault(d => d.defName == defName);
        if (def == null) Log.Error("Could not find a " + typeof(T).Name + " named " + defName);
        return def;
    }
}

public static class GenTypes {
    public static readonly List<Assembly> Assemblies = new() { typeof(Def).Assembly };
    public static Type GetTypeInAnyAssembly(string name) {
        IEnumerable<Type> types = Assemblies.SelectMany(a => a.GetTypes());
        return types.FirstOrDefault(t => t.FullName == name) ?? types.FirstOrDefault(t => t.Name == name);
    }
}

/// <summary>
/// Fills defs from Defs/*.xml: child elements set the public fields of their name, li elements fill
/// lists, Class picks a subclass; def references resolve by defName once every file is read.
/// </summary>
public static class DirectXmlLoader {
    private static readonly List<Def> loaded = new();
    private static readonly List<Action> crossRefs = new();

    public static List<Def> LoadDefs(IEnumerable<string> folders) {
        foreach (string file in folders.Select(f => Path.Combine(f, "Defs")).Where(Directory.Exists).SelectMany(d => Directory.GetFiles(d, "*.xml", SearchOption.AllDirectories))) {
            foreach (XElement node in XDocument.Load(file).Root.Elements()) {
                Type type = GenTypes.GetTypeInAnyAssembly(node.Name.LocalName);
                if (type != null && typeof(Def).IsAssignableFrom(type)) loaded.Add((Def)Read(type, node));
                else Log.Error("Unknown def type " + node.Name.LocalName + " in " + file);
            }
        }
        crossRefs.ForEach(resolve => resolve());
        crossRefs.Clear();
        return loaded;
    }

    private static object Read(Type type, XElement node) {
        // Attributes other than Class are ignored in this stub, so a ParentName gives no inherited
        // fields and an Abstract def is loaded like any other; the game's loader copies fields
        // from the named parent and never adds abstract defs to the database.
        string className = node.Attribute("Class")?.Value;
        if (className != null) type = GenTypes.GetTypeInAnyAssembly(className) ?? throw new InvalidOperationException("Unknown class " + className);
        if (type == typeof(string)) return node.Value;
        if (type == typeof(Type)) return GenTypes.GetTypeInAnyAssembly(node.Value) ?? throw new InvalidOperationException("Unknown type " + node.Value);
        if (type.IsEnum) return Enum.Parse(type, node.Value);
        if (type.IsPrimitive) return Convert.ChangeType(node.Value, type, CultureInfo.InvariantCulture);
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) {
            IList list = (IList)Activator.CreateInstance(type);
            Type itemType = type.GetGenericArguments()[0];
            foreach (XElement li in node.Elements("li")) {
                if (!typeof(Def).IsAssignableFrom(itemType)) { list.Add(Read(itemType, li)); continue; }
                int index = list.Add(null);
                crossRefs.Add(() => list[index] = Resolve(itemType, li.Value));
            }
            return list;
        }
        object obj = Activator.CreateInstance(type);
        foreach (XElement child in node.Elements()) {
            FieldInfo field = type.GetField(child.Name.LocalName);
            if (field == null) Log.Error(type.Name + " has no field " + child.Name.LocalName);
            else if (typeof(Def).IsAssignableFrom(field.FieldType)) crossRefs.Add(() => field.SetValue(obj, Resolve(field.FieldType, child.Value)));
            else field.SetValue(obj, Read(field.FieldType, child));
        }
        return obj;
    }

    private static Def Resolve(Type type, string defName) {
        Def def = loaded.FirstOrDefault(d => type.IsInstanceOfType(d) && d.defName == defName);
        if (def == null) Log.Error("Could not resolve reference to " + type.Name + " named " + defName);
        return def;
    }
}

public static class Translator {
    private static readonly Dictionary<string, string> keyed = new();

    public static void LoadKeyed(string folder) {
        string dir = Path.Combine(folder, "Languages", "English", "Keyed");
        foreach (string file in Directory.Exists(dir) ? Directory.GetFiles(dir, "*.xml") : new string[0])
            foreach (XElement node in XDocument.Load(file).Root.Elements()) keyed[node.Name.LocalName] = node.Value;
    }

    public static string Translate(this string key, params object[] args) {
        if (keyed.TryGetValue(key, out string text)) return string.Format(text, args);
        Log.Error("Missing translation key " + key);
        return key;
    }
}

public static class Log {
    public static readonly List<string> Errors = new();
    public static void Message(string text) => Console.WriteLine(text);
    public static void Error(string text) {
        Errors.Add(text);
        Console.WriteLine("ERROR: " + text);
    }
}

/// <summary>
/// The host's start-up: loads the stand-in's own Core data, then the mod folder (found above the
/// program when not given), fills the DefOf classes and runs the startup static constructors.
/// </summary>
public static class Host {
    public static readonly List<Type> StartupClassesRun = new();

    public static void Start(Assembly modAssembly, string modFolder = null) {
        if (GenTypes.Assemblies.Contains(modAssembly)) return;
        GenTypes.Assemblies.Add(modAssembly);
        modFolder ??= FindModFolder(new DirectoryInfo(AppContext.BaseDirectory));
        Log.Message("Loading mod " + XDocument.Load(Path.Combine(modFolder, "About", "About.xml")).Root.Element("name").Value);
        string[] folders = { Path.Combine(AppContext.BaseDirectory, "Core"), modFolder };
        List<Def> defs = DirectXmlLoader.LoadDefs(folders);
        foreach (Def def in defs) {
            typeof(DefDatabase<>).MakeGenericType(def.GetType()).GetMethod("Add").Invoke(null, new object[] { def });
            if (def is not ThingDef { graphicData: not null } thingDef) continue;
            // This stub reads no pixels: the icon is an empty texture that only carries the path
            // as its name, whereas the game loads the image into it.
            if (folders.Any(f => File.Exists(Path.Combine(f, "Textures", thingDef.graphicData.texPath + ".png")))) thingDef.uiIcon = new Texture2D { name = thingDef.graphicData.texPath };
            else Log.Error("Could not load Texture2D at " + thingDef.graphicData.texPath);
        }
        foreach (string folder in folders) Translator.LoadKeyed(folder);
        Type[] types = GenTypes.Assemblies.SelectMany(a => a.GetTypes()).ToArray();
        foreach (FieldInfo field in types.Where(t => t.IsDefined(typeof(DefOfAttribute))).SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static))) {
            Def def = defs.FirstOrDefault(d => field.FieldType.IsInstanceOfType(d) && d.defName == field.Name);
            if (def == null) Log.Error("Failed to find " + field.FieldType.Name + " named " + field.Name + " for " + field.DeclaringType.Name);
            field.SetValue(null, def);
        }
        foreach (Type type in types.Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute)))) {
            try {
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                StartupClassesRun.Add(type);
            } catch (Exception ex) {
                Log.Error("Error in static constructor of " + type + ": " + ex);
            }
        }
    }

    private static string FindModFolder(DirectoryInfo dir) =>
        File.Exists(Path.Combine(dir.FullName, "About", "About.xml")) ? dir.FullName : FindModFolder(dir.Parent ?? throw new DirectoryNotFoundException("No mod folder above the program"));
}
