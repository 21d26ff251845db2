// Stand-in for the game's AudioManager (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code): records what would be heard.
using System.Collections.Generic;

/// <summary>Plays the game's named sound clips (here: keeps the names, nothing is heard).</summary>
public static class AudioManager
{
    public static List<string> Played { get; } = new List<string>();

    public static void PlayGlobalClip(string name, bool loop, float volume, float pitchVariation, bool localOnly)
    {
        Played.Add(name);
    }
}
