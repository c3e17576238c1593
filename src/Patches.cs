using System;
using HarmonyLib;

namespace Sedimented;

[HarmonyPatch]
internal static class Patches
{
    // Before the game fills the spawn queues, and ahead of other prefixes.
    [HarmonyPatch(typeof(EnemyDirector), "Awake"), HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void BuildBeforeDirector(EnemyDirector __instance)
    {
        // An exception escaping this prefix would break the director's Awake, so it is logged and
        // swallowed.
        try
        {
            SedimentedBuilder.BuildAndRegister(__instance);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("failed to build the Sedimented: " + e);
        }
    }

    // Noise: toggling, shooting, swinging and arming items are reported to the Sedimented.
    [HarmonyPatch(typeof(ItemToggle), "ToggleItemLogic"), HarmonyPostfix]
    private static void ItemToggled(ItemToggle __instance, bool toggle, int player)
    {
        // Only switching an item on counts as noise.
        if (toggle)
            SedimentedAI.ReportUse(__instance.transform.position, player);
    }

    [HarmonyPatch(typeof(ItemGun), "ShootRPC"), HarmonyPostfix]
    private static void GunFired(ItemGun __instance)
    {
        // -1 stands in for a player index where none is known.
        SedimentedAI.ReportUse(__instance.transform.position, -1);
    }

    [HarmonyPatch(typeof(ItemMelee), "SwingHit"), HarmonyPostfix]
    private static void MeleeSwung(ItemMelee __instance)
    {
        SedimentedAI.ReportUse(__instance.transform.position, -1);
    }

    [HarmonyPatch(typeof(ItemGrenade), "TickStartRPC"), HarmonyPostfix]
    private static void GrenadeArmed(ItemGrenade __instance)
    {
        SedimentedAI.ReportUse(__instance.transform.position, -1);
    }

    // Guaranteed spawn, if asked for.
    [HarmonyPatch(typeof(EnemyDirector), "AmountSetup"), HarmonyPostfix]
    private static void ForceSpawn(EnemyDirector __instance)
    {
        // Setup is null if building failed, and then nothing is forced.
        if (!Plugin.AlwaysSpawn.Value || SedimentedBuilder.Setup == null)
            return;
        var list = __instance.enemyList;
        int index = __instance.enemyListIndex;
        // An index inside the list means that entry is queued next, so it is overwritten; past the
        // end, the append needs totalAmount raised to match.
        if (index < list.Count)
            list[index] = SedimentedBuilder.Setup;     // already queued: replace that entry
        else
        {
            list.Add(SedimentedBuilder.Setup);         // append and keep the counters right
            __instance.totalAmount++;
        }
    }
}
