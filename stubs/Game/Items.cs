// Stand-in of the game's items: ItemDrop with its item and shared data, the skill types, and ObjectDB
// (the item table, found by each prefab name's stable hash).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Holds imitation item data (each item's shared record carries its type, skill, damages and two
/// attacks) and an item table that ObjectDB rebuilds on Awake and on CopyOtherDB, keyed by the
/// stable hash of each prefab's name; a lookup by name hashes the name the same way.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every machine and run (FNV-1a over the characters).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261u;
            foreach (char c in str) { h ^= c; h *= 16777619u; }
            return (int)h;
        }
    }
}

public class Skills
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, Unarmed = 11, Pickaxes = 12, WoodCutting = 13 }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    private void Awake() => m_itemData.m_dropPrefab = gameObject;

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, OneHandedWeapon = 3, Bow = 4, Shield = 5, TwoHandedWeapon = 14, Torch = 15, Tool = 19 }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon
            || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Torch;
        public bool IsTwoHanded() => m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.Bow;
        public bool HavePrimaryAttack() => m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);
        public bool HaveSecondaryAttack() => m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public HitData.DamageTypes m_damages;
            public bool m_tamedOnly;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    /// <summary>Takes over another database's items (the game fills its table this way on a copy).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items) if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var item) ? item : null;
    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
}
