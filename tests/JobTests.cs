using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

// The plug-in and the game's stand-in hold static state, as in the game: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SunChase.Tests;

public class JobTests
{
    /// <summary>
    /// The path is relative to the working directory, and the plugin writes its settings file
    /// there.
    /// </summary>
    static readonly string ConfigPath = Path.Combine("BepInEx", "config", "zendelin.sunchase.cfg");
    /// <summary>
    /// Holds the config text exactly as first written, before any test changes a setting.
    /// </summary>
    static readonly string Loaded;

    // Loaded once, as the loader does, with no config file yet.
    static JobTests()
    {
        // Deleting any earlier file means the text read back below can only be the defaults.
        if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        var loader = new GameObject("BepInEx_Manager");
        // Without this, the loader would have the empty start scene, and the first LoadScene in
        // Menu would destroy it along with the plugin.
        Object.DontDestroyOnLoad(loader);
        loader.AddComponent<SunChasePlugin>();
        Loaded = File.ReadAllText(ConfigPath);
    }

    /// <summary>The default settings, the game's levels and the main menu, where the search runs.</summary>
    static void Menu(bool rift = true)
    {
        // Earlier tests may have changed these statics. Setting NotTried makes the menu search for
        // the bomb again.
        SunChasePlugin.Enabled.Value = true;
        SunChasePlugin.SpeedMode.Value = "mass_logic";
        Bomb.State = Bomb.Status.NotTried;
        GameContent.RegisterLevels(rift);
        SceneManager.LoadScene("Main-Menu");
        Frames(10);
    }

    static void Frames(int n)
    {
        for (int i = 0; i < n; i++) Time.Step(1 / 30f);
    }

    /// <summary>A run level; the mass starts, then its bomb, if any.</summary>
    static DEN_DeathFloor Run(string gamemode = "Campaign")
    {
        GameContent.LoadRun(gamemode);
        Frames(2);
        // Single throws unless exactly one mass is live. This also checks that the previous run's
        // objects were destroyed by the scene load.
        return Object.FindObjectsOfType<DEN_DeathFloor>().Single();
    }

    /// <summary>
    /// Returns what the console printed for one entered line, with the trailing newline trimmed.
    /// </summary>
    static string Type(string line)
    {
        var stdout = Console.Out;
        var w = new StringWriter();
        Console.SetOut(w);
        CommandConsole.instance.Enter(line);
        Console.SetOut(stdout);
        return w.ToString().Trim();
    }

    [Fact]
    public void LoadingWritesTheDefaultSettings()
    {
        Assert.Contains("Enabled = true", Loaded);
        Assert.Contains("SunSpeed = mass_logic", Loaded);
    }

    [Fact]
    public void FindKeepsTheBombMachineOnly()
    {
        Menu();
        Assert.Equal(Bomb.Status.Found, Bomb.State);
        var t = Bomb.Template.transform;
        Assert.False(Bomb.Template.activeInHierarchy);
        Assert.NotNull(Bomb.Follow(t, Bomb.SunPath).GetComponent<ENV_KillBubble>());
        Assert.NotNull(Bomb.Follow(t, Bomb.SequencePath).GetComponent<UT_Timer>());
        Assert.NotNull(Bomb.Follow(t, Bomb.ButtonPath).GetComponent(Bomb.ButtonType));
        // The pier is left out for its size, the siren kept for the button's event.
        Assert.Equal(new[] { "Holder", "Siren" }, Enumerable.Range(0, t.childCount).Select(i => t.GetChild(i).name));
        Assert.Single(t.GetComponents<Component>());
        Assert.Single(t.GetChild(0).GetComponents<Component>());
    }

    [Fact]
    public void NewMassIsReplacedByAGrowingSun()
    {
        Menu();
        var mass = Run();
        var y = mass.transform.position.y;
        // 120 frames is four seconds, long enough for the sun to grow past radius 2.
        Frames(120);
        Assert.False(mass.visualRoot.activeSelf);
        Assert.All(mass.GetComponentsInChildren<AudioSource>(true), a => Assert.False(a.enabled || a.isPlaying));
        Assert.Equal(y, mass.transform.position.y);
        var sun = Object.FindObjectsOfType<ENV_KillBubble>().Single();
        // The final argument compares to three decimal places.
        Assert.Equal(0, Vector3.Distance(sun.transform.position, mass.transform.position), 3);
        Assert.True(sun.radius > 2);
    }

    [Fact]
    public void SunGrowsAtTheChosenSpeed()
    {
        Menu();
        var mass = Run();
        var sun = Object.FindObjectsOfType<ENV_KillBubble>().Single();
        // One frame after setting the mode lets the runner read it. The sun's speed must then
        // match the runner's reported speed.
        float At(string mode)
        {
            SunChasePlugin.SpeedMode.Value = mode;
            Frames(1);
            Assert.Equal(BombRunner.CurrentSpeed, sun.speed);
            return sun.speed;
        }
        Assert.Equal(0.5f, At("0.5"));
        Assert.Equal(Bomb.Follow(Bomb.Template.transform, Bomb.SunPath).GetComponent<ENV_KillBubble>().speed, At("vanilla"));
        Assert.Equal(ENT_Player.instance.crouchSpeed, At("player crouch"));
        var far = At("mass_logic");
        // mass_logic gives the mass's own speed once the player is at y = -15. The reading taken
        // at the spawn point is asserted to be greater.
        ENT_Player.instance.transform.position = new Vector3(0, -15, 0);
        Assert.Equal(mass.speed, At("mass_logic"));
        Assert.True(far > mass.speed);
        // An older stored value.
        Assert.Equal(ENT_Player.instance.walkSpeed, At("relative"));
    }

    [Fact]
    public void WithoutABombTheMassComesBackAndRises()
    {
        Menu(rift: false);
        Assert.Equal(Bomb.Status.Missing, Bomb.State);
        var mass = Run();
        var y = mass.transform.position.y;
        // Thirty frames is one second, enough for the mass to visibly rise.
        Frames(30);
        Assert.True(mass.visualRoot.activeSelf);
        Assert.True(mass.GetComponentsInChildren<AudioSource>().Single().isPlaying);
        Assert.True(mass.transform.position.y > y);
        Assert.Empty(Object.FindObjectsOfType<ENV_KillBubble>());
    }

    /// <summary>
    /// The mass stays both in Arena with the plugin on and in Campaign with the plugin off.
    /// </summary>
    [Theory]
    [InlineData("Arena", true)]
    [InlineData("Campaign", false)]
    public void MassIsKept(string gamemode, bool enabled)
    {
        Menu();
        SunChasePlugin.Enabled.Value = enabled;
        var mass = Run(gamemode);
        var y = mass.transform.position.y;
        Frames(30);
        Assert.True(mass.visualRoot.activeSelf);
        Assert.True(mass.transform.position.y > y);
        Assert.Empty(Object.FindObjectsOfType<ENV_KillBubble>());
    }

    [Fact]
    public void SunSpdCommand()
    {
        Menu();
        Run();
        Assert.Equal("> sun_spd is mass_logic (2.5 m/s now). sun_spd <vanilla|mass_logic|player [run|walk|crouch]|m/s>", Type("sun_spd"));
        // "sprint" is stored as "player run" and saved to the file at once.
        Type("sun_spd player sprint");
        Assert.Equal("player run", SunChasePlugin.SpeedMode.Value);
        Assert.Contains("SunSpeed = player run", File.ReadAllText(ConfigPath));
        // An unknown word is refused and leaves the stored value unchanged.
        Assert.StartsWith("> Unknown sun_spd 'fly'. sun_spd <", Type("sun_spd fly"));
        Assert.Equal("player run", SunChasePlugin.SpeedMode.Value);
        // A trailing tab asks for completions: "p" completes to "player", and after "player " the
        // three gaits are offered.
        Assert.Equal("> player", Type("sun_spd p\t"));
        Assert.Equal("> walk run crouch", Type("sun_spd player \t"));
        // A new console gets the command again.
        Run();
        Assert.StartsWith("> sun_spd is player run", Type("sun_spd"));
    }

    [Fact]
    public void NormalizeRefusesWhatItCannotRead()
    {
        // A bare "player" defaults to walk. An unknown word, a negative number or no words at all
        // give null.
        Assert.Equal("player walk", SunChasePlugin.Normalize(new[] { "player" }));
        Assert.Null(SunChasePlugin.Normalize(new[] { "player", "fly" }));
        Assert.Null(SunChasePlugin.Normalize(new[] { "-1" }));
        Assert.Null(SunChasePlugin.Normalize(new string[0]));
    }
}
