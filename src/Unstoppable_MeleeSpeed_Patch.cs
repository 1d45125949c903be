/*
 * Speeds up melee for Unstoppable holders by dividing their unfinalized MeleeCooldownFactor. The
 * postfix runs for every stat request, so it returns early unless the worker's private stat field
 * is the cooldown stat and the request is a pawn holding the buff.
 */
using RimWorld;
using HarmonyLib;
using Verse;
using UnityEngine;

namespace VPE_Nexus
{
    [HarmonyPatch(typeof(StatWorker), "GetValueUnfinalized")]
    public static class Unstoppable_MeleeSpeed_Patch
    {
        public static void Postfix(StatWorker __instance, StatRequest req, ref float __result)
        {
            if (UnstoppableCache.MeleeCooldownDef == null)
                return;

            // Traverse en lugar de reflexión directa
            if (Traverse.Create(__instance).Field("stat").GetValue<StatDef>() != UnstoppableCache.MeleeCooldownDef)
                return;

            if (!(req.Thing is Pawn pawn))
                return;

            if (pawn.health?.hediffSet == null)
                return;

            if (UnstoppableCache.BuffDef == null)
                return;

            if (pawn.health.hediffSet.GetFirstHediffOfDef(UnstoppableCache.BuffDef) == null)
                return;

            float psychicSensitivity = pawn.GetStatValue(StatDefOf.PsychicSensitivity);

            float minBonus = 1f;
            float maxBonus = 3f;

            // Sensitivity, clamped to 0–1, maps to a bonus of 1–3, and the factor is then divided
            // by 1 + bonus. So 100% sensitivity gives 1/4, 50% gives 1/3 and 0% gives 1/2, while
            // anything above 100% stays at 1/4.
            float bonus = Mathf.Lerp(minBonus, maxBonus, Mathf.Clamp01(psychicSensitivity));

            float divisor = 1f + bonus;

            __result = __result * (1f / divisor);
        }
    }
}
