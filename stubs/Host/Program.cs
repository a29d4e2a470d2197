// The start program: does the mod loader's and the game's part around the plug-in, and types each line of
// standard input into the game's console. Usage: dotnet run --project stubs/Host -- [gamemode] [--no-rift]
using System;
using System.Linq;
using SunChase;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

// As the loader does: the plug-in on a kept object.
var loader = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(loader);
loader.AddComponent<SunChasePlugin>();

// As the game does: its content, the main menu, then a run in the chosen gamemode.
GameContent.RegisterLevels(!args.Contains("--no-rift"));
SceneManager.LoadScene("Main-Menu");
for (int i = 0; i < 10; i++) Time.Step(1 / 30f);
GameContent.LoadRun(args.FirstOrDefault(a => !a.StartsWith("--")) ?? "Campaign");
// The mass starts in the next frame, its bomb in the one after.
Time.Step(1 / 30f);
Time.Step(1 / 30f);

string line;
while ((line = Console.ReadLine()) != null)
{
    CommandConsole.instance.Enter(line);
    Second();
}
Second();

// One second of frames at 30 a second, then a status line.
void Second()
{
    for (int i = 0; i < 30; i++) Time.Step(1 / 30f);
    var suns = Object.FindObjectsOfType<ENV_KillBubble>().Select(s => $"sun radius {s.radius:0.00} m growing {s.speed:0.00} m/s");
    var mass = Object.FindObjectsOfType<DEN_DeathFloor>().Single();
    Console.WriteLine($"t={Time.time:0.0}s | {string.Join(" | ", suns.DefaultIfEmpty("no sun"))} | mass at {mass.transform.position.y:0.00} m, {(mass.visualRoot.activeSelf ? "shown" : "hidden")}");
}
