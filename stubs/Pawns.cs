// Stand-in of the game (the host), not the game: pawns with apparel, inventory, health and hediffs.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse.AI;

namespace Verse;

public class Pawn : ThingWithComps {
    public Pawn_ApparelTracker apparel;
    public Pawn_InventoryTracker inventory = new();
    public Pawn_HealthTracker health;
    public Pawn_JobTracker jobs;
    public bool Dead;

    public Pawn() {
        apparel = new(this);
        health = new(this);
        jobs = new(this);
    }

    public RaceProperties RaceProps => def.race;
    public Job CurJob => jobs.curJob;

    public override void Tick() {
        base.Tick();
        health.hediffSet.hediffs.ToList().ForEach(h => h.Tick());
        apparel.WornApparel.ToList().ForEach(a => a.Tick());
        jobs.curDriver?.DriverTick();
    }
}

public class Pawn_ApparelTracker(Pawn pawn) {
    public List<Apparel> WornApparel { get; } = new();

    public void Wear(Apparel apparel) {
        WornApparel.Add(apparel);
        apparel.Wearer = pawn;
    }
}

public class Pawn_InventoryTracker { public ThingOwner<Thing> innerContainer = new(null); }

public class Pawn_HealthTracker(Pawn pawn) {
    public HediffSet hediffSet = new();

    /// <summary>A hediff of a def the pawn has on the same part adds its severity to that one.</summary>
    public void AddHediff(Hediff hediff) {
        Hediff same = hediffSet.hediffs.FirstOrDefault(h => h.def == hediff.def && h.Part == hediff.Part);
        if (same != null) {
            same.Severity += hediff.Severity;
            return;
        }
        hediff.pawn = pawn;
        hediffSet.hediffs.Add(hediff);
    }

    public void RemoveHediff(Hediff hediff) => hediffSet.hediffs.Remove(hediff);
    /// <summary>
    /// Only hediffs on this very part are removed in this stub; the game also restores the part's
    /// child parts.
    /// </summary>
    public void RestorePart(BodyPartRecord part) => hediffSet.hediffs.RemoveAll(h => h.Part == part);
}

public class HediffSet {
    public List<Hediff> hediffs = new();
    public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(h => h.def == def);

    /// <summary>The part's max health less the injuries on it; 0 once the part is missing.</summary>
    public float GetPartHealth(BodyPartRecord part) => hediffs.Any(h => h is Hediff_MissingPart && h.Part == part)
        ? 0f : Math.Max(0f, part.maxHealth - hediffs.Where(h => h is Hediff_Injury && h.Part == part).Sum(h => h.Severity));
}

public class Hediff : IExposable {
    public HediffDef def;
    public Pawn pawn;
    public BodyPartRecord Part;
    public bool IsTended;
    private float severity;

    public virtual float Severity { get => severity; set => severity = Math.Min(value, def.maxSeverity); }
    public virtual string LabelInBrackets => null;
    public virtual void Tick() { }
    public void Tended(float quality, float maxQuality) => IsTended = true;

    public virtual void ExposeData() {
        // Only def and severity are saved in this stub, so the part and tended state are lost on
        // load; the game also saves the part.
        Scribe_Defs.Look(ref def, "def");
        Scribe_Values.Look(ref severity, "severity", 0f);
    }
}

public class HediffWithComps : Hediff { }

public class Hediff_Injury : HediffWithComps { }

public class Hediff_MissingPart : HediffWithComps { }

public static class HediffMaker {
    public static Hediff MakeHediff(HediffDef def, Pawn pawn, BodyPartRecord part = null) {
        Hediff hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
        hediff.def = def;
        hediff.pawn = pawn;
        hediff.Part = part;
        return hediff;
    }
}
