// Dual combat input: queues the next cut from presses and held buttons.

namespace ComboAxe;

public static class DualInput
{
    /// <summary>
    /// Returns the queued press. Returns null when no move is running, the move has ended, or the
    /// move is outside its accept window, which drops any pending press. A fresh special press
    /// overrides a fresh primary press in the same frame. Held buttons only fill an empty queue,
    /// and special is preferred over primary.
    /// </summary>
    public static Press? Step(Press? pending, Move running, float clipTime, bool attackPressed, bool specialPressed, bool attackHeld, bool specialHeld)
    {
        if (running == Move.None || DualMoves.Ended(running, clipTime)) return null;
        if (!DualMoves.Accepts(running, clipTime)) return null;
        if (attackPressed && Links(running, Press.Primary)) pending = Press.Primary;
        if (specialPressed && Links(running, Press.Special)) pending = Press.Special;
        if (pending == null)
        {
            if (specialHeld && Links(running, Press.Special)) pending = Press.Special;
            else if (attackHeld && Links(running, Press.Primary)) pending = Press.Primary;
        }
        return pending;
    }

    // Fires on the chain event or once the chain point of the running move is reached.
    public static bool FiresNow(Press? pending, Move running, float clipTime, bool chainEventSeen)
    {
        return pending.HasValue && running != Move.None
            && Links(running, pending.Value)
            && !DualMoves.Ended(running, clipTime)
            && (chainEventSeen || DualMoves.ChainReached(running, clipTime));
    }
    public static Move NextMove(Move running, float clipTime, Press press)
    {
        // Starts a new combo when nothing is running or the move has ended; otherwise it follows
        // the graph from the running move.
        return running == Move.None || DualMoves.Ended(running, clipTime) ? ComboGraph.DualStart(press) : ComboGraph.DualNext(running, press);
    }

    /// <summary>
    /// A press links only if the graph gives a next move for it.
    /// </summary>
    private static bool Links(Move running, Press press) { return ComboGraph.DualNext(running, press) != Move.None; }
}
