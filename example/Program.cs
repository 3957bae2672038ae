using System;
using System.Linq;
using Verse;
using RimWorld;

Host.Start(typeof(CompInjectionPack).Assembly);
Console.WriteLine("Defs: " + DefDatabase<ThingDef>.AllDefsListForReading.Count + " ThingDefs, " + DefDatabase<HediffDef>.AllDefsListForReading.Count + " HediffDefs");
foreach (var f in typeof(EI_DefOf).GetFields()) Console.WriteLine("EI_DefOf." + f.Name + " = " + ((Def)f.GetValue(null))?.defName);
Console.WriteLine("Startup classes run: " + string.Join(", ", Host.StartupClassesRun));
