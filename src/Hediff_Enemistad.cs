/*
 * Shows the severity rounded to whole stacks in the label, so 12.6 reads "13 stacks".
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace VPE_Nexus
{
    public class Hediff_Enemistad : HediffWithComps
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
