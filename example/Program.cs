// The host's part: starts the game stand-in on the mod folder, makes a colonist wearing the
// injection pack on a fresh map for each job, drives the job from its start and prints the result.
using System;
using System.Linq;
using System.Xml.Linq;
using Verse;
using Verse.AI;
using RimWorld;

// Registers the mod's assembly for type lookups, loads the Core folder beside the program and the
// mod folder found above it, fills the DefOf fields and runs the startup constructors; a second
// call with the same assembly returns at once.
Host.Start(typeof(CompInjectionPack).Assembly);
Console.WriteLine("Defs: " + DefDatabase<ThingDef>.AllDefsListForReading.Count + " ThingDefs, " + DefDatabase<HediffDef>.AllDefsListForReading.Count + " HediffDefs");
// A DefOf field whose def was not found is set to null after an error is logged, so the ?. prints
// nothing after the equals sign.
foreach (var f in typeof(EI_DefOf).GetFields()) Console.WriteLine("EI_DefOf." + f.Name + " = " + ((Def)f.GetValue(null))?.defName);
Console.WriteLine("Startup classes run: " + string.Join(", ", Host.StartupClassesRun));

ThingDef shooting = EI_DefOf.EI_SuperiorShootingInjection, melee = EI_DefOf.EI_SuperiorMeleeInjection;
HediffDef shootingHigh = DefDatabase<HediffDef>.GetNamed("EI_SuperiorShootingInjectionHigh");
// The indexes follow the order of the li entries in the Human BodyDef, which the loader keeps, so
// reordering that XML changes which parts these are.
BodyPartRecord torso = DefDatabase<BodyDef>.GetNamed("Human").parts[0], leg = DefDatabase<BodyDef>.GetNamed("Human").parts[2];
// Shared with the local functions below: each Fresh call replaces both, so Give, Health and OnMap
// act on the latest colonist.
Pawn pawn = null;
Apparel apparel = null;

CompInjectionPack Fresh(string job) {
    Console.WriteLine("\n== job " + job);
    Find.Maps.Clear();
    pawn = (Pawn)GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Human")), new(5, 0, 5), new Map());
    // The assignment inside the call also stores the worn pack in the shared apparel field, which
    // the dialog, gizmo and save jobs read.
    pawn.apparel.Wear(apparel = (Apparel)ThingMaker.MakeThing(EI_DefOf.EI_InjectionPack));
    return apparel.TryGetComp<CompInjectionPack>();
}
Thing Make(ThingDef def, int count) {
    Thing thing = ThingMaker.MakeThing(def);
    thing.stackCount = count;
    return thing;
}
Hediff Give(string def, float severity, BodyPartRecord part = null) {
    Hediff hediff = HediffMaker.MakeHediff(DefDatabase<HediffDef>.GetNamed(def), pawn, part);
    hediff.Severity = severity;
    // If the colonist already has this def on the same part, AddHediff adds the severity to that
    // hediff instead, and the one returned here stays outside the set.
    pawn.health.AddHediff(hediff);
    return hediff;
}
// Pawns are skipped, so listing a map's things leaves out the colonists standing on it.
string List(System.Collections.Generic.IEnumerable<Thing> things) => string.Join(", ", things.Where(t => t is not Pawn).Select(t => t.LabelCap + " x" + t.stackCount + (t.Spawned ? " at " + t.Position : "")));
string Held(CompInjectionPack pack) => "held [" + List(pack.GetDirectlyHeldThings()) + "], space left " + pack.SpaceLeft;
string OnMap() => "on the map [" + List(pawn.Map.listerThings.AllThings) + "]";
string Targets(CompInjectionPack pack) => "targets [" + string.Join(", ", pack.Entries.Select(e => e.def.label + " " + e.targetCount)) + "]";
// Part health is max health less the severity of each Hediff_Injury on the part, floored at 0, and
// 0 outright once a Hediff_MissingPart is on it: a part of 10 with an injury of 4 shows 6.
string Health() => "hediffs [" + string.Join(", ", pawn.health.hediffSet.hediffs.Select(h => h.def.label + (h.Part == null ? "" : " on " + h.Part.label) + " " + h.Severity.ToString("0.####") + (h.IsTended ? " tended" : "") + (h.LabelInBrackets == null ? "" : " (" + h.LabelInBrackets + ")")))
    + "], part health [" + string.Join(", ", pawn.RaceProps.body.AllParts.Select(p => p.label + " " + pawn.health.hediffSet.GetPartHealth(p))) + "]";

CompInjectionPack pack = Fresh("8: pack storage");
pack.TryAdd(Make(shooting, 4));
pack.SetTargetCount(shooting, 6);
Console.WriteLine("After 4 shooting: " + Held(pack) + "; CanAccept shooting " + pack.CanAccept(shooting) + ", melee (no target) " + pack.CanAccept(melee) + "; deficit shooting " + pack.GetDeficit(shooting));
// The stack is kept in a variable so its count can be read after TryAdd, showing how many of the 9
// stayed outside.
Thing meleeStack = Make(melee, 9);
pack.TryAdd(meleeStack);
Console.WriteLine("After a melee stack of 9: " + Held(pack) + "; " + meleeStack.stackCount + " left outside; CanAccept shooting " + pack.CanAccept(shooting) + "; allowed defs [" + string.Join(", ", pack.GetAllowedInjectionDefs().Select(d => d.defName)) + "]");

pack = Fresh("2: config dialog");
pack.TryAdd(Make(shooting, 2));
((Command_Action)apparel.GetWornGizmos().First()).ProcessInput();
Find.WindowStack.WindowStackOnGUI();
Console.WriteLine("Dialog: " + string.Join(" | ", Widgets.Drawn));
// Keys are field positions in draw order for the next frame only: TextField counts the fields
// already drawn, so 0 goes to the first and 1 to the second, and each is removed once used.
Widgets.Typed[0] = "3";
Widgets.Typed[1] = "15";
Find.WindowStack.WindowStackOnGUI();
Console.WriteLine("Typed 3 and 15: " + Targets(pack) + "; fields " + string.Join(" ", Widgets.Drawn.Where(d => d.StartsWith('['))));
Widgets.Typed[0] = "";
// The pair presses the first button drawn with this exact label on the next frame; it must match
// the button's translated text, and the click is removed once it fires.
Widgets.Clicks.Add(("EI_UnloadPack".Translate(), 0));
Find.WindowStack.WindowStackOnGUI();
Console.WriteLine("Cleared the first field, clicked unload: " + Targets(pack) + "; " + Held(pack) + "; " + OnMap());
Widgets.Clicks.Add(("Close".Translate(), 0));
Find.WindowStack.WindowStackOnGUI();
Console.WriteLine("Clicked Close: open windows " + Find.WindowStack.Windows.Count);

pack = Fresh("3: inject gizmos");
pack.TryAdd(Make(shooting, 2));
pack.TryAdd(Make(melee, 1));
var gizmos = apparel.GetWornGizmos().Skip(1).Cast<Command_Action>().ToList();
Console.WriteLine("Inject gizmos: " + string.Join(" | ", gizmos.Select(g => g.defaultLabel + ": " + g.defaultDesc)));
gizmos[0].ProcessInput();
Console.WriteLine("Pressed the first: " + Health() + "; " + Held(pack));

pack = Fresh("6: refill from inventory");
pack.SetTargetCount(shooting, 4);
pack.SetTargetCount(melee, 8);
pawn.inventory.innerContainer.TryAdd(Make(shooting, 6));
pawn.inventory.innerContainer.TryAdd(Make(melee, 10));
pack.RefillFromInventory();
Console.WriteLine("Targets shooting 4, melee 8: " + Held(pack) + "; inventory [" + List(pawn.inventory.innerContainer) + "]");

pack = Fresh("9: unload all");
pack.TryAdd(Make(shooting, 3));
pack.TryAdd(Make(melee, 2));
pack.UnloadAll();
Console.WriteLine("Unloaded: " + Held(pack) + "; " + OnMap());

pack = Fresh("10: save and load");
pack.TryAdd(Make(shooting, 3));
pack.SetTargetCount(melee, 5);
string xml = Scribe.SaveToXml<Thing>(apparel);
CompInjectionPack loaded = ((Apparel)Scribe.LoadFromXml<Thing>(xml)).TryGetComp<CompInjectionPack>();
Console.WriteLine("Loaded: " + Held(loaded) + "; " + Targets(loaded));
XElement save = XElement.Parse(xml);
// Removes every element named entries at any depth, so the next load shows what Entries becomes
// when the save lacks it.
save.Descendants("entries").Remove();
loaded = ((Apparel)Scribe.LoadFromXml<Thing>(save.ToString())).TryGetComp<CompInjectionPack>();
Console.WriteLine("Loaded a save without entries: " + (loaded.Entries == null ? "null" : loaded.Entries.Count + " entries"));

pack = Fresh("4: auto reinject");
pack.TryAdd(Make(shooting, 3));
pack.TryAdd(Make(melee, 1));
pack.TryAdd(Make(DefDatabase<ThingDef>.GetNamed("EI_AdaptationInjection"), 2));
Give("EI_SuperiorShootingInjectionHigh", 0.4f);
Give("EI_SuperiorMeleeInjectionHigh", 0.6f);
Give("EI_AdaptationInjectionHigh", 0.2f);
Console.WriteLine("Before: " + Health() + "; " + Held(pack));
// Pawn.Tick runs every hediff, then worn apparel, then the job driver, each over a copy of its
// list so a tick may add or remove entries.
Find.TickManager.DoTicks(60);
Console.WriteLine("After 60 ticks: " + Health() + "; " + Held(pack));

Fresh("5: superior high timer");
Hediff high = Give("EI_SuperiorShootingInjectionHigh", 1f);
Find.TickManager.DoTicks(1);
Console.WriteLine("At full severity: " + Health());
Find.TickManager.DoTicks(180000);
Hediff reloaded = Scribe.LoadFromXml<Hediff>(Scribe.SaveToXml(high));
Console.WriteLine("180000 ticks on: " + Health() + "; saved and loaded: (" + reloaded.LabelInBrackets + ")");
Find.TickManager.DoTicks(180000);
Console.WriteLine("360000 ticks on: " + Health());

pack = Fresh("7: refill work");
pack.TryAdd(Make(melee, 7));
pack.SetTargetCount(shooting, 5);
// From the colonist at (5,5) the stacks lie 1, 2, 4 and about 21 cells away, so the nearest two
// are the forbidden and the reserved ones.
Thing forbidden = GenSpawn.Spawn(Make(shooting, 8), new(6, 0, 5), pawn.Map), reserved = GenSpawn.Spawn(Make(shooting, 8), new(5, 0, 7), pawn.Map);
GenSpawn.Spawn(Make(shooting, 8), new(9, 0, 5), pawn.Map);
GenSpawn.Spawn(Make(shooting, 8), new(20, 0, 20), pawn.Map);
forbidden.SetForbidden(true);
Pawn other = (Pawn)GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Human")), new(0, 0, 0), pawn.Map);
// Once another pawn holds the reservation, CanReserve for the colonist is false, since only the
// holder may reserve a held thing.
other.Reserve(reserved, null);
// The worker is made once per def and cached; ScanForJob checks ShouldSkip, then asks for a job on
// the first candidate that has one.
Job job = ((WorkGiver_Scanner)DefDatabase<WorkGiverDef>.GetNamed("EI_RefillInjectionPack").Worker).ScanForJob(pawn);
Console.WriteLine("Forbidden at (6,5), reserved at (5,7), free at (9,5) and (20,20); job " + job.def.defName + " on the stack at " + job.targetA.Thing.Position + ", count " + job.count);
pawn.jobs.StartJob(job);
// A goto toil moves a cell a tick, so a stack at (9,5) is touched after three moves, at (8,5);
// after the last toil the job ends and the colonist's reservations are released.
Find.TickManager.DoTicks(200);
Console.WriteLine("After the job: colonist at " + pawn.Position + ", job " + (pawn.CurJob?.def.defName ?? "none") + "; " + Held(pack) + "; " + OnMap());

pack = Fresh("11: ice injection");
Give("Cut", 12f, torso);
Give("MissingBodyPart", 1f, leg);
Give("Flu", 0.5f);
pack.TryAdd(Make(DefDatabase<ThingDef>.GetNamed("EI_IceInjection"), 1));
pack.Inject(DefDatabase<ThingDef>.GetNamed("EI_IceInjection"));
Console.WriteLine("Wounded, injected: " + Health());
Find.TickManager.DoTicks(1);
Console.WriteLine("One tick on: " + Health());
Give("Cut", 5f, torso);
// AddHediff merges only when both def and part match, so this torso copy joins an earlier torso
// copy but sits beside one on no part.
Give("EI_IceInjectionHigh", 1f, torso);
Find.TickManager.DoTicks(1);
Console.WriteLine("Wounded again, a second copy, a tick on: " + Health());

pack = Fresh("12: tend all wounds");
Give("Cut", 5f, torso);
Give("Cut", 4f, DefDatabase<BodyDef>.GetNamed("Human").parts[1]);
Give("Flu", 0.5f);
pack.TryAdd(Make(DefDatabase<ThingDef>.GetNamed("EI_TendInjection"), 1));
pack.Inject(DefDatabase<ThingDef>.GetNamed("EI_TendInjection"));
Console.WriteLine("Injected: " + Health());
Console.WriteLine("\nErrors logged: " + Log.Errors.Count);
