using UnityEngine;

namespace ComboAxe
{
    internal static class OffHand
    {
        // Empty left hand -> Free, a torch -> Torch, anything else (or unknown) -> Shield.
        internal static Variant Of(Component c)
        {
            var h = c != null ? c.GetComponent<Humanoid>() : null;
            var vis = h != null ? h.GetVisEquipment() : null;
            if (vis == null || Refs.LeftItemHash == null) return Variant.Shield;
            int hash = Refs.LeftItemHash(vis);
            // A hash of 0 means nothing is held in the left hand.
            if (hash == 0) return Variant.Free;
            var shared = SharedFromHash(hash);
            return shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Torch ? Variant.Torch : Variant.Shield;
        }

        internal static SetKey? KeyOf(Humanoid h)
        {
            var fam = FamilyItems.FamilyOf(h != null ? h.GetCurrentWeapon() : null);
            // Null when the current weapon is in no combo family.
            return fam != null ? new SetKey(fam.Value, Of(h)) : (SetKey?)null;
        }

        static ItemDrop.ItemData.SharedData SharedFromHash(int hash)
        {
            if (hash == 0 || ObjectDB.instance == null) return null;
            var pre = ObjectDB.instance.GetItemPrefab(hash);
            return pre != null ? pre.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
        }
    }
}
