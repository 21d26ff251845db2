using System;
using System.IO;
using System.Linq;
using BelteTra.BossMaker;
using BossMakerHost;
using UnityEngine;

// Usage: BossMakerHost [--port PORT] [--frames N] [--spawn N]   runs a host (server and its own client);
//        --spawn N spawns the first N sample bosses as the host starts
//        BossMakerHost --client PORT [--frames N]   joins a running host on 127.0.0.1 as a remote client
//        --moreitemapi                               also loads the HTF MoreItemAPI mod (its stand-in) first
bool moreItemApi = args.Contains("--moreitemapi");
args = args.Where(arg => arg != "--moreitemapi").ToArray();
ushort port = 7777;
bool client = false;
int frames = 150;
int spawn = 0;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = ushort.Parse(args[i + 1]);
    else if (args[i] == "--client") { client = true; port = ushort.Parse(args[i + 1]); }
    else if (args[i] == "--frames") frames = int.Parse(args[i + 1]);
    else if (args[i] == "--spawn") spawn = int.Parse(args[i + 1]);
}

string root = Path.Combine(Path.GetTempPath(), "bossmaker-host-" + (client ? "client" : "server") + "-" + port);
// BepInEx loads an installed MoreItemAPI before this plug-in (a soft dependency).
if (moreItemApi) System.Reflection.Assembly.Load("MoreItemAPI");
using var world = new HostWorld(root);
if (!world.StepUntil(() => BossRegistry.IsReady))
{
    Console.WriteLine("The boss registry did not become ready.");
    return 1;
}
foreach (BossRegistrationHandle handle in world.Content.Handles)
{
    Console.WriteLine("Boss " + handle.Definition.Id + ": " + handle.State + (handle.Message == null ? string.Empty : " (" + handle.Message + ")"));
}
if (client)
{
    if (!world.JoinAsClient(port))
    {
        Console.WriteLine("No host is listening on 127.0.0.1:" + port + ".");
        return 1;
    }
    world.Step(frames, realTime: true);
}
else
{
    world.StartHost(port);
    for (int i = 0; i < spawn && i < SampleBossMod.BossIds.Length; i++)
    {
        string id = SampleBossMod.BossIds[i];
        BossSpawnResult result = BossSpawner.TrySpawn(new BossSpawnRequest { BossId = id, Position = new Vector3(i * 8f - 4f, 0f, 5f) });
        Console.WriteLine("Spawn " + id + ": " + (result.Success ? result.Handle.EncounterId : result.Message));
    }
    for (int i = 0; i < frames; i++)
    {
        world.SpawnPlayersForNewClients();
        world.Step(1, realTime: true);
    }
}
return 0;
