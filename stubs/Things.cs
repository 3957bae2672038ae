// Stand-in of the game (the host), not the game: things, comps, containers, the map, placing,
// ticks and gizmos.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse;

public interface IExposable { void ExposeData(); }

public interface IThingHolder {
    ThingOwner GetDirectlyHeldThings();
    void GetChildHolders(List<IThingHolder> outChildren);
}

public record struct IntVec3(int x, int y, int z) {
    public float DistanceTo(IntVec3 o) => (float)Math.Sqrt((x - o.x) * (x - o.x) + (z - o.z) * (z - o.z));
    public bool AdjacentTo8WayOrInside(IntVec3 o) => Math.Abs(x - o.x) <= 1 && Math.Abs(z - o.z) <= 1;
    public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
}

public struct Rot4 { }

public enum ThingPlaceMode { Near }

public class Thing : IExposable {
    private static int nextId;
    public ThingDef def;
    public int stackCount = 1, thingIDNumber = nextId++;
    public IntVec3 Position;
    public Map Map;
    public ThingOwner holdingOwner;
    public bool Destroyed;
    internal bool forbidden;

    public bool Spawned => Map != null;
    public string LabelCap => def.LabelCap;
    public virtual void Tick() { }
    /// <summary>
    /// The tick is offset by the raw ID number here, where the game hashes the ID first, so the
    /// ticks on which a given thing fires differ from the game's.
    /// </summary>
    public bool IsHashIntervalTick(int interval) => (Find.TickManager.TicksGame + thingIDNumber) % interval == 0;

    /// <summary>Takes count off the stack as a new thing; the whole stack leaves its map or container.</summary>
    public Thing SplitOff(int count) {
        if (count >= stackCount) {
            if (Spawned) DeSpawn();
            holdingOwner?.Remove(this);
            return this;
        }
        Thing piece = ThingMaker.MakeThing(def);
        piece.stackCount = count;
        stackCount -= count;
        return piece;
    }

    public void DeSpawn() {
        Map.listerThings.AllThings.Remove(this);
        Map = null;
    }

    public void Destroy() {
        SplitOff(stackCount);
        Destroyed = true;
    }

    public virtual void ExposeData() {
        Scribe_Defs.Look(ref def, "def");
        Scribe_Values.Look(ref stackCount, "stackCount", 1);
    }
}

public class ThingWithComps : Thing {
    public List<ThingComp> AllComps { get; } = new();

    public void InitializeComps() {
        AllComps.Clear();
        foreach (CompProperties props in def.comps) {
            ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
            comp.parent = this;
            AllComps.Add(comp);
            comp.Initialize(props);
        }
    }

    public T TryGetComp<T>() where T : ThingComp => AllComps.OfType<T>().FirstOrDefault();
    public bool HasComp<T>() where T : ThingComp => TryGetComp<T>() != null;
    public override void Tick() => AllComps.ForEach(c => c.CompTick());

    public override void ExposeData() {
        base.ExposeData();
        if (Scribe.mode == LoadSaveMode.LoadingVars) InitializeComps();
        AllComps.ForEach(c => c.PostExposeData());
    }
}

public class CompProperties { public Type compClass = typeof(ThingComp); }

public class ThingComp {
    public ThingWithComps parent;
    public CompProperties props;
    public virtual void Initialize(CompProperties props) => this.props = props;
    public virtual void PostPostMake() { }
    public virtual void PostExposeData() { }
    public virtual void CompTick() { }
    public virtual IEnumerable<Gizmo> CompGetWornGizmosExtra() => Enumerable.Empty<Gizmo>();
}

public static class ThingMaker {
    public static Thing MakeThing(ThingDef def) {
        Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
        thing.def = def;
        if (thing is ThingWithComps withComps) {
            withComps.InitializeComps();
            withComps.AllComps.ForEach(c => c.PostPostMake());
        }
        return thing;
    }
}

public class ThingOwner : IExposable, IEnumerable<Thing> {
    private List<Thing> innerList = new();
    public ThingOwner(IThingHolder owner) => Owner = owner;
    public IThingHolder Owner { get; }
    public int Count => innerList.Count;
    public Thing this[int index] => innerList[index];
    public int TotalStackCountOfDef(ThingDef def) => innerList.Where(t => t.def == def).Sum(t => t.stackCount);
    public void DoTick() => innerList.ToList().ForEach(t => t.Tick());
    public IEnumerator<Thing> GetEnumerator() => innerList.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Always appends the whole stack as one more entry and returns true; the game's owner can
    /// merge into held stacks of the same def, keep to a stack limit and refuse the thing.
    /// </summary>
    public bool TryAdd(Thing thing) {
        thing.SplitOff(thing.stackCount);
        thing.holdingOwner = this;
        innerList.Add(thing);
        return true;
    }

    public bool Remove(Thing thing) {
        if (!innerList.Remove(thing)) return false;
        thing.holdingOwner = null;
        return true;
    }

    public void ExposeData() {
        Scribe_Collections.Look(ref innerList, "innerList", LookMode.Deep);
        innerList ??= new();
        innerList.ForEach(t => t.holdingOwner = this);
    }
}

public class ThingOwner<T> : ThingOwner where T : Thing {
    public ThingOwner(IThingHolder owner) : base(owner) { }
}

public static class ThingOwnerUtility {
    public static void AppendThingHoldersFromThings(List<IThingHolder> outThingsHolders, ThingOwner container) {
        outThingsHolders.AddRange(container.OfType<IThingHolder>());
        outThingsHolders.AddRange(container.OfType<ThingWithComps>().SelectMany(t => t.AllComps).OfType<IThingHolder>());
    }
}

public class Map {
    public ListerThings listerThings = new();
    internal readonly Dictionary<Thing, Pawn> reservations = new();
    public Map() => Find.Maps.Add(this);
}

public class ListerThings {
    public List<Thing> AllThings = new();
    public List<Thing> ThingsOfDef(ThingDef def) => AllThings.Where(t => t.def == def).ToList();
}

public static class GenSpawn {
    public static Thing Spawn(Thing thing, IntVec3 cell, Map map) {
        thing.SplitOff(thing.stackCount);
        thing.Position = cell;
        thing.Map = map;
        map.listerThings.AllThings.Add(thing);
        return thing;
    }
}

public static class GenPlace {
    /// <summary>Spawns the thing on the nearest cell, ring by ring, that holds no other item.</summary>
    public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode, Action<Thing, int> placedAction = null, Predicate<IntVec3> nearPlaceValidator = null, Rot4 rot = default, int squareRadius = 1) {
        for (int r = 0; ; r++) {
            for (int dx = -r; dx <= r; dx++) {
                for (int dz = -r; dz <= r; dz++) {
                    IntVec3 cell = new(center.x + dx, center.y, center.z + dz);
                    if (map.listerThings.AllThings.Any(t => t is not Pawn && t.Position == cell) || nearPlaceValidator?.Invoke(cell) == false) continue;
                    GenSpawn.Spawn(thing, cell, map);
                    placedAction?.Invoke(thing, thing.stackCount);
                    return true;
                }
            }
        }
    }
}

public class TickManager {
    public int TicksGame { get; private set; }

    /// <summary>Advances the game a tick at a time, ticking every spawned thing on every map.</summary>
    public void DoTicks(int count) {
        for (int i = 0; i < count; i++) {
            TicksGame++;
            foreach (Thing thing in Find.Maps.SelectMany(m => m.listerThings.AllThings).ToList()) {
                if (thing.Spawned) thing.Tick();
            }
        }
    }
}

public static class Find {
    public static readonly TickManager TickManager = new();
    public static readonly WindowStack WindowStack = new();
    public static readonly List<Map> Maps = new();
}

public class Gizmo { }

public class Command : Gizmo {
    public string defaultLabel, defaultDesc;
    public Texture icon;
}

public class Command_Action : Command {
    public Action action;
    public void ProcessInput() => action();
}

public class Graphic { public Material MatSingle; }

public class Graphic_StackCount : Graphic {
    /// <summary>
    /// Returns itself whatever the count, where the game picks a sub-graphic by stack count.
    /// </summary>
    public Graphic SubGraphicForStackCount(int stackCount, ThingDef data) => this;
}
