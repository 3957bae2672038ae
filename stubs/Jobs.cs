// Stand-in of the game (the host), not the game: jobs, their drivers and toils, reservations and
// the nearest-thing search.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Verse.AI;

public enum TargetIndex { None, A }

public enum PathEndMode { Touch, ClosestTouch }

public enum Danger { Deadly }

public enum ToilCompleteMode { Instant, Delay, PatherArrival }

public struct LocalTargetInfo {
    public Thing Thing;
    public static implicit operator LocalTargetInfo(Thing thing) => new() { Thing = thing };
}

public record struct TraverseParms(Pawn pawn, Danger maxDanger) {
    public static TraverseParms For(Pawn pawn, Danger maxDanger = Danger.Deadly) => new(pawn, maxDanger);
}

public class ReservationLayerDef : Def { }

public class Job {
    public JobDef def;
    public LocalTargetInfo targetA;
    public int count = -1;
    /// <summary>
    /// Only target A exists in this stub; the game's jobs also carry targets B and C.
    /// </summary>
    public LocalTargetInfo GetTarget(TargetIndex ind) => ind == TargetIndex.A ? targetA : default;
}

public static class JobMaker {
    public static Job MakeJob(JobDef def) => new() { def = def };
}

public class Toil {
    public Pawn actor;
    public Action initAction, tickAction;
    public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
    public int defaultDuration;
    public List<Func<bool>> endConditions = new();
}

public static class ToilMaker {
    public static Toil MakeToil(string debugName = null) => new();
}

public abstract class JobDriver {
    public Pawn pawn;
    public Job job;
    private List<Toil> toils;
    private int curToilIndex = -1, ticksLeftThisToil;

    public Thing TargetThingA => job.targetA.Thing;
    public abstract bool TryMakePreToilReservations(bool errorOnFailed);
    protected abstract IEnumerable<Toil> MakeNewToils();

    internal void Start() {
        toils = MakeNewToils().ToList();
        ReadyForNextToil();
    }

    /// <summary>Starts the next toil, running instant ones at once; after the last the job ends.</summary>
    public void ReadyForNextToil() {
        if (++curToilIndex >= toils.Count) {
            pawn.jobs.EndCurrentJob();
            return;
        }
        Toil toil = toils[curToilIndex];
        toil.actor = pawn;
        ticksLeftThisToil = toil.defaultDuration;
        toil.initAction?.Invoke();
        if (toil.defaultCompleteMode == ToilCompleteMode.Instant) ReadyForNextToil();
    }

    public void DriverTick() {
        Toil toil = toils[curToilIndex];
        if (toil.endConditions.Any(condition => condition())) {
            pawn.jobs.EndCurrentJob();
            return;
        }
        toil.tickAction?.Invoke();
        if (toil.defaultCompleteMode == ToilCompleteMode.Delay && --ticksLeftThisToil <= 0) ReadyForNextToil();
    }
}

public class Pawn_JobTracker(Pawn pawn) {
    public Job curJob;
    public JobDriver curDriver;

    public void StartJob(Job job) {
        curJob = job;
        curDriver = (JobDriver)Activator.CreateInstance(job.def.driverClass);
        curDriver.pawn = pawn;
        curDriver.job = job;
        if (curDriver.TryMakePreToilReservations(true)) curDriver.Start();
        else EndCurrentJob();
    }

    public void EndCurrentJob() {
        foreach (Thing thing in pawn.Map.reservations.Where(r => r.Value == pawn).Select(r => r.Key).ToList()) pawn.Map.reservations.Remove(thing);
        curJob = null;
        curDriver = null;
    }
}

public static class Toils_Goto {
    /// <summary>Moves the actor a cell a tick toward the target until it touches it.</summary>
    public static Toil GotoThing(TargetIndex ind, PathEndMode peMode) {
        Toil toil = ToilMaker.MakeToil("GotoThing");
        toil.defaultCompleteMode = ToilCompleteMode.PatherArrival;
        // This stub steps straight at the target, one cell each tick in x and z at once, with no
        // path search, walls or move speed, and ignores peMode, where the game's pather follows a
        // found path at the pawn's speed.
        toil.tickAction = delegate {
            IntVec3 from = toil.actor.Position, dest = toil.actor.CurJob.GetTarget(ind).Thing.Position;
            if (from.AdjacentTo8WayOrInside(dest)) toil.actor.jobs.curDriver.ReadyForNextToil();
            else toil.actor.Position = new(from.x + Math.Sign(dest.x - from.x), from.y, from.z + Math.Sign(dest.z - from.z));
        };
        return toil;
    }
}

public static class Toils_General {
    /// <summary>Waits the ticks; the progress bar and facing are drawing, which the stand-in has not.</summary>
    public static Toil WaitWith(TargetIndex targetInd, int ticks, bool useProgressBar = false, bool maintainPosture = false, bool maintainSleep = false, TargetIndex face = TargetIndex.None, PathEndMode pathEndMode = PathEndMode.Touch) {
        Toil toil = ToilMaker.MakeToil("WaitWith");
        toil.defaultCompleteMode = ToilCompleteMode.Delay;
        toil.defaultDuration = ticks;
        return toil;
    }
}

public static class ToilFailConditions {
    /// <summary>Ends the job while another pawn whose job targets the thing stands touching it.</summary>
    public static Toil FailOnSomeonePhysicallyInteracting(this Toil toil, TargetIndex ind) {
        toil.endConditions.Add(delegate {
            Thing thing = toil.actor.CurJob.GetTarget(ind).Thing;
            return thing.Spawned && thing.Map.listerThings.AllThings.OfType<Pawn>().Any(p => p != toil.actor && p.CurJob?.targetA.Thing == thing && p.Position.AdjacentTo8WayOrInside(thing.Position));
        });
        return toil;
    }
}

public static class ReservationUtility {
    /// <summary>
    /// maxPawns, stackCount and layer are ignored here: a thing has at most one holder, where the
    /// game lets up to maxPawns pawns reserve it.
    /// </summary>
    public static bool CanReserve(this Pawn pawn, LocalTargetInfo target, int maxPawns = 1, int stackCount = -1, ReservationLayerDef layer = null, bool ignoreOtherReservations = false) =>
        ignoreOtherReservations || !pawn.Map.reservations.TryGetValue(target.Thing, out Pawn holder) || holder == pawn;

    public static bool Reserve(this Pawn pawn, LocalTargetInfo target, Job job, int maxPawns = 1, int stackCount = -1, ReservationLayerDef layer = null, bool errorOnFailed = true) {
        if (pawn.CanReserve(target, maxPawns, stackCount, layer)) {
            pawn.Map.reservations[target.Thing] = pawn;
            return true;
        }
        if (errorOnFailed) Log.Error("Could not reserve " + target.Thing.LabelCap + " for " + pawn.LabelCap);
        return false;
    }
}

public static class GenClosest {
    /// <summary>The nearest thing of the set on the map within maxDistance that passes the validator;
    /// every cell of the stand-in's map is reachable.</summary>
    public static Thing ClosestThing_Global_Reachable(IntVec3 center, Map map, IEnumerable<Thing> searchSet, PathEndMode peMode, TraverseParms traverseParams, float maxDistance = 9999f, Predicate<Thing> validator = null) =>
        searchSet.Where(t => t.Map == map && t.Position.DistanceTo(center) <= maxDistance && (validator == null || validator(t))).OrderBy(t => t.Position.DistanceTo(center)).FirstOrDefault();
}
