/*
 * Holds a fleck definition that the game fills by matching field name.
 */
using RimWorld;
using Verse;

namespace VPE_Nexus
{
    [DefOf]
    public static class VPE_FleckDefOf
    {
        public static FleckDef VPE_EnigmaBlackHoleFleck;
    }
}
