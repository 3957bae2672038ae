using RimWorld;
using Verse;

/// <summary>
/// The defs the code reads by name, filled from the mod's Defs at start-up.
/// </summary>
[DefOf]
public static class EI_DefOf
{
    public static HediffDef EI_AdaptationInjectionHigh;
    public static ThingDef EI_SuperiorShootingInjection;
    public static ThingDef EI_SuperiorMeleeInjection;
    public static ThingDef EI_InjectionPack;
    public static ThingCategoryDef EnhancementInjections;
    public static JobDef EI_RefillInjectionPack;
}
