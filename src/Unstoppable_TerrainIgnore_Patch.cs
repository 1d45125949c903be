/*
 * Makes Unstoppable holders pay at most one cardinal step per cell. The postfix reads the
 * follower's private pawn and clamps the computed cost to that pawn's TicksPerMoveCardinal.
 */
using Verse;
using Verse.AI;
using RimWorld;
using HarmonyLib;

namespace VPE_Nexus
{
    [HarmonyPatch(typeof(Pawn_PathFollower), "CostToMoveIntoCell", new System.Type[] { typeof(IntVec3) })]
    public static class Unstoppable_TerrainIgnore_Patch
    {
        public static void Postfix(Pawn_PathFollower __instance, ref float __result)
        {
            // Acceso a pawn sin reflexión directa
            Pawn pawn = Traverse.Create(__instance).Field("pawn").GetValue<Pawn>();

            if (pawn?.health?.hediffSet == null)
                return;

            if (UnstoppableCache.BuffDef == null)
                return;

            if (pawn.health.hediffSet.GetFirstHediffOfDef(UnstoppableCache.BuffDef) == null)
                return;

            float cardinalCost = pawn.TicksPerMoveCardinal;

            // Only lowers the cost: with a 13-tick cardinal move, diagonal or slow-terrain costs
            // above 13 drop to 13, while cheaper results stay.
            if (__result > cardinalCost)
            {
                __result = cardinalCost;
            }
        }
    }
}
