/*
 * An equatable key pairing a family with its variant. The variant is normalized at construction,
 * so two keys built from equivalent variants compare and hash the same.
 */
namespace ComboAxe;

using System;

/// <summary>The tuning scope of a placed set: a family and its variant, as normalized by Families.VariantFor.</summary>
public readonly struct SetKey : IEquatable<SetKey>
{
    public readonly Family Family;
    public readonly Variant Variant;

    public SetKey(Family family, Variant variant)
    {
        Family = family;
        Variant = Families.VariantFor(family, variant);
    }

    public bool Equals(SetKey o) => Family == o.Family && Variant == o.Variant;
    public override bool Equals(object obj) => obj is SetKey k && Equals(k);
    /// <summary>
    /// Distinct keys hash apart only while variant values stay below 8. ToString prints the variant
    /// only for raiders.
    /// </summary>
    public override int GetHashCode() => (int)Family * 8 + (int)Variant;
    public override string ToString() => Family + (Family == Family.Raider ? "/" + Variant : "");
}
