/*
 * Plain value type bundling three vectors, a rotation, a length and a method string, with no
 * behavior.
 */
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ComboAxe
{
    public struct WeaponShaftFrame
    {
        public Vector3 butt;
        public Vector3 axis;
        public Vector3 edge;
        public Quaternion rotation;
        public float length;
        public string method;
    }
}
