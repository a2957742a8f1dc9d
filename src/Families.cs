/*
 * Maps axe items and their combo moves to names. Detect picks a family from an item's skill, hand
 * count and attack animation. The name builders turn a family plus a Move into attack names,
 * animation triggers and clip names, and ParseTrigger reverses them. Two tables pair each move
 * with a host trigger, host clip and status note: Hosts serves Raider and Exec, and DualHosts
 * serves Dual alone. The lookups index both tables by the move's number minus one, so row order
 * must follow the Moves array. Damage and AimBends give per-move values and hand Dual moves to
 * DualMoves.
 */
using System;

namespace ComboAxe
{
    public static class Families
    {
        /// <summary>
        /// Shared start of every family attack name; ParseTrigger rejects any trigger not starting
        /// with it before trying each family.
        /// </summary>
        public const string Prefix = "comboaxe_";
        public const string RaiderAttack = "swing_axe";
        public const string ExecAttack = "battleaxe_attack";
        public const string DualAttack = "dualaxes";
        /// <summary>
        /// Chain length forced onto Dual items by FamilyItems.Apply; other families are only warned
        /// about when theirs differs.
        /// </summary>
        public const int ChainLevels = 3;
        public const float LastChainBonus = 1f;

        /// <summary>
        /// Returns a family only for Axes-skill items whose vanilla attack animation matches the
        /// hand count. One-handed with swing_axe gives Raider, two-handed with battleaxe_attack
        /// gives Exec, and two-handed with dualaxes gives Dual. Anything else, a null attack
        /// included, gives null.
        /// </summary>
        public static Family? Detect(bool axesSkill, bool oneHanded, bool twoHanded, string attack)
        {
            if (!axesSkill) return null;
            if (oneHanded && attack == RaiderAttack) return Family.Raider;
            if (twoHanded && attack == ExecAttack) return Family.Exec;
            if (twoHanded && attack == DualAttack) return Family.Dual;
            return null;
        }

        /// <summary>
        /// Appends the family's short name to Prefix, e.g. Exec gives "comboaxe_exec"; an undefined
        /// enum value throws.
        /// </summary>
        public static string AttackName(Family f)
        {
            switch (f)
            {
                case Family.Raider:
                    return Prefix + "raider";
                case Family.Exec:
                    return Prefix + "exec";
                case Family.Dual:
                    return Prefix + "dual";
                default:
                    throw new ArgumentOutOfRangeException(nameof(f), f, null);
            }
        }

        /// <summary>
        /// Builds the trigger for an S or H move as the attack name plus _s or _h and the move's
        /// place in its group of three, e.g. Exec with S2 gives "comboaxe_exec_s2". Light moves and
        /// None give null.
        /// </summary>
        public static string SpecialTrigger(Family f, Move m)
        {
            switch (m)
            {
                case Move.S1: case Move.S2: case Move.S3:
                    return AttackName(f) + "_s" + ((int)m - (int)Move.S1 + 1);
                case Move.H1: case Move.H2: case Move.H3:
                    return AttackName(f) + "_h" + ((int)m - (int)Move.H1 + 1);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Light moves use a bare digit after the attack name ("comboaxe_raider0" is Raider L1),
        /// and S and H moves use SpecialTrigger's form. On failure family stays Raider and move
        /// stays None, so callers must check the return value.
        /// </summary>
        public static bool ParseTrigger(string trigger, out Family family, out Move move)
        {
            family = Family.Raider;
            move = Move.None;
            if (trigger == null || !trigger.StartsWith(Prefix, StringComparison.Ordinal)) return false;
            // No family attack name is a prefix of another, so at most one family reaches the
            // switch and an unknown suffix can return false at once.
            foreach (Family f in All)
            {
                string prefix = AttackName(f);
                if (!trigger.StartsWith(prefix, StringComparison.Ordinal)) continue;
                switch (trigger.Substring(prefix.Length))
                {
                    case "0": move = Move.L1; break;
                    case "1": move = Move.L2; break;
                    case "2": move = Move.L3; break;
                    case "_s1": move = Move.S1; break;
                    case "_s2": move = Move.S2; break;
                    case "_s3": move = Move.S3; break;
                    case "_h1": move = Move.H1; break;
                    case "_h2": move = Move.H2; break;
                    case "_h3": move = Move.H3; break;
                    default: return false;
                }
                family = f;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only Torch and Free add a suffix; every other variant, Shield included, adds nothing.
        /// </summary>
        public static string Suffix(Variant v)
        {
            switch (v)
            {
                case Variant.Torch: return "_Torch";
                case Variant.Free: return "_Free";
                default: return "";
            }
        }

        /// <summary>
        /// Only Raider keeps the requested variant; Exec and Dual always resolve to Shield.
        /// </summary>
        public static Variant VariantFor(Family f, Variant v)
        {
            switch (f)
            {
                case Family.Raider:
                    return v;
                case Family.Exec:
                    return Variant.Shield;
                case Family.Dual:
                    return Variant.Shield;
                default:
                    throw new ArgumentOutOfRangeException(nameof(f), f, null);
            }
        }

        /// <summary>
        /// Joins the family tag, the move's enum name and, for Raider only, the variant suffix.
        /// Raider, S1, Torch gives "RaiderS1_Torch" and Exec, H2 gives "ExecH2"; Exec and Dual
        /// ignore the variant.
        /// </summary>
        public static string ClipName(Family f, Move m, Variant v = Variant.Shield)
        {
            switch (f)
            {
                case Family.Raider:
                    return "Raider" + m + Suffix(v);
                case Family.Exec:
                    return "Exec" + m;
                case Family.Dual:
                    return "Dual" + m;
                default:
                    throw new ArgumentOutOfRangeException(nameof(f), f, null);
            }
        }

        /// <summary>
        /// These read one column of Hosts at row (int)m - 1, so each move's number must equal its
        /// place in Moves counted from 1; None returns null.
        /// </summary>
        public static string HostTrigger(Move m)
        {
            return m == Move.None ? null : Hosts[(int)m - 1, 0];
        }

        public static string HostClip(Move m)
        {
            return m == Move.None ? null : Hosts[(int)m - 1, 1];
        }

        public static string HostStatus(Move m)
        {
            return m == Move.None ? null : Hosts[(int)m - 1, 2];
        }

        /// <summary>
        /// Dual reads its own DualHosts table; Raider and Exec fall through to the shared Hosts
        /// table.
        /// </summary>
        public static string HostTrigger(Family f, Move m)
        {
            if (m == Move.None) return null;
            return f == Family.Dual ? DualHosts[(int)m - 1, 0] : HostTrigger(m);
        }

        public static string HostClip(Family f, Move m)
        {
            if (m == Move.None) return null;
            return f == Family.Dual ? DualHosts[(int)m - 1, 1] : HostClip(m);
        }

        public static string HostStatus(Family f, Move m)
        {
            if (m == Move.None) return null;
            return f == Family.Dual ? DualHosts[(int)m - 1, 2] : HostStatus(m);
        }

        /// <summary>
        /// Exit value per Dual host row: 0.9 for the three S rows and 1 for the rest, e.g. S2 gives
        /// 0.9; None gives 1.
        /// </summary>
        public static float DualHostExit(Move m)
        {
            return m == Move.None ? 1f : DualHostExits[(int)m - 1];
        }

        /// <summary>
        /// Checks only the shared Hosts clips, so a clip used solely by Dual hosts returns false.
        /// </summary>
        public static bool IsHostClip(string clip)
        {
            foreach (Move m in Moves)
            {
                if (HostClip(m) == clip) return true;
            }
            return false;
        }

        /// <summary>
        /// True for clips found in DualHosts but not in Hosts. "Knife JumpAttack" qualifies, while
        /// "Sword-Attack-R4", present in both, does not; null gives false.
        /// </summary>
        public static bool IsDualOnlyHostClip(string clip)
        {
            if (clip == null || IsHostClip(clip)) return false;
            foreach (Move m in Moves)
            {
                if (HostClip(Family.Dual, m) == clip) return true;
            }
            return false;
        }

        /// <summary>
        /// Matches a trigger against both tables, whatever the family.
        /// </summary>
        public static bool IsHostTrigger(string trigger)
        {
            foreach (Move m in Moves)
            {
                if (HostTrigger(m) == trigger || HostTrigger(Family.Dual, m) == trigger) return true;
            }
            return false;
        }

        /// <summary>
        /// Restricts the match to the given family's table, so "staff_thunder" counts for Dual but
        /// not for Raider.
        /// </summary>
        public static bool IsHostTrigger(Family f, string trigger)
        {
            foreach (Move m in Moves)
            {
                if (HostTrigger(f, m) == trigger) return true;
            }
            return false;
        }

        /// <summary>
        /// Light moves L1 to L3 take the base multiplier and moves from H1 up the highest. The
        /// rest, the S moves and None, take the middle one, e.g. Raider S2 gives 1.7 and Exec H1
        /// gives 2.7. Dual values come from DualMoves instead.
        /// </summary>
        public static float Damage(Family f, Move m)
        {
            bool primary = m >= Move.L1 && m <= Move.L3;
            bool guard = m >= Move.H1;
            switch (f)
            {
                case Family.Raider:
                    return primary ? 1f : guard ? 2.2f : 1.7f;
                case Family.Exec:
                    return primary ? 1.25f : guard ? 2.7f : 2f;
                case Family.Dual:
                    return DualMoves.Written(m, 0);
                default:
                    throw new ArgumentOutOfRangeException(nameof(f), f, null);
            }
        }

        public static bool LoopsL3(Family f)
        {
            return false;
        }

        /// <summary>
        /// Non-Dual families and None always bend aim; only Dual moves defer to DualMoves.
        /// </summary>
        public static bool AimBends(Family f, Move m)
        {
            return f != Family.Dual || m == Move.None || DualMoves.AimBends(m);
        }

        /// <summary>
        /// Order in which ParseTrigger tries the families.
        /// </summary>
        public static readonly Family[] All = { Family.Raider, Family.Exec, Family.Dual };
        /// <summary>
        /// Rows follow Moves order (L1-L3, S1-S3, H1-H3); columns are trigger, clip and status
        /// note.
        /// </summary>
        internal static readonly string[,] Hosts =
        {
            { "swing_longsword0", "Attack1", "chain MEASURED; speed, root TO-PROBE" },
            { "swing_longsword1", "Attack2", "chain MEASURED; speed, root TO-PROBE" },
            { "swing_longsword2", "Attack3", "chain MEASURED; speed, root TO-PROBE" },
            { "battleaxe_secondary", "BattleAxeAltAttack", "speed, root, start from L1 TO-PROBE" },
            { "sword_secondary", "Sword-Attack-R4", "speed, root, start from L2 TO-PROBE" },
            { "greatsword_secondary", "Greatsword Secondary Attack", "speed, root, start from L3 TO-PROBE (never measured)" },
            { "atgeir_attack0", "2Hand-Spear-Attack1", "chain MEASURED; speed, root TO-PROBE" },
            { "atgeir_attack1", "2Hand-Spear-Attack9", "chain MEASURED; speed, root TO-PROBE" },
            { "atgeir_attack2", "2Hand-Spear-Attack3", "chain MEASURED; speed, root TO-PROBE" }
        };

        /// <summary>
        /// Same row and column layout as Hosts, used only for Dual. Some rows repeat Hosts entries,
        /// and IsDualOnlyHostClip excludes those.
        /// </summary>
        internal static readonly string[,] DualHosts =
        {
            { "knife_secondary", "Knife JumpAttack", "in 0.10, exit 1.00/0.20, speed 1.0 (controller); TO-PROBE in game" },
            { "sword_secondary", "Sword-Attack-R4", "in 0.10, exit 1.00/0.20, speed 0.995 MEASURED (facts S2 host)" },
            { "greatsword_secondary", "Greatsword Secondary Attack", "in 0.10, exit 1.00/0.20, speed 0.998 MEASURED (facts S3 host)" },
            { "staff_thunder", "Thunderstruck", "in 0.10, exit 0.90/0.25 -> clip padded to 78 f; TO-PROBE in game" },
            { "staff_frostorb", "FrostShield", "in 0.10, exit 0.90/0.25 -> clip padded to 95 f; TO-PROBE in game" },
            { "staff_summon", "Skeleton Summon", "in 0.097, exit 0.90/0.15 -> clip padded to 106 f; TO-PROBE in game" },
            { "atgeir_attack0", "2Hand-Spear-Attack1", "in 0.10, exit 1.00/0.20, speed 0.993 MEASURED" },
            { "atgeir_attack1", "2Hand-Spear-Attack9", "in 0.10, exit 1.00/0.20, speed 0.993 MEASURED" },
            { "atgeir_attack2", "2Hand-Spear-Attack3", "in 0.10, exit 1.00/0.30, speed 0.996 MEASURED (H3 ends on GUARD, R18)" }
        };

        private static readonly float[] DualHostExits =
        {
            1f, 1f, 1f,
            0.9f, 0.9f, 0.9f,
            1f, 1f, 1f
        };

        /// <summary>
        /// Row order shared by Hosts, DualHosts and DualHostExits; the Is* lookups loop over it.
        /// </summary>
        public static readonly Move[] Moves = { Move.L1, Move.L2, Move.L3, Move.S1, Move.S2, Move.S3, Move.H1, Move.H2, Move.H3 };
    }
}
