/*
 * Gives the decoy its duplicate look: while DrawOverlay is on, Patch_DamagedMat swaps the owner's
 * body material for a tinted copy, made once per base material and cached.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VPE_Nexus
{
    public static class NamelessDecoyOverlayUtility
    {
        /// <summary>
        /// On only while NamelessDecoy.DrawAt renders its owner.
        /// </summary>
        public static bool DrawOverlay;

        private static readonly Dictionary<Material, Material> duplicates = new Dictionary<Material, Material>();

        public static Material GetDuplicateMat(Material baseMat)
        {
            if (baseMat == null)
                return null;
            if (!duplicates.TryGetValue(baseMat, out Material duplicate))
            {
                duplicate = new Material(baseMat) { color = new Color(0.55f, 0.1f, 0.1f, 0.6f) };
                duplicates[baseMat] = duplicate;
            }
            return duplicate;
        }
    }
}
