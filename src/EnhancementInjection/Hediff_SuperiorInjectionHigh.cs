/*
 * Limits a superior injection high at full severity to 360000 ticks and shows the remaining hours
 * in its label; the timer's start tick is saved with the game. A startup class applies all Harmony
 * patches in the assembly.
 */
using Verse;
using Verse.AI;
using RimWorld;

namespace EnhancementInjection
{
    public class Hediff_SuperiorInjectionHigh : HediffWithComps
    {
        private int buffStartTick = -1;
        private const int DurationTicks = 360000;
        private const float MinSeverity = 0.0001f;

        public override string LabelInBrackets
        {
            get
            {
                if (Severity >= 1.0 && buffStartTick >= 0)
                {
                    // At 2500 ticks per hour, 90000 ticks remaining appear as "36.0h".
                    int remaining = DurationTicks - (Find.TickManager.TicksGame - buffStartTick);
                    if (remaining > 0)
                    {
                        return (remaining / 2500f).ToString("F1") + "h";
                    }
                }
                return base.LabelInBrackets;
            }
        }

        public override void Tick()
        {
            base.Tick();
            if (Severity >= 1.0)
            {
                if (buffStartTick < 0)
                {
                    // Starts the timer on the first tick at full severity.
                    buffStartTick = Find.TickManager.TicksGame;
                }
                if (Find.TickManager.TicksGame - buffStartTick >= DurationTicks)
                {
                    // Dropping severity to this minimum ends the full buff and stops the timer.
                    Severity = MinSeverity;
                }
            }
            else
            {
                // Any drop below full severity resets the timer, so a later full dose starts a new
                // 360000-tick period.
                buffStartTick = -1;
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref buffStartTick, "buffStartTick", -1);
        }
    }

    [StaticConstructorOnStartup]
    public static class PatchMain
    {
        static PatchMain()
        {
            var harmony = new HarmonyLib.Harmony("EI_Patch");
            harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());
        }
    }
}
