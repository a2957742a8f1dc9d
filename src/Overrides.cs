/*
 * Declares two enums: Variant with three cases and Press with two.
 */
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ComboAxe
{
    public enum Variant
    {
        Shield, Free, Torch
    }
    public enum Press
    {
        Primary, Special
    }
}
