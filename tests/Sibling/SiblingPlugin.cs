// A stand-in sibling plug-in under Combo Spear's GUID; it does nothing but load.
using BepInEx;

[BepInPlugin("ixtavio.combospear", "Combo Spear", "1.0.0")]
public class SiblingPlugin : BaseUnityPlugin
{
}
