/*
 * Shows the severity rounded to whole stacks in the label, so 40.4 reads "40 stacks".
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace VPE_Nexus
{
    public class Hediff_ReflectionNegativa : HediffWithComps
    {
        public override string LabelInBrackets
        {
            get
            {
                return Mathf.RoundToInt(Severity).ToString() + " stacks";
            }
        }
    }
}
