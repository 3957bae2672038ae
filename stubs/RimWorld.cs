// Stand-in of the game (the host), not the game: apparel, ingestion outcomes, forbidding and the
// work scan.
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;
using Verse.AI;

namespace RimWorld;

[AttributeUsage(AttributeTargets.Class)]
public class DefOfAttribute : Attribute { }

[DefOf]
public static class HediffDefOf { public static HediffDef MissingBodyPart; }

public class Apparel : ThingWithComps {
    public Pawn Wearer { get; internal set; }
    public IEnumerable<Gizmo> GetWornGizmos() => AllComps.SelectMany(c => c.CompGetWornGizmosExtra());
}

public class IngestibleProperties { public List<IngestionOutcomeDoer> outcomeDoers; }

public abstract class IngestionOutcomeDoer {
    /// <summary>
    /// This stub always applies the outcome, where the game first rolls the doer's chance.
    /// </summary>
    public void DoIngestionOutcome(Pawn pawn, Thing ingested, int count) => DoIngestionOutcomeSpecial(pawn, ingested, count);
    protected abstract void DoIngestionOutcomeSpecial(Pawn pawn, Thing ingested, int count);
}

public class IngestionOutcomeDoer_GiveHediff : IngestionOutcomeDoer {
    public HediffDef hediffDef;
    public float severity = 1f;

    protected override void DoIngestionOutcomeSpecial(Pawn pawn, Thing ingested, int count) {
        Hediff hediff = HediffMaker.MakeHediff(hediffDef, pawn);
        hediff.Severity = severity * count;
        pawn.health.AddHediff(hediff);
    }
}

public static class ForbidUtility {
    /// <summary>
    /// The pawn is ignored in this stub; the game also counts a thing outside the pawn's allowed
    /// area as forbidden.
    /// </summary>
    public static bool IsForbidden(this Thing t, Pawn pawn) => t.forbidden;
    public static void SetForbidden(this Thing t, bool value) => t.forbidden = value;
}

public struct ThingRequest {
    public static ThingRequest ForUndefined() => default;
}

public class WorkGiverDef : Def {
    public Type giverClass;
    private WorkGiver worker;
    public WorkGiver Worker => worker ??= (WorkGiver)Activator.CreateInstance(giverClass);
}

public abstract class WorkGiver { }

public abstract class WorkGiver_Scanner : WorkGiver {
    public virtual ThingRequest PotentialWorkThingRequest => ThingRequest.ForUndefined();
    public virtual IEnumerable<Thing> PotentialWorkThingsGlobal(Pawn pawn) => null;
    public virtual bool ShouldSkip(Pawn pawn, bool forced = false) => false;
    public virtual bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false) => JobOnThing(pawn, t, forced) != null;
    public virtual Job JobOnThing(Pawn pawn, Thing t, bool forced = false) => null;

    /// <summary>The game's work scan for this giver: the skip check, then the giver's own work
    /// things (an undefined thing request adds none); the first that has a job gives it.</summary>
    public Job ScanForJob(Pawn pawn) {
        if (ShouldSkip(pawn)) return null;
        Thing thing = PotentialWorkThingsGlobal(pawn)?.FirstOrDefault(t => HasJobOnThing(pawn, t));
        return thing == null ? null : JobOnThing(pawn, thing);
    }
}
