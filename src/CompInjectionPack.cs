/*
 * Keeps a pack of injection stacks on worn apparel and tops it up to per-injection target counts.
 * Held stacks live in a ThingOwner whose combined item count is capped by the properties'
 * maxStacks. Targets are stored as refill entries, and deficit and space checks drive refills from
 * the wearer's inventory and the colonist work giver. The work giver offers the wearer as its own
 * work thing and picks the nearest reachable stack of an injection still short of its target; the
 * job driver walks there, waits, and moves over only what still fits. Every 60 ticks the comp
 * reinjects superior shooting or melee highs that have fallen below half severity, and the wearer
 * gets gizmos for the config dialog and for injecting each held injection. A one-shot full-heal
 * hediff and an outcome that tends all wounds sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

/// <summary>
/// One saved target per injection def; SetTargetCount removes an entry instead of storing a count
/// of zero or less, so stored targets stay between 1 and 10.
/// </summary>
public class InjectionPackRefillEntry : IExposable
{
    public ThingDef def;
    public int targetCount;

    public void ExposeData()
    {
        Scribe_Defs.Look(ref this.def, "def");
        Scribe_Values.Look(ref this.targetCount, "targetCount", 0);
    }
}

public class CompInjectionPack : ThingComp, IThingHolder
{
    /// <summary>
    /// Holds the actual injection stacks; every count, inject and unload call reads or changes this
    /// owner.
    /// </summary>
    private ThingOwner<Thing> innerContainer;
    /// <summary>
    /// Ordered target list; refill and work-giver loops walk it in this order, so earlier entries
    /// are restocked first.
    /// </summary>
    private List<InjectionPackRefillEntry> entries;

    public CompInjectionPack()
    {
        innerContainer = new ThingOwner<Thing>(this);
        entries = new List<InjectionPackRefillEntry>();
    }

    public CompProperties_InjectionPack Props => (CompProperties_InjectionPack)props;

    /// <summary>
    /// Counts individual items, not stacks: 4 shooting plus 3 melee injections give 7, so maxStacks
    /// 10 leaves a SpaceLeft of 3.
    /// </summary>
    public int TotalStacks
    {
        get
        {
            int total = 0;
            foreach (Thing item in innerContainer)
            {
                total += item.stackCount;
            }

            return total;
        }
    }

    public bool IsFull => TotalStacks >= Props.maxStacks;

    public int SpaceLeft => Props.maxStacks - TotalStacks;

    public Pawn Wearer => (parent as Apparel)?.Wearer;

    public List<InjectionPackRefillEntry> Entries => entries;

    /// <summary>
    /// The null checks in Initialize, PostPostMake and PostExposeData keep both collections usable
    /// after construction, spawning or loading.
    /// </summary>
    public override void Initialize(CompProperties props)
    {
        base.Initialize(props);
        if (innerContainer == null)
        {
            innerContainer = new ThingOwner<Thing>(this);
        }

        if (entries == null)
        {
            entries = new List<InjectionPackRefillEntry>();
        }
    }

    public override void PostExposeData()
    {
        base.PostExposeData();
        Scribe_Deep.Look(ref innerContainer, "innerContainer", this);
        Scribe_Collections.Look(ref entries, "entries", LookMode.Deep);
        // A save without an entries list leaves the field null after loading, which would break
        // every loop over entries, so it is recreated once loading finishes.
        if (Scribe.mode == LoadSaveMode.PostLoadInit && entries == null)
        {
            entries = new List<InjectionPackRefillEntry>();
        }
    }

    public override void PostPostMake()
    {
        base.PostPostMake();
        if (innerContainer == null)
        {
            innerContainer = new ThingOwner<Thing>(this);
        }

        if (entries == null)
        {
            entries = new List<InjectionPackRefillEntry>();
        }
    }

    public override void CompTick()
    {
        base.CompTick();
        if (innerContainer != null)
        {
            // Ticks the held things so they advance while stored in the pack.
            innerContainer.DoTick();
        }

        if (parent == null)
        {
            return;
        }

        Pawn wearer = Wearer;
        if (wearer == null || !wearer.Spawned || wearer.Dead)
        {
            return;
        }

        // Limits the hediff scan to once per 60 ticks, offset per pawn by its hash.
        if (!wearer.IsHashIntervalTick(60))
        {
            return;
        }

        TryAutoInjectSuperior(wearer);
    }

    /// <summary>
    /// For each superior shooting or melee high on the wearer, injects one matching dose when the
    /// high has faded below 0.5 severity and the pack holds that injection; any other hediff, the
    /// adaptation high included, is skipped.
    /// </summary>
    private void TryAutoInjectSuperior(Pawn wearer)
    {
        foreach (Hediff hediff in wearer.health.hediffSet.hediffs)
        {
            HediffDef def = hediff.def;
            ThingDef targetInjectDef = null;
            if (def == EI_DefOf.EI_AdaptationInjectionHigh)
            {
                continue;
            }
            else if (def.defName == "EI_SuperiorShootingInjectionHigh")
            {
                targetInjectDef = EI_DefOf.EI_SuperiorShootingInjection;
            }
            else if (def.defName == "EI_SuperiorMeleeInjectionHigh")
            {
                targetInjectDef = EI_DefOf.EI_SuperiorMeleeInjection;
            }
            else
            {
                continue;
            }

            if (targetInjectDef == null)
            {
                continue;
            }

            // A high at 0.6 is left alone, while one at 0.4 triggers a reinjection on the next
            // check.
            if (hediff.Severity >= 0.5)
            {
                continue;
            }

            Thing thing = null;
            foreach (Thing item in innerContainer)
            {
                if (item.def == targetInjectDef)
                {
                    thing = item;
                    break;
                }
            }

            if (thing == null || thing.stackCount <= 0)
            {
                continue;
            }

            Inject(targetInjectDef);
        }
    }

    /// <summary>
    /// Returns nothing when the pack is not worn; otherwise returns the config button first, then
    /// one inject button per held injection type.
    /// </summary>
    public override IEnumerable<Gizmo> CompGetWornGizmosExtra()
    {
        Pawn wearer = Wearer;
        if (wearer == null)
        {
            yield break;
        }

        yield return new Command_Action
        {
            defaultLabel = "EI_ConfigPack".Translate(),
            defaultDesc = "EI_ConfigPackDesc".Translate(),
            icon = EI_DefOf.EI_InjectionPack.uiIcon,
            action = delegate
            {
                Find.WindowStack.Add(new Dialog_InjectionPackConfig(this));
            }
        };

        // The pack can hold several stacks of one def, so the list ensures each def gets one
        // button, whose label shows the summed count.
        List<ThingDef> distinctDefs = new List<ThingDef>();
        foreach (Thing item in innerContainer)
        {
            if (!distinctDefs.Contains(item.def))
            {
                distinctDefs.Add(item.def);
                yield return CreateInjectGizmo(item.def, wearer);
            }
        }
    }

    /// <summary>
    /// Stores as much of the stack as fits under maxStacks and ignores targets: with 3 free slots
    /// and a stack of 5, three are split off and stored and two stay in the original stack; a stack
    /// of 2 is added whole.
    /// </summary>
    public bool TryAdd(Thing thing)
    {
        int space = SpaceLeft;
        if (space <= 0)
        {
            return false;
        }

        int amountToStore = Mathf.Min(space, thing.stackCount);
        if (amountToStore <= 0)
        {
            return false;
        }

        if (thing.stackCount <= amountToStore)
        {
            return innerContainer.TryAdd(thing);
        }

        Thing toStore = thing.SplitOff(amountToStore);
        return innerContainer.TryAdd(toStore);
    }

    /// <summary>
    /// True only while the pack has room and the def's held count is below a positive target.
    /// </summary>
    public bool CanAccept(ThingDef def)
    {
        if (IsFull)
        {
            return false;
        }

        int target = GetTargetCount(def);
        if (target <= 0)
        {
            return false;
        }

        return innerContainer.TotalStackCountOfDef(def) < target;
    }

    /// <summary>
    /// Target minus held count, never below zero: target 5 with 2 held gives 3; 7 held gives 0; a
    /// def without a target gives 0.
    /// </summary>
    public int GetDeficit(ThingDef def)
    {
        int target = GetTargetCount(def);
        if (target <= 0)
        {
            return 0;
        }

        int current = innerContainer.TotalStackCountOfDef(def);
        return Mathf.Max(0, target - current);
    }

    /// <summary>
    /// Zero means no entry exists for the def, since stored targets are always positive.
    /// </summary>
    public int GetTargetCount(ThingDef def)
    {
        foreach (InjectionPackRefillEntry entry in entries)
        {
            if (entry.def == def)
            {
                return entry.targetCount;
            }
        }

        return 0;
    }

    /// <summary>
    /// Updates or creates the def's entry, removes it when the count is zero or less, and caps
    /// counts at 10, so a request of 15 stores 10.
    /// </summary>
    public void SetTargetCount(ThingDef def, int count)
    {
        foreach (InjectionPackRefillEntry entry in entries)
        {
            if (entry.def == def)
            {
                if (count <= 0)
                {
                    // The method returns right after this removal, so the foreach never continues
                    // over the changed list.
                    entries.Remove(entry);
                }
                else
                {
                    entry.targetCount = Mathf.Clamp(count, 0, 10);
                }

                return;
            }
        }

        if (count > 0)
        {
            entries.Add(new InjectionPackRefillEntry
            {
                def = def,
                targetCount = Mathf.Clamp(count, 0, 10)
            });
        }
    }

    /// <summary>
    /// Defs with a positive target, in entry order; entries with a null def are left out.
    /// </summary>
    public List<ThingDef> GetAllowedInjectionDefs()
    {
        List<ThingDef> result = new List<ThingDef>();
        foreach (InjectionPackRefillEntry entry in entries)
        {
            if (entry.def != null && entry.targetCount > 0)
            {
                result.Add(entry.def);
            }
        }

        return result;
    }

    /// <summary>
    /// Takes one item from the first held stack of the def, applies each of the def's ingestion
    /// outcomes to the wearer with a count of 1, then destroys that item; nothing happens without a
    /// wearer or a matching stack.
    /// </summary>
    public void Inject(ThingDef injectionDef)
    {
        Pawn wearer = Wearer;
        if (wearer == null)
        {
            return;
        }

        Thing stack = null;
        foreach (Thing item in innerContainer)
        {
            if (item.def == injectionDef)
            {
                stack = item;
                break;
            }
        }

        if (stack == null)
        {
            return;
        }

        Thing thing = stack.SplitOff(1);
        if (thing == null)
        {
            return;
        }

        if (injectionDef.ingestible != null && injectionDef.ingestible.outcomeDoers != null)
        {
            foreach (IngestionOutcomeDoer outcomeDoer in injectionDef.ingestible.outcomeDoers)
            {
                // Each outcome is applied separately, so one that throws is logged and the
                // remaining outcomes still run.
                try
                {
                    outcomeDoer.DoIngestionOutcome(wearer, thing, 1);
                }
                catch (Exception ex)
                {
                    Log.Error(string.Format("Error applying ingestion outcome for {0}: {1}", injectionDef.defName, ex));
                }
            }
        }

        thing.Destroy();
    }

    /// <summary>
    /// Moves injections from the wearer's own inventory into the pack, per entry taking the
    /// smallest of deficit, free space and the first matching inventory stack: deficit 4, space 3
    /// and a stack of 2 give 2; it stops once space runs out.
    /// </summary>
    public void RefillFromInventory()
    {
        Pawn wearer = Wearer;
        if (wearer == null || IsFull)
        {
            return;
        }

        foreach (InjectionPackRefillEntry entry in entries)
        {
            ThingDef def = entry.def;
            if (def == null)
            {
                continue;
            }

            int deficit = GetDeficit(def);
            if (deficit <= 0)
            {
                continue;
            }

            int space = SpaceLeft;
            if (space <= 0)
            {
                break;
            }

            int wantToPull = Mathf.Min(deficit, space);
            Thing injection = wearer.inventory?.innerContainer?.FirstOrDefault((Thing t) => t.def == def && t.stackCount > 0);
            if (injection != null)
            {
                int take = Mathf.Min(wantToPull, injection.stackCount);
                if (take > 0)
                {
                    Thing toStore = injection.SplitOff(take);
                    innerContainer.TryAdd(toStore);
                }
            }
        }
    }

    /// <summary>
    /// The IThingHolder members expose the held injections to the game's container and holder
    /// traversal.
    /// </summary>
    public ThingOwner GetDirectlyHeldThings()
    {
        return innerContainer;
    }

    public void GetChildHolders(List<IThingHolder> outChildren)
    {
        ThingOwnerUtility.AppendThingHoldersFromThings(outChildren, GetDirectlyHeldThings());
    }

    /// <summary>
    /// Drops every held stack near the wearer; only works while the wearer is spawned on a map.
    /// </summary>
    public void UnloadAll()
    {
        Pawn wearer = Wearer;
        if (wearer == null || !wearer.Spawned)
        {
            return;
        }

        // Always takes index 0 because each removal shrinks the container until it is empty.
        while (innerContainer.Count > 0)
        {
            Thing thing = innerContainer[0];
            innerContainer.Remove(thing);
            GenPlace.TryPlaceThing(thing, wearer.Position, wearer.Map, ThingPlaceMode.Near, null, null, default, 1);
        }
    }

    public void UnloadDef(ThingDef def)
    {
        Pawn wearer = Wearer;
        if (wearer == null || !wearer.Spawned)
        {
            return;
        }

        // Walks backwards so removing a stack does not shift the indices of stacks not yet
        // checked.
        for (int i = innerContainer.Count - 1; i >= 0; i--)
        {
            if (innerContainer[i].def == def)
            {
                Thing thing = innerContainer[i];
                innerContainer.Remove(thing);
                GenPlace.TryPlaceThing(thing, wearer.Position, wearer.Map, ThingPlaceMode.Near, null, null, default, 1);
            }
        }
    }

    /// <summary>
    /// Builds an inject button labelled with the def's total held count across all its stacks.
    /// </summary>
    private Command_Action CreateInjectGizmo(ThingDef def, Pawn wearer)
    {
        int held = innerContainer.TotalStackCountOfDef(def);
        Texture2D icon;
        // Stack-count graphics change with quantity, so the single-item graphic is used as the
        // icon.
        if (def.graphic is Graphic_StackCount graphicStackCount)
        {
            icon = (Texture2D)graphicStackCount.SubGraphicForStackCount(1, def).MatSingle.mainTexture;
        }
        else
        {
            icon = def.uiIcon;
        }

        return new Command_Action
        {
            defaultLabel = def.LabelCap + " x" + held,
            defaultDesc = "EI_InjectInjectionDesc".Translate(def.LabelCap),
            icon = icon,
            action = delegate
            {
                Inject(def);
            }
        };
    }
}

public class CompProperties_InjectionPack : CompProperties
{
    /// <summary>
    /// Caps the total number of items held, summed across all injection types.
    /// </summary>
    public int maxStacks = 10;

    public CompProperties_InjectionPack()
    {
        compClass = typeof(CompInjectionPack);
    }
}

/// <summary>
/// Modal editor for per-injection targets; it lists every def in the enhancement-injection
/// category, whether held or not, and writes changes straight into the pack as they are typed.
/// </summary>
public class Dialog_InjectionPackConfig : Window
{
    private readonly CompInjectionPack pack;
    private Vector2 scrollPosition;
    /// <summary>
    /// One text buffer per row, indexed to match the cached def list, keeping the typed text
    /// between frames.
    /// </summary>
    private string[] targetBuffers;
    private const float RowHeight = 35f;
    private const float NameCol = 30f;
    private const float NameWidth = 160f;
    private const float HaveWidth = 50f;
    private const float TargetInputWidth = 40f;
    /// <summary>
    /// Static, so the category scan runs once and the list is reused by every dialog afterwards.
    /// </summary>
    private static List<ThingDef> cachedInjectionDefs;

    public Dialog_InjectionPackConfig(CompInjectionPack pack)
    {
        this.pack = pack;
        doCloseX = true;
        forcePause = true;
        closeOnClickedOutside = true;
        absorbInputAroundWindow = true;
        targetBuffers = new string[GetAllInjectionDefs().Count];
        for (int i = 0; i < targetBuffers.Length; i++)
        {
            int target = pack.GetTargetCount(GetAllInjectionDefs()[i]);
            // Defs without a target start as an empty field rather than showing 0.
            targetBuffers[i] = target > 0 ? target.ToString() : "";
        }
    }

    public override Vector2 InitialSize => new Vector2(460f, 420f);

    public override void DoWindowContents(Rect inRect)
    {
        Text.Font = GameFont.Medium;
        Widgets.Label(new Rect(inRect.x, inRect.y, inRect.width, 40f), "EI_ConfigWindowTitle".Translate());
        Text.Font = GameFont.Small;
        float curY = inRect.y + 45f;
        Rect headerRect = new Rect(inRect.x, curY, inRect.width, 25f);
        Widgets.DrawHighlight(headerRect);
        float x = inRect.x + 10f;
        Widgets.Label(new Rect(x, curY, NameWidth, 25f), "EI_ConfigInjection".Translate());
        x += NameWidth;
        Widgets.Label(new Rect(x, curY, HaveWidth, 25f), "EI_ConfigHave".Translate());
        x += 60f;
        Widgets.Label(new Rect(x, curY, 80f, 25f), "EI_ConfigTarget".Translate());
        curY += 28f;
        // Each row is 35 pixels high with 10 pixels of padding, so 6 injection types give a scroll
        // area 220 pixels tall.
        float contentHeight = GetAllInjectionDefs().Count * RowHeight + 10f;
        Rect scrollRect = new Rect(inRect.x, curY, inRect.width - 20f, inRect.height - curY - 50f);
        Rect viewRect = new Rect(0f, 0f, scrollRect.width - 20f, contentHeight);
        Widgets.BeginScrollView(scrollRect, ref scrollPosition, viewRect);
        float rowY = 0f;
        for (int i = 0; i < GetAllInjectionDefs().Count; i++)
        {
            DrawRow(new Rect(0f, rowY, viewRect.width, RowHeight), GetAllInjectionDefs()[i], i);
            rowY += RowHeight;
        }

        Widgets.EndScrollView();
        float y = inRect.height - 35f;
        if (Widgets.ButtonText(new Rect(inRect.width / 2f - 50f, y, 100f, 30f), "Close".Translate()))
        {
            Close();
        }
    }

    /// <summary>
    /// Draws the icon, name, held count, target field and an unload button, and applies the field's
    /// value to the pack every time the row is drawn.
    /// </summary>
    private void DrawRow(Rect rect, ThingDef def, int index)
    {
        int held = pack.GetDirectlyHeldThings().TotalStackCountOfDef(def);
        float x = rect.x + 10f;
        Rect iconRect = new Rect(x, rect.y + 6f, 22f, 22f);
        if (def.uiIcon != null)
        {
            Widgets.DrawTextureFitted(iconRect, def.uiIcon, 1f);
        }

        x += NameCol;
        Widgets.Label(new Rect(x, rect.y + 6f, 130f, 29f), def.LabelCap);
        x += 130f;
        GUI.contentColor = held > 0 ? Color.white : Color.gray;
        Widgets.Label(new Rect(x, rect.y + 6f, HaveWidth, 29f), held.ToString());
        GUI.contentColor = Color.white;
        x += 60f;
        Rect inputRect = new Rect(x, rect.y + 5f, TargetInputWidth, 25f);
        targetBuffers[index] = Widgets.TextField(inputRect, targetBuffers[index]);
        string text = targetBuffers[index].Trim();
        // A number is clamped to 0 to 10 before being stored, and 0 removes the target; typing 15
        // stores 10 although the field still shows 15.
        if (int.TryParse(text, out int result))
        {
            pack.SetTargetCount(def, Mathf.Clamp(result, 0, 10));
        }
        else if (string.IsNullOrEmpty(text))
        {
            pack.SetTargetCount(def, 0);
        }

        // The unload button appears only when at least one of this injection is held.
        if (held > 0)
        {
            Rect unloadRect = new Rect(rect.xMax - 105f, rect.y + 4f, 95f, 27f);
            if (Widgets.ButtonText(unloadRect, "EI_UnloadPack".Translate()))
            {
                pack.UnloadDef(def);
            }
        }
    }

    /// <summary>
    /// Collects every ThingDef listed in the enhancement-injection category, in database order.
    /// </summary>
    private static List<ThingDef> GetAllInjectionDefs()
    {
        if (cachedInjectionDefs == null)
        {
            cachedInjectionDefs = new List<ThingDef>();
            foreach (ThingDef def in DefDatabase<ThingDef>.AllDefsListForReading)
            {
                if (def.thingCategories != null && def.thingCategories.Contains(EI_DefOf.EnhancementInjections))
                {
                    cachedInjectionDefs.Add(def);
                }
            }
        }

        return cachedInjectionDefs;
    }
}

/// <summary>
/// Heals the pawn once, on the first tick it is spawned with this hediff.
/// </summary>
public class Hediff_IceInjectionHigh : HediffWithComps
{
    private bool healed;

    public override void Tick()
    {
        base.Tick();
        if (!healed && pawn != null && pawn.Spawned)
        {
            healed = true;
            HealAllWounds();
        }
    }

    public override void ExposeData()
    {
        base.ExposeData();
        Scribe_Values.Look(ref healed, "healed", false);
    }

    private void HealAllWounds()
    {
        // Only the first hediff of this def on the pawn does the healing, so a second copy does
        // not repeat it.
        Hediff firstHediffOfDef = pawn.health.hediffSet.GetFirstHediffOfDef(def);
        if (firstHediffOfDef == null || firstHediffOfDef != this)
        {
            return;
        }

        // Iterates over a copy because removing hediffs changes the live list.
        foreach (Hediff item in pawn.health.hediffSet.hediffs.ToList())
        {
            // Leaves this hediff, non-harmful hediffs and missing-part records untouched; missing
            // parts are restored in the next loop.
            if (item == this || !item.def.isBad || item.def == HediffDefOf.MissingBodyPart)
            {
                continue;
            }

            // Injuries and other missing-part hediffs are removed, while every other harmful
            // hediff is kept at zero severity.
            if (item is Hediff_Injury || item is Hediff_MissingPart)
            {
                pawn.health.RemoveHediff(item);
            }
            else
            {
                item.Severity = 0f;
            }
        }

        // Restores each part with no health left or with a missing-part record.
        foreach (BodyPartRecord part in pawn.RaceProps.body.AllParts)
        {
            if (pawn.health.hediffSet.GetPartHealth(part) <= 0f || pawn.health.hediffSet.hediffs.Any((Hediff h) => h.def == HediffDefOf.MissingBodyPart && h.Part == part))
            {
                pawn.health.RestorePart(part);
            }
        }
    }
}

public class IngestionOutcomeDoer_TendAllWounds : IngestionOutcomeDoer
{
    /// <summary>
    /// Tends every tendable injury with quality 1 and maximum quality 1.
    /// </summary>
    protected override void DoIngestionOutcomeSpecial(Pawn pawn, Thing ingested, int count)
    {
        foreach (Hediff hediff in pawn.health.hediffSet.hediffs)
        {
            if (hediff is Hediff_Injury && hediff.def.tendable)
            {
                hediff.Tended(1f, 1f);
            }
        }
    }
}

/// <summary>
/// Walks to a reserved injection stack, waits 100 ticks with a progress bar, then moves what still
/// fits into the pawn's worn pack.
/// </summary>
public class JobDriver_RefillInjectionPack : JobDriver
{
    private Thing Item => job.GetTarget(TargetIndex.A).Thing;

    public override bool TryMakePreToilReservations(bool errorOnFailed)
    {
        return pawn.Reserve(Item, job, 1, -1, null, errorOnFailed);
    }

    protected override IEnumerable<Toil> MakeNewToils()
    {
        // The job fails if someone else is physically interacting with the stack.
        yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.ClosestTouch).FailOnSomeonePhysicallyInteracting(TargetIndex.A);
        yield return Toils_General.WaitWith(TargetIndex.A, 100, useProgressBar: true, maintainPosture: false, maintainSleep: false, TargetIndex.None, PathEndMode.Touch);
        Toil deposit = ToilMaker.MakeToil("MakeNewToils");
        deposit.initAction = delegate
        {
            // Uses the first worn apparel that has an injection pack.
            CompInjectionPack compInjectionPack = pawn.apparel?.WornApparel.FirstOrDefault((Apparel a) => a.HasComp<CompInjectionPack>())?.TryGetComp<CompInjectionPack>();
            if (compInjectionPack != null && TargetThingA != null)
            {
                // Deficit and space are checked again here because the pack may have changed
                // during the walk and the wait.
                int deficit = compInjectionPack.GetDeficit(TargetThingA.def);
                if (deficit <= 0)
                {
                    return;
                }

                // A stack of 8 with a deficit of 5 and 3 free slots moves 3.
                int amount = Mathf.Min(TargetThingA.stackCount, deficit, compInjectionPack.SpaceLeft);
                if (amount > 0)
                {
                    Thing thing = TargetThingA.SplitOff(amount);
                    if (thing != null)
                    {
                        compInjectionPack.TryAdd(thing);
                    }
                }
            }
        };
        deposit.defaultCompleteMode = ToilCompleteMode.Instant;
        yield return deposit;
    }
}

public class WorkGiver_RefillInjectionPack : WorkGiver_Scanner
{
    /// <summary>
    /// No thing request: the work giver only considers the things returned by
    /// PotentialWorkThingsGlobal, which is the wearer alone.
    /// </summary>
    public override ThingRequest PotentialWorkThingRequest => ThingRequest.ForUndefined();

    public override IEnumerable<Thing> PotentialWorkThingsGlobal(Pawn pawn)
    {
        if (GetInjectionPack(pawn) != null)
        {
            yield return pawn;
        }
    }

    /// <summary>
    /// Skips when the pawn wears no pack, the pack is full, or no entry falls short of its target.
    /// </summary>
    public override bool ShouldSkip(Pawn pawn, bool forced = false)
    {
        CompInjectionPack pack = GetInjectionPack(pawn);
        if (pack == null || pack.IsFull)
        {
            return true;
        }

        return !pack.Entries.Any((entry) => entry.def != null && entry.targetCount > 0 && pack.GetDeficit(entry.def) > 0);
    }

    /// <summary>
    /// Accepts only the pawn itself, and only if some entry with a deficit has a reachable,
    /// unforbidden and reservable stack on the map.
    /// </summary>
    public override bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false)
    {
        if (t != pawn)
        {
            return false;
        }

        CompInjectionPack pack = GetInjectionPack(pawn);
        if (pack == null || pack.IsFull)
        {
            return false;
        }

        foreach (InjectionPackRefillEntry entry in pack.Entries)
        {
            if (entry.def == null || entry.targetCount <= 0)
            {
                continue;
            }

            int deficit = pack.GetDeficit(entry.def);
            if (deficit <= 0)
            {
                continue;
            }

            // Searches only this def's things on the map and returns the nearest one within 9999
            // cells that passes the forbid and reservation checks.
            Thing closestThing = GenClosest.ClosestThing_Global_Reachable(pawn.Position, pawn.Map, pawn.Map.listerThings.ThingsOfDef(entry.def), PathEndMode.ClosestTouch, TraverseParms.For(pawn, Danger.Deadly), 9999f, (Thing candidate) => !candidate.IsForbidden(pawn) && pawn.CanReserve(candidate, 1, -1, null, ignoreOtherReservations: false));
            if (closestThing != null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Repeats the HasJobOnThing search in entry order and creates the refill job for the first
    /// entry that finds a stack.
    /// </summary>
    public override Job JobOnThing(Pawn pawn, Thing t, bool forced = false)
    {
        if (t != pawn)
        {
            return null;
        }

        CompInjectionPack pack = GetInjectionPack(pawn);
        if (pack == null || pack.IsFull)
        {
            return null;
        }

        foreach (InjectionPackRefillEntry entry in pack.Entries)
        {
            if (entry.def == null || entry.targetCount <= 0)
            {
                continue;
            }

            int deficit = pack.GetDeficit(entry.def);
            if (deficit <= 0)
            {
                continue;
            }

            Thing closestThing = GenClosest.ClosestThing_Global_Reachable(pawn.Position, pawn.Map, pawn.Map.listerThings.ThingsOfDef(entry.def), PathEndMode.ClosestTouch, TraverseParms.For(pawn, Danger.Deadly), 9999f, (Thing candidate) => !candidate.IsForbidden(pawn) && pawn.CanReserve(candidate, 1, -1, null, ignoreOtherReservations: false));
            if (closestThing != null)
            {
                Job job = JobMaker.MakeJob(EI_DefOf.EI_RefillInjectionPack);
                job.targetA = closestThing;
                // A deficit of 3 and a stack of 10 set the job count to 3; the deposit step
                // calculates the real amount again.
                job.count = Mathf.Min(deficit, closestThing.stackCount);
                return job;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the pack of the first worn apparel that has one, or null when the pawn has no
    /// apparel tracker.
    /// </summary>
    private static CompInjectionPack GetInjectionPack(Pawn pawn)
    {
        if (pawn.apparel == null)
        {
            return null;
        }

        foreach (Apparel item in pawn.apparel.WornApparel)
        {
            CompInjectionPack compInjectionPack = item.TryGetComp<CompInjectionPack>();
            if (compInjectionPack != null)
            {
                return compInjectionPack;
            }
        }

        return null;
    }
}
