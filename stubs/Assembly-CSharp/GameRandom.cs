// Stand-in helper of the game's Assembly-CSharp (BelteTra build 1.1.3; not the game's code): the random source its creatures share.
using System;

/// <summary>One seeded random source for the stand-in game, so a run can be repeated.</summary>
public static class GameRandom
{
    private static Random _random = new Random(1173);

    public static void Seed(int seed) => _random = new Random(seed);

    public static double NextDouble() => _random.NextDouble();

    public static int Next(int maxExclusive) => _random.Next(maxExclusive);
}
