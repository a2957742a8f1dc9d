using System;
using HarmonyLib;
using UnityEngine;

namespace ComboAxe
{
    /// <summary>The three weapon families: axes (Raider), battleaxes (Exec) and dual axes (Dual).</summary>
    public enum Family { Raider, Exec, Dual }
}
