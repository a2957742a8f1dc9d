using System;
using HarmonyLib;
using UnityEngine;

namespace ComboAxe
{
    /// <summary>The two weapon families: axes (Raider) and battleaxes (Exec).</summary>
    public enum Family { Raider, Exec }

    /// <summary>Combo moves: light (L), special (S) and heavy (H), three each.</summary>
    public enum Move { None, L1, L2, L3, S1, S2, S3, H1, H2, H3 }

    /// <summary>Identifies one clip set: a weapon family, and for axes the off-hand variant - for battleaxes
    /// always the default variant.</summary>
    public readonly struct SetKey : IEquatable<SetKey>
    {
        public readonly Family Family;
        public readonly Variant Variant;

        public SetKey(Family family, Variant variant)
        {
            Family = family;
            // Battleaxes ignore the variant, so two battleaxe keys built with different variants
            // are still equal and share one clip set.
            Variant = family == Family.Raider ? variant : default(Variant);
        }

        public bool Equals(SetKey o) { return Family == o.Family && Variant == o.Variant; }
        public override bool Equals(object obj) { return obj is SetKey && Equals((SetKey)obj); }
        /// <summary>
        /// Multiplying by 8 keeps keys distinct as long as Variant has fewer than 8 values.
        /// </summary>
        public override int GetHashCode() { return ((int)Family * 8) + (int)Variant; }
        public override string ToString() { return Family + (Family == Family.Raider ? "/" + Variant : ""); }
    }
}
