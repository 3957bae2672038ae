// One test per job of the mod, through its own code with the game stand-in as the host, then the
// rules those jobs rest on.
using System.Linq;
using System.Xml.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Sets up one pawn at (5, 0, 5) on a fresh map for each test, wearing a fresh injection pack; the
/// host state under Find and Scribe is static and shared, so tests run one at a time and each
/// starts by clearing the maps.
/// </summary>
public class JobTests {
    private static readonly string[] loadErrors;
    private static readonly ThingDef shooting, melee;
    private static readonly BodyPartRecord torso;
    private readonly Pawn pawn;
    private readonly Apparel apparel;
    private readonly CompInjectionPack pack;

    /// <summary>
    /// Runs once for the class, so the mod loads a single time; its logged errors are copied right
    /// after loading, so Job1 checks only what loading logged.
    /// </summary>
    static JobTests() {
        Host.Start(typeof(CompInjectionPack).Assembly);
        loadErrors = Log.Errors.ToArray();
        (shooting, melee) = (EI_DefOf.EI_SuperiorShootingInjection, EI_DefOf.EI_SuperiorMeleeInjection);
        torso = DefDatabase<BodyDef>.GetNamed("Human").parts[0];
    }

    public JobTests() {
        // Clearing the static map list keeps pawns and stacks from earlier tests out of ticking,
        // placing and lookups.
        Find.Maps.Clear();
        pawn = (Pawn)GenSpawn.Spawn(ThingMaker.MakeThing(Def("Human")), new(5, 0, 5), new Map());
        pawn.apparel.Wear(apparel = (Apparel)ThingMaker.MakeThing(EI_DefOf.EI_InjectionPack));
        pack = apparel.TryGetComp<CompInjectionPack>();
    }

    private static ThingDef Def(string defName) => DefDatabase<ThingDef>.GetNamed(defName);

    private static Thing Make(ThingDef def, int count) {
        Thing thing = ThingMaker.MakeThing(def);
        thing.stackCount = count;
        return thing;
    }

    /// <summary>
    /// Adds a hediff at a given severity, optionally on one body part; tests keep the returned
    /// object to read its severity or tended state later.
    /// </summary>
    private Hediff Give(string defName, float severity, BodyPartRecord part = null) {
        Hediff hediff = HediffMaker.MakeHediff(DefDatabase<HediffDef>.GetNamed(defName), pawn, part);
        hediff.Severity = severity;
        pawn.health.AddHediff(hediff);
        return hediff;
    }

    /// <summary>
    /// Counts only what the pack holds directly, summed over all its stacks of the def, so separate
    /// stacks of one def add up.
    /// </summary>
    private int Held(ThingDef def) => pack.GetDirectlyHeldThings().TotalStackCountOfDef(def);

    [Fact]
    public void Job1_ModLoadsFillsDefOfAndRunsPatchMain() {
        // Every EI_DefOf field must be non-null, so each def the mod names was found on load.
        Assert.Empty(loadErrors);
        Assert.All(typeof(EI_DefOf).GetFields(), f => Assert.NotNull(f.GetValue(null)));
        Assert.Contains(typeof(EnhancementInjection.PatchMain), Host.StartupClassesRun);
    }

    [Fact]
    public void Job2_ConfigDialogSetsClampsClearsTargetsUnloadsAndCloses() {
        // A held stack of two shooting injections lets the unload step below be checked.
        pack.TryAdd(Make(shooting, 2));
        ((Command_Action)apparel.GetWornGizmos().First()).ProcessInput();
        // Typed text goes to the dialog's text fields by order: field 0 sets the adaptation target
        // to 3, field 1 asks 15 for shooting, which is expected back clamped to 10.
        Widgets.Typed[0] = "3";
        Widgets.Typed[1] = "15";
        Find.WindowStack.WindowStackOnGUI();
        Assert.Equal(3, pack.GetTargetCount(Def("EI_AdaptationInjection")));
        Assert.Equal(10, pack.GetTargetCount(shooting));
        // Emptying field 0 drops the adaptation entry, and the click on the unload button moves
        // the two held shooting injections onto the map as one stack while the shooting entry
        // stays.
        Widgets.Typed[0] = "";
        Widgets.Clicks.Add(("EI_UnloadPack".Translate(), 0));
        Find.WindowStack.WindowStackOnGUI();
        Assert.Equal(shooting, Assert.Single(pack.Entries).def);
        Assert.Equal(0, Held(shooting));
        Assert.Equal(2, pawn.Map.listerThings.ThingsOfDef(shooting).Single().stackCount);
        // Closing the dialog leaves the window stack empty.
        Widgets.Clicks.Add(("Close".Translate(), 0));
        Find.WindowStack.WindowStackOnGUI();
        Assert.Empty(Find.WindowStack.Windows);
    }

    [Fact]
    public void Job3_InjectGizmoPerHeldDefTakesOneAndGivesItsHigh() {
        pack.TryAdd(Make(shooting, 1));
        pack.TryAdd(Make(melee, 1));
        pack.TryAdd(Make(shooting, 1));
        // Skip(1) passes over the configuration gizmo, which comes first; then one inject gizmo
        // per held def follows, the shooting label counting both of its stacks: 1 + 1 = 2.
        var gizmos = apparel.GetWornGizmos().Skip(1).Cast<Command_Action>().ToList();
        Assert.Equal(new[] { "Superior shooting injection x2", "Superior melee injection x1" }, gizmos.Select(g => g.defaultLabel));
        // Using the shooting gizmo takes one injection, 2 down to 1, and gives the pawn its high
        // as the only hediff.
        gizmos[0].ProcessInput();
        Assert.Equal(1, Held(shooting));
        Assert.Equal("EI_SuperiorShootingInjectionHigh", Assert.Single(pawn.health.hediffSet.hediffs).def.defName);
    }

    [Fact]
    public void Job4_ReinjectsOnlySuperiorHighsBelowHalf() {
        pack.TryAdd(Make(shooting, 3));
        pack.TryAdd(Make(melee, 1));
        pack.TryAdd(Make(Def("EI_AdaptationInjection"), 2));
        // Worked case: the shooting high at 0.4 is below half, so it is reinjected to 1 and the 3
        // held fall to 2; melee at exactly 0.5 is not below half and keeps its one; the adaptation
        // high at 0.2 is not superior, so its two stay.
        Hediff shootingHigh = Give("EI_SuperiorShootingInjectionHigh", 0.4f), meleeHigh = Give("EI_SuperiorMeleeInjectionHigh", 0.5f), adaptation = Give("EI_AdaptationInjectionHigh", 0.2f);
        Find.TickManager.DoTicks(60);
        Assert.Equal((2, 1f), (Held(shooting), shootingHigh.Severity));
        Assert.Equal((1, 0.5f), (Held(melee), meleeHigh.Severity));
        Assert.Equal((2, 0.2f), (Held(Def("EI_AdaptationInjection")), adaptation.Severity));
    }

    [Fact]
    public void Job5_SuperiorHighLastsItsTimeThroughSaveAndLoad() {
        // 72.0h left after 180001 ticks, and 144.0h in the restart test below, put a full run at
        // 360000 ticks, 2500 to an hour; the save-and-load copy must keep the time left.
        Hediff high = Give("EI_SuperiorShootingInjectionHigh", 1f);
        Find.TickManager.DoTicks(180001);
        Assert.Equal("72.0h", Scribe.LoadFromXml<Hediff>(Scribe.SaveToXml(high)).LabelInBrackets);
        // Another 180000 ticks end the run, and the original's severity is expected to have
        // dropped to 0.0001.
        Find.TickManager.DoTicks(180000);
        Assert.Equal(0.0001f, high.Severity);
    }

    [Fact]
    public void SuperiorHighTimerRestartsAfterFallingBelowFull() {
        Hediff high = Give("EI_SuperiorShootingInjectionHigh", 1f);
        Find.TickManager.DoTicks(1);
        // Dropping below full for 5000 ticks and then returning to 1 is expected to reset the time
        // left to the full 144 hours rather than carry on from where it was.
        high.Severity = 0.9f;
        Find.TickManager.DoTicks(5000);
        high.Severity = 1f;
        Find.TickManager.DoTicks(1);
        Assert.Equal("144.0h", high.LabelInBrackets);
    }

    [Fact]
    public void Job6_RefillFromInventoryStopsAtTargetsAndSpace() {
        pack.SetTargetCount(shooting, 4);
        pack.SetTargetCount(melee, 8);
        // Worked case: targets 4 and 8, inventory 6 and 10; shooting stops at its target of 4,
        // melee at 6 because 4 + 6 fills the pack's ten, leaving 2 + 4 = 6 in the inventory.
        pawn.inventory.innerContainer.TryAdd(Make(shooting, 6));
        pawn.inventory.innerContainer.TryAdd(Make(melee, 10));
        pack.RefillFromInventory();
        Assert.Equal((4, 6), (Held(shooting), Held(melee)));
        Assert.Equal(6, pawn.inventory.innerContainer.Sum(t => t.stackCount));
    }

    [Fact]
    public void Job7_RefillWorkFetchesFromNearestFreeStackWhatFits() {
        pack.TryAdd(Make(melee, 7));
        pack.SetTargetCount(shooting, 5);
        // Around the pawn at (5, 0, 5) the forbidden stack is 1 cell off and the reserved one 2,
        // so the expected pick is the stack at distance 4, ahead of the one at (20, 0, 20).
        Thing forbidden = GenSpawn.Spawn(Make(shooting, 8), new(6, 0, 5), pawn.Map), reserved = GenSpawn.Spawn(Make(shooting, 8), new(5, 0, 7), pawn.Map);
        Thing near = GenSpawn.Spawn(Make(shooting, 8), new(9, 0, 5), pawn.Map);
        GenSpawn.Spawn(Make(shooting, 8), new(20, 0, 20), pawn.Map);
        forbidden.SetForbidden(true);
        ((Pawn)GenSpawn.Spawn(ThingMaker.MakeThing(Def("Human")), new(0, 0, 0), pawn.Map)).Reserve(reserved, null);
        Job job = ((WorkGiver_Scanner)DefDatabase<WorkGiverDef>.GetNamed("EI_RefillInjectionPack").Worker).ScanForJob(pawn);
        // The job asks for the full deficit of 5, yet with 7 melee held only 3 fit, so the pack
        // ends with 3 and the stack drops from 8 to 5.
        Assert.Equal((near, 5), (job.targetA.Thing, job.count));
        pawn.jobs.StartJob(job);
        // 200 ticks are enough for the job to end, leaving no current job.
        Find.TickManager.DoTicks(200);
        Assert.Null(pawn.CurJob);
        Assert.Equal((3, 5), (Held(shooting), near.stackCount));
    }

    [Fact]
    public void RefillWorkGiverSkipsWithoutShortTargetOrFreeStack() {
        var worker = (WorkGiver_RefillInjectionPack)DefDatabase<WorkGiverDef>.GetNamed("EI_RefillInjectionPack").Worker;
        // With no target set nothing is short, so the giver skips.
        Assert.True(worker.ShouldSkip(pawn));
        pack.SetTargetCount(shooting, 2);
        GenSpawn.Spawn(Make(shooting, 8), new(6, 0, 5), pawn.Map).SetForbidden(true);
        // A shortfall with only a forbidden stack on the map is not skipped, yet scanning finds no
        // job.
        Assert.False(worker.ShouldSkip(pawn));
        Assert.Null(worker.ScanForJob(pawn));
        pack.TryAdd(Make(shooting, 2));
        // Holding the target of 2 clears the shortfall, so it skips again.
        Assert.True(worker.ShouldSkip(pawn));
    }

    [Fact]
    public void Job8_PackStorageSplitsWhatDoesNotFit() {
        pack.TryAdd(Make(shooting, 4));
        pack.SetTargetCount(shooting, 6);
        // With a target on shooting only, the pack accepts shooting but not melee, and the deficit
        // is 6 - 4 = 2.
        Assert.True(pack.CanAccept(shooting));
        Assert.False(pack.CanAccept(melee));
        Assert.Equal(2, pack.GetDeficit(shooting));
        Thing stack = Make(melee, 9);
        // Adding nine melee still succeeds, taking the 6 that fit beside the 4 held and leaving 3
        // in the stack; the full pack then refuses both.
        Assert.True(pack.TryAdd(stack));
        Assert.Equal((6, 3, 0), (Held(melee), stack.stackCount, pack.SpaceLeft));
        Assert.False(pack.CanAccept(shooting));
        Assert.False(pack.TryAdd(stack));
        // Only defs with a target are listed as allowed.
        Assert.Equal(new[] { shooting }, pack.GetAllowedInjectionDefs());
    }

    [Fact]
    public void SetTargetCountClampsAndRemoves() {
        pack.SetTargetCount(shooting, 3);
        pack.SetTargetCount(shooting, 15);
        // 15 clamps to 10; a target of 0 removes the entry and -1 for an unlisted def adds none,
        // so no entries remain.
        Assert.Equal(10, pack.GetTargetCount(shooting));
        pack.SetTargetCount(shooting, 0);
        pack.SetTargetCount(melee, -1);
        Assert.Empty(pack.Entries);
    }

    [Fact]
    public void Job9_UnloadAllPlacesEveryStackNearTheWearer() {
        pack.TryAdd(Make(shooting, 3));
        pack.TryAdd(Make(melee, 2));
        pack.UnloadAll();
        Assert.Equal(0, pack.GetDirectlyHeldThings().Count);
        // Only things within one cell of the wearer, other than the wearer, are counted, expected
        // in the order they were held: 3 then 2.
        Assert.Equal(new[] { 3, 2 }, pawn.Map.listerThings.AllThings.Where(t => t.Position.AdjacentTo8WayOrInside(pawn.Position) && t != pawn).Select(t => t.stackCount));
    }

    [Fact]
    public void Job10_SaveAndLoadKeepHeldThingsAndTargets() {
        pack.TryAdd(Make(shooting, 3));
        pack.SetTargetCount(melee, 5);
        // The apparel is saved as a Thing, so the root node names its Apparel class and loading
        // rebuilds that class, with its comps made again during the load.
        string xml = Scribe.SaveToXml<Thing>(apparel);
        CompInjectionPack loaded = ((Apparel)Scribe.LoadFromXml<Thing>(xml)).TryGetComp<CompInjectionPack>();
        Assert.Equal((3, 5), (loaded.GetDirectlyHeldThings().TotalStackCountOfDef(shooting), loaded.GetTargetCount(melee)));
        XElement save = XElement.Parse(xml);
        // A save with its entries node removed must load with an empty target list.
        save.Descendants("entries").Remove();
        Assert.Empty(((Apparel)Scribe.LoadFromXml<Thing>(save.ToString())).TryGetComp<CompInjectionPack>().Entries);
    }

    [Fact]
    public void Job11_IceHighHealsOnceOnlyByItsFirstCopy() {
        // Worked case: a cut of 12 on the torso, a missing part, flu at 0.5 and an adaptation high
        // at 0.2 go in before one ice injection.
        Give("Cut", 12f, torso);
        Give("MissingBodyPart", 1f, DefDatabase<BodyDef>.GetNamed("Human").parts[2]);
        Hediff flu = Give("Flu", 0.5f), adaptation = Give("EI_AdaptationInjectionHigh", 0.2f);
        pack.TryAdd(Make(Def("EI_IceInjection"), 1));
        pack.Inject(Def("EI_IceInjection"));
        Find.TickManager.DoTicks(1);
        // After one tick the cut and missing part are gone, flu stays at severity 0, the
        // adaptation high is untouched and every part is at full health.
        Assert.Equal(new[] { flu, adaptation }, pawn.health.hediffSet.hediffs.Take(2));
        Assert.Equal((0f, 0.2f), (flu.Severity, adaptation.Severity));
        Assert.All(pawn.RaceProps.body.AllParts, p => Assert.Equal(p.maxHealth, pawn.health.hediffSet.GetPartHealth(p)));
        Hediff cut = Give("Cut", 5f, torso);
        var hediffs = pawn.health.hediffSet.hediffs;
        int ice = hediffs.FindIndex(h => h is Hediff_IceInjectionHigh);
        (hediffs[ice] = Scribe.LoadFromXml<Hediff>(Scribe.SaveToXml(hediffs[ice]))).pawn = pawn;
        Find.TickManager.DoTicks(1);
        Give("EI_IceInjectionHigh", 1f, torso);
        Find.TickManager.DoTicks(1);
        Assert.Contains(cut, pawn.health.hediffSet.hediffs);
    }

    [Fact]
    public void Job12_TendInjectionTendsEveryInjury() {
        Hediff cut = Give("Cut", 5f, torso), other = Give("Cut", 4f, DefDatabase<BodyDef>.GetNamed("Human").parts[1]), flu = Give("Flu", 0.5f);
        pack.TryAdd(Make(Def("EI_TendInjection"), 1));
        pack.Inject(Def("EI_TendInjection"));
        // Both cuts, on different parts, are tended; the flu is not.
        Assert.Equal((true, true, false), (cut.IsTended, other.IsTended, flu.IsTended));
    }
}
