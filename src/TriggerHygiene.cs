namespace ComboAxe
{
    /// <summary>
    /// When a host trigger sent for a move is left set in a remote character's animator and must be reset:
    /// too long after it was sent, or left from an older combo once a fresh chain starts. Pure rules, no
    /// Unity types.
    /// </summary>
    public static class TriggerHygiene
    {
        /// <summary>Seconds a trigger may stay set before it is reset.</summary>
        public const float StaleAfter = 1f;
        /// <summary>The shorter limit while one of our own clips already plays: the move it was for has begun.</summary>
        public const float StaleWhilePlaying = 0.4f;

        /// <summary>A move that opens a chain: the light chain's L1 and the heavy chain's H1.</summary>
        public static bool StartsFresh(Move m)
        {
            return m == Move.L1 || m == Move.H1;
        }

        /// <summary>Only remote characters keep pending triggers; the local player's animator is its own.</summary>
        public static bool TracksPending(bool local)
        {
            return !local;
        }

        /// <summary>A trigger still set <paramref name="age"/> seconds after it was sent.</summary>
        public static bool IsStale(float age, bool ownClipPlaying)
        {
            return age >= (ownClipPlaying ? StaleWhilePlaying : StaleAfter);
        }

        /// <summary>A trigger of an older combo than <paramref name="comboId"/>, once a fresh chain starts.</summary>
        public static bool IsOrphan(int triggerCombo, int comboId, bool fresh)
        {
            return fresh && triggerCombo != comboId;
        }
    }
}
