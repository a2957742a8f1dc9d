// Stand-in of the game's network objects: ZDOID, ZDO (floats by key), ZNetView (an owner flag, a ZDO, and
// RPCs delivered to every view of the same ZDO in this process: the owner's copy and remote copies) and
// ZSyncAnimation (animator triggers sent as RPCs, parameters synced each fixed step).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID;
    public uint ID;

    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    private static uint nextId;
    private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
    internal readonly List<ZNetView> Views = new List<ZNetView>();

    public ZDOID m_uid = new ZDOID(1L, ++nextId);

    public float GetFloat(int hash, float defaultValue = 0f) => floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public void Set(int hash, float value) => floats[hash] = value;
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    private readonly Dictionary<string, Action<long, object[]>> rpcs = new Dictionary<string, Action<long, object[]>>();
    private ZDO m_zdo;
    private bool m_owner = true;

    private void Awake()
    {
        m_zdo ??= new ZDO();
        m_zdo.Views.Add(this);
    }

    private void OnDestroy() => m_zdo?.Views.Remove(this);

    /// <summary>Stand-in only: makes this view a remote copy of owner's object (same ZDO, not the owner).</summary>
    public void ShareWith(ZNetView owner)
    {
        m_zdo?.Views.Remove(this);
        m_zdo = owner.GetZDO();
        m_zdo.Views.Add(this);
        m_owner = false;
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_owner;
    public ZDO GetZDO() => m_zdo;

    public void Register<T>(string name, Action<long, T> handler) => rpcs[name] = (sender, args) => handler(sender, (T)args[0]);

    /// <summary>Runs the RPC on every view of this ZDO: the owner's and each remote copy.</summary>
    public void InvokeRPC(long target, string name, params object[] args)
    {
        foreach (var view in m_zdo.Views.ToArray())
            if (view.rpcs.TryGetValue(name, out var handler)) handler(1L, args);
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    private static readonly int SpeedKey = "anim_speed".GetStableHashCode();
    private Animator m_animator;
    private ZNetView m_nview;

    private void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<string>("SetTrigger", RPC_SetTrigger);
    }

    private void FixedUpdate()
    {
        if (m_nview.IsValid()) SyncParameters();
    }

    /// <summary>The owner writes its animator's speed to the ZDO; the other copies take it from there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SyncParameters()
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(SpeedKey, m_animator.speed);
        else m_animator.speed = m_nview.GetZDO().GetFloat(SpeedKey, 1f);
    }

    public void SetTrigger(string name) => m_nview.InvokeRPC(ZNetView.Everybody, "SetTrigger", name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetTrigger(long sender, string name) => m_animator.SetTrigger(name);

    public void SetSpeed(float speed) => m_animator.speed = speed;
}
