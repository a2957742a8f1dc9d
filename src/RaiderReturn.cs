/*
 * Gives each raider move's haft twist as a function of time in its clip. The twist is zero until
 * the last 0.25 s, then smoothly grows to the move's full angle, scaled by the clip's blend
 * weight.
 */
namespace ComboAxe;

using System;

/// <summary>A raider swing's haft twist: drawn to zero over the last 0.25 s of the move's clip.
/// Pure math, no Unity reference.</summary>
public static class RaiderReturn
{
    // the clip's final quarter second, over which the twist returns
    public const float ReturnSpan = 0.25f;

    // the full haft twist of each move; other moves carry none
    public static float TwistDeg(Move m) => m switch
    {
        Move.S2 => -124.6f,
        Move.H3 => -123.1f,
        _ => 0f
    };

    // Hermite smoothstep on [0, 1]
    public static float SmoothStep(float x)
    {
        x = Math.Max(0f, Math.Min(1f, x));
        return x * x * (3f - 2f * x);
    }

    // 0 before the return span of a move's clip, 1 at its end
    public static float TailWeight(float t, float len) => len <= 0f ? 0f
        : SmoothStep((t - (len - ReturnSpan)) / ReturnSpan);

    // the haft twist at t seconds of a move's own clip
    public static float AngleDeg(Move m, float t, float len, float clipWeight)
    {
        float w = Math.Max(0f, Math.Min(1f, clipWeight));
        return TwistDeg(m) * TailWeight(t, len) * w;
    }

    // the haft axis in the right hand's local bone space
    public static readonly float[] HaftAxisHand = { 0.65f, -0.73f, 0.21f };

    // the move a game clip name names: "RaiderS2" or "RaiderS2_Free" / "RaiderS2_Torch" is S2;
    // any other name is false
    public static bool TryParseClip(string clip, out Move move)
    {
        move = Move.None;
        // Eight characters is the prefix plus a two-character move name. Shorter names are
        // rejected before any Substring call could throw.
        if (string.IsNullOrEmpty(clip) || !clip.StartsWith("Raider", StringComparison.Ordinal) || clip.Length < 8) { return false; }

        string rest = clip.Substring(6);
        string suffix = rest.Substring(2);
        if (suffix != "" && suffix != "_Free" && suffix != "_Torch") { return false; }

        // Enum.TryParse also accepts numeric text, so IsDefined rejects a number that names no
        // Move.
        return Enum.TryParse(rest.Substring(0, 2), false, out move) && Enum.IsDefined(typeof(Move), move);
    }
}
