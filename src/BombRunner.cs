using System.Collections;
using System.Globalization;
using UnityEngine;
using UnityEngine.Events;

namespace SunChase;

/// <summary>
/// Runs a copy of the Rift's bomb in a mass's place: presses its button so that the Rift's own sequence grows
/// the sun, and gives the sun its growth speed from the SunSpeed setting every frame.
/// </summary>
internal class BombRunner : MonoBehaviour
{
    /// <summary>How fast the sun's edge grows now, in m/s.</summary>
    public static float CurrentSpeed;

    private DEN_DeathFloor mass;
    private ENV_KillBubble sun;
    /// <summary>The sun's own speed as the Rift's copy had it, for vanilla.</summary>
    private float vanilla;

    /// <summary>A runner at the mass's place, keeping the mass to give back or to take its rule from.</summary>
    public static void Make(Vector3 pos, DEN_DeathFloor mass)
    {
        var go = new GameObject("SunChase_Bomb");
        go.transform.position = pos;
        go.AddComponent<BombRunner>().mass = mass;
    }

    private IEnumerator Start()
    {
        // The bomb may still be loading when the first mass appears.
        while (!Bomb.Done) yield return null;
        if (Bomb.State != Bomb.Status.Found)
        {
            SunChasePlugin.GiveBack(mass);
            Destroy(gameObject);
            yield break;
        }
        var copy = Instantiate(Bomb.Template, transform);
        var sunT = Bomb.Follow(copy.transform, Bomb.SunPath);
        // The sun, not the level's origin, stands where the mass was.
        copy.transform.position += transform.position - sunT.position;
        sun = sunT.GetComponent<ENV_KillBubble>();
        vanilla = sun.speed;
        // The button starts the Rift's own sequence, which grows the sun through GrowTo.
        if (Bomb.ButtonPath != null)
            ((UnityEvent)Bomb.ButtonEvent.Get(Bomb.Follow(copy.transform, Bomb.ButtonPath).GetComponent(Bomb.ButtonType))).Invoke();
        SunChasePlugin.Log.LogInfo($"Bomb placed at {transform.position}" + (Bomb.ButtonPath != null ? ", button pressed" : ""));
    }

    private void Update()
    {
        if (sun == null) return;
        // Read through Normalize, so older values in the config file work too; an unreadable one is the default.
        var mode = SunChasePlugin.Normalize(SunChasePlugin.SpeedMode.Value.Split(' ')) ?? "mass_logic";
        var player = ENT_Player.instance;
        CurrentSpeed = mode switch
        {
            "vanilla" => vanilla,
            "mass_logic" => MassSpeed(player),
            "player walk" => player.walkSpeed,
            "player run" => player.runSpeed,
            "player crouch" => player.crouchSpeed,
            _ => float.Parse(mode, CultureInfo.InvariantCulture),
        };
        sun.speed = CurrentSpeed;
    }

    /// <summary>The mass's own rule, with the distance from the sun's edge to the player in place of the
    /// distance from the mass: its speed, times that distance over its catch-up distance when that is more
    /// than 1.</summary>
    private float MassSpeed(ENT_Player player)
    {
        var d = Vector3.Distance(player.transform.position, sun.transform.position) - sun.radius;
        return mass.speed * System.Math.Max(1, d / mass.catchupDistance);
    }
}
