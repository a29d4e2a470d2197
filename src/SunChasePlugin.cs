using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace SunChase
{
    [BepInPlugin("zendelin.sunchase", "Sun Chase", "1.0.0")]
    public class SunChasePlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> SpeedMode;
        static readonly string[] Modes = { "vanilla", "mass_logic", "player" };
        static readonly string[] PlayerModes = { "walk", "run", "crouch" };
        // The mass stays in the level hidden and hurts nothing.
        static readonly HashSet<DEN_DeathFloor> replaced = new HashSet<DEN_DeathFloor>();
        // Shown with the current value and after an unknown argument.
        const string Usage = "sun_spd <vanilla|mass_logic|player [run|walk|crouch]|m/s>";
        CommandConsole console;
        static SunChasePlugin instance;

        void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Replace the mass with the Shuttered Rift's bomb.");
            var h = new Harmony("zendelin.sunchase");
            h.Patch(AccessTools.Method(typeof(DEN_DeathFloor), "Start"),
                postfix: new HarmonyMethod(typeof(SunChasePlugin), nameof(MassStartPostfix)));
            h.Patch(AccessTools.Method(typeof(DEN_DeathFloor), "Update"),
                prefix: new HarmonyMethod(typeof(SunChasePlugin), nameof(MassUpdatePrefix)));
            SpeedMode = Config.Bind("General", "SunSpeed", "mass_logic",
                "How fast the sun's edge grows: vanilla (the Rift's), mass_logic (speeds up and slows down exactly like the "
                + "mass would), player run / player walk / player crouch (your own speed for that), or a number in m/s. "
                + "Also the sun_spd console command.");
            instance = this;
            // Loading begins at the main menu, so the bomb may be ready before the first mass
            // appears.
            SceneManager.sceneLoaded += (s, _) => { if (s.name == "Main-Menu") StartFind(); };
        }

        // Commands go in while the game is running, the console is not there when the plugin loads.
        void Update()
        {
            var c = CommandConsole.instance;
            // The command is built once for each console instance; a new console gets it again.
            if (c == null || c == console) return;
            console = c;
            CommandConsole.BuildCommand("sun_spd", SunSpeedCommand)
                .NotCheat()
                .Description(Usage + ": how fast the sun grows. vanilla = the Rift's, mass_logic = speeds up and slows down like the mass, player = your own run / walk / crouch speed")
                .AutocompleteCustom(ac =>
                {
                    // Only the first two arguments get suggestions; a speed in m/s is typed
                    // freely.
                    if (ac.activeArg == 0) ac.FromArray(Modes);
                    else if (ac.activeArg == 1) ac.FromArray(PlayerModes);
                });
        }

        // Recover an older value: "catch_up" was the old name of what is now mass_logic. Anything
        // unknown gives null. A number is used as is.
        internal static string Normalize(string[] args)
        {
            if (args == null || args.Length == 0) return null;
            string s = args[0].ToLowerInvariant(), mode = null;
            if (s == "catch_up" || s == "catchup" || s == "mass") mode = "mass_logic";
            else if (s == "relative") mode = "player walk";
            else if (s == "player")
            {
                // "player" alone means walk, and "sprint" is taken as run.
                string pm = args.Length > 1 ? args[1].ToLowerInvariant() : "walk";
                if (pm == "sprint") pm = "run";
                if (!PlayerModes.Contains(pm)) return null;
                mode = "player " + pm;
            }
            else if (Modes.Contains(s)) mode = s;
            else if (float.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float m) && m >= 0) mode = s;
            return mode;
        }

        static void SunSpeedCommand(string[] args)
        {
            if (args.Length == 0)
            {
                // No argument shows the current value and the usage.
                CommandConsole.Log($"sun_spd is {SpeedMode.Value} ({BombRunner.CurrentSpeed:0.0} m/s now). {Usage}");
                return;
            }
            string mode = Normalize(args);
            if (mode == null)
            {
                CommandConsole.Log("Unknown sun_spd '" + string.Join(" ", args) + "'. " + Usage);
                return;
            }
            SpeedMode.Value = mode;
            CommandConsole.Log("sun_spd set to " + mode);
            Log.LogInfo("> sun_spd " + mode);
        }

        // Starts loading the Rift's bomb if it is not loaded yet.
        internal static void StartFind()
        {
            // The status check keeps a second load from starting while one runs. Before Awake
            // there is no instance to start the coroutine on.
            if (Bomb.State == Bomb.Status.NotTried && instance != null) instance.StartCoroutine(Bomb.Find());
        }

        // New mass. Replace it with the bomb and hide the mass itself: the bomb takes its place, only
        // the bomb runs on.
        static void MassStartPostfix(DEN_DeathFloor __instance)
        {
            if (!Enabled.Value || !ModeOk()) return;
            // Destroyed Unity objects compare equal to null, so masses from unloaded levels are
            // dropped here and the set does not keep growing across levels.
            replaced.RemoveWhere(m => m == null);
            // Added in the Start postfix, which Unity runs before the first Update, so the mass
            // never runs a single frame of its own update.
            replaced.Add(__instance);
            var pos = __instance.transform.position;
            StartFind();
            BombRunner.Make(pos, __instance);
            // The mass is hidden only after the bomb is made, and it is passed along so it can be
            // shown again.
            if (__instance.visualRoot != null) __instance.visualRoot.SetActive(false);
            foreach (var a in __instance.GetComponentsInChildren<AudioSource>(true))
            {
                a.Stop();
                a.enabled = false;
            }
            Log.LogInfo($"Mass replaced by the bomb at {pos}"
                + (Bomb.State == Bomb.Status.Found ? "" : " (waiting for the Rift's bomb to load)"));
        }

        // A replaced mass does not run its own update, so it neither moves nor hurts the player.
        static bool MassUpdatePrefix(DEN_DeathFloor __instance) => !replaced.Contains(__instance);

        // No bomb for this mass: it is shown and runs again.
        internal static void GiveBack(DEN_DeathFloor mass)
        {
            if (mass == null) return;
            replaced.Remove(mass);
            if (mass.visualRoot != null) mass.visualRoot.SetActive(true);
            foreach (var a in mass.GetComponentsInChildren<AudioSource>(true)) a.enabled = true;
            Log.LogWarning("No Shuttered Rift bomb: the mass stays.");
        }

        // The arena and gauntlet modes keep the mass.
        static bool ModeOk()
        {
            var mode = CL_GameManager.GetBaseGamemode();
            // Concatenating null strings in C# does not give null, so a missing gamemode still
            // lowercases without throwing and counts as allowed.
            string name = (mode?.gamemodeName + mode?.name).ToLowerInvariant();
            return !name.Contains("arena") && !name.Contains("gauntlet");
        }
    }
}
