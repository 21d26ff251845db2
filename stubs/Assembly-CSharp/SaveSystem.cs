// Stand-in for the game's SaveSystem (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

/// <summary>Reads and writes world saves: one "&lt;name&gt;.json" file per world in <see cref="SaveDirectory"/>.</summary>
public static class SaveSystem
{
    public static string SaveDirectory { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "Saves");

    /// <summary>Writes the world's JSON text.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveServer(string name, string json)
    {
        Directory.CreateDirectory(SaveDirectory);
        string path = PathOf(name);
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, json, new UTF8Encoding(false));
        if (File.Exists(path)) File.Delete(path);
        File.Move(temporary, path);
    }

    public static string LoadServer(string name) => File.Exists(PathOf(name)) ? File.ReadAllText(PathOf(name)) : null;

    /// <summary>Names of the saved worlds, sorted.</summary>
    public static string[] GetServerNames() => Directory.Exists(SaveDirectory)
        ? Directory.GetFiles(SaveDirectory, "*.json").Select(Path.GetFileNameWithoutExtension).OrderBy(name => name, System.StringComparer.Ordinal).ToArray()
        : new string[0];

    private static string PathOf(string name) => Path.Combine(SaveDirectory, name + ".json");
}
