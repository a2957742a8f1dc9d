namespace ComboAxe
{
    // Pure transition logic for the combo - no Unity types, so it is unit-testable
    // outside the game.

    public enum Move
    {
        /// <summary>
        /// None is the resting state; DualNext also returns it to mean no chained move follows.
        /// </summary>
        None,
        L1, L2, L3,   // light chain - Primary
        S1, S2, S3,   // light finishers
        H1, H2, H3    // heavy chain - Special
    }

    public static class ComboGraph
    {
        // Which clip to take next, given the current move, what the player pressed
        // and whether the press landed inside the chain window.
        public static Move Next(Move current, Press press, bool inWindow)
        {
            if (press == Press.Primary)
            {
                if (!inWindow) return Move.L1;            // out of a chain: start over
                switch (current)
                {
                    case Move.L1: return Move.L2;
                    case Move.L2: return Move.L3;
                    default:      return Move.L1;         // from None or any light state
                }
            }

            // Special
            if (!inWindow) return Move.H1;
            // In a window, Special turns each light step into its matching finisher and steps the
            // heavy chain; from H3 or any finisher it starts over at H1.
            switch (current)
            {
                case Move.L1: return Move.S1;
                case Move.L2: return Move.S2;
                case Move.L3: return Move.S3;
                case Move.H1: return Move.H2;
                case Move.H2: return Move.H3;
                default:      return Move.H1;   // S3 end of the light chain, or None
            }
        }

        // Whether a press at a chain point switches to the next clip outright.
        // With loopsL3 a Primary press also chains out of L3.
        public static bool ChainsAtChainPoint(Move current, Press press)
        {
            // Without loopsL3, a Primary press never chains out of L3.
            return ChainsAtChainPoint(current, press, loopsL3: false);
        }

        public static bool ChainsAtChainPoint(Move current, Press press, bool loopsL3)
        {
            // This check must come before the plain Primary rule, or L3 would never chain.
            if (press == Press.Primary && loopsL3 && current == Move.L3) return true;
            if (press == Press.Primary)
                return current == Move.L1 || current == Move.L2;
            // H3 and the finishers never chain on Special; only their natural end moves on.
            return current == Move.L1 || current == Move.L2 || current == Move.L3
                || current == Move.H1 || current == Move.H2;
        }

        // The light finishers S1-S3.
        public static bool IsFinisher(Move m)
        {
            return m == Move.S1 || m == Move.S2 || m == Move.S3;
        }

        // Dual chains: Primary steps L1->L2->L3 and Special finishes from any light
        // step; the heavy chain H1->H2->H3 continues on Special only.
        public static Move DualNext(Move current, Press press)
        {
            switch (current)
            {
                case Move.L1: return press == Press.Primary ? Move.L2 : Move.S1;
                case Move.L2: return press == Press.Primary ? Move.L3 : Move.S2;
                // The dual light chain stops at L3, so only a Special press continues it, into S3.
                case Move.L3: return press == Press.Special ? Move.S3 : Move.None;
                case Move.H1: return press == Press.Special ? Move.H2 : Move.None;
                case Move.H2: return press == Press.Special ? Move.H3 : Move.None;
                default:      return Move.None;
            }
        }

        /// <summary>
        /// The opening move when DualNext gives None: Primary opens the light chain and Special
        /// opens the heavy chain.
        /// </summary>
        public static Move DualStart(Press press)
        {
            return press == Press.Primary ? Move.L1 : Move.H1;
        }
    }
}
