/*
 * Maps a character's left-hand item to a clip variant, and pairs that variant with the axe family
 * of the current weapon to form the clip-set key.
 */
using UnityEngine;
namespace ComboAxe;
internal static class OffHand
{
  // Per off-hand: none -> Free, a torch -> Torch, anything else -> Shield.
  internal static Variant Of(Component c)
  {
    var h = c != null ? c.GetComponent<Humanoid>() : null;
    var vis = h != null ? h.GetVisEquipment() : null;
    // Without equipment or the hash accessor, the variant defaults to Shield.
    if(vis == null || Refs.LeftItemHash is null) return Variant.Shield;
    int hash = Refs.LeftItemHash(vis);
    if(hash == 0) return Variant.Free;
    if(SharedFromHash(hash) is not { } s || s.m_itemType != ItemDrop.ItemData.ItemType.Torch) return Variant.Shield;
    return Variant.Torch;
  }
  internal static SetKey? KeyOf(Humanoid? h)
  {
    if(FamilyItems.FamilyOf(h != null ? h.GetCurrentWeapon() : null) is not { } f) return null;
    return new(f, Of(h!));
  }
  private static ItemDrop.ItemData.SharedData? SharedFromHash(int hash)
  {
    // An unknown hash or a missing item database gives null, so Of falls back to Shield.
    if(hash == 0 || ObjectDB.instance == null) return null;
    return ObjectDB.instance.GetItemPrefab(hash) is { } go ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
  }
}
