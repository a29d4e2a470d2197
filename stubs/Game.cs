// Stand-in for the game that Sun Chase plugs into: the game's classes under the names the plug-in uses, with
// only the behaviour it relies on, and the game's content made by code for the start program and the tests.
// Not the game: no level, art or play of its own.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

/// <summary>The mass: the rising death floor.</summary>
public class DEN_DeathFloor : MonoBehaviour
{
    public GameObject visualRoot;
    /// <summary>Rise in m/s, and the distance to the player past which it rises faster.</summary>
    public float speed = 0.5f, catchupDistance = 10;

    void Start()
    {
    }

    /// <summary>Rises at speed, times the player's distance above it over catchupDistance when that is more than 1.</summary>
    void Update()
    {
        var d = ENT_Player.instance.transform.position.y - transform.position.y;
        transform.position += new Vector3(0, speed * Math.Max(1, d / catchupDistance) * Time.deltaTime, 0);
    }
}

public class ENT_Player : MonoBehaviour
{
    public static ENT_Player instance;
    public float walkSpeed = 3, runSpeed = 6, crouchSpeed = 1.2f;

    void Awake() => instance = this;
}

/// <summary>The bomb's sun.</summary>
public class ENV_KillBubble : MonoBehaviour
{
    public float radius = 1, speed = 1.5f;
    float target;

    public void GrowTo(float target) => this.target = target;

    void Update()
    {
        if (radius < target) radius = Math.Min(target, radius + speed * Time.deltaTime);
    }
}

/// <summary>Counts from when it starts, then invokes its event.</summary>
public class UT_Timer : MonoBehaviour
{
    public float time = 3;
    public UnityEvent onTimer = new UnityEvent();
    float elapsed;

    void Update()
    {
        if (elapsed >= time) return;
        elapsed += Time.deltaTime;
        if (elapsed >= time) onTimer.Invoke();
    }
}

/// <summary>The bomb's button; its events are held in a list.</summary>
public class ENV_BombButton : MonoBehaviour
{
    [Serializable]
    public class PressEvent
    {
        public UnityEvent onPress = new UnityEvent();
    }
    public List<PressEvent> events = new List<PressEvent>();
}

public class CommandConsole : MonoBehaviour
{
    public static CommandConsole instance;
    readonly Dictionary<string, Command> commands = new Dictionary<string, Command>();

    void Awake() => instance = this;

    public static Command BuildCommand(string name, Action<string[]> run) => instance.commands[name] = new Command(run);

    public static void Log(string text) => Console.WriteLine("> " + text);

    /// <summary>Runs a typed line; a line ending in a Tab prints the suggestions for the argument being typed.</summary>
    public void Enter(string line)
    {
        var words = line.TrimEnd('\t').Split(' ');
        if (!commands.TryGetValue(words[0], out var command))
        {
            Log($"Unknown command '{words[0]}'");
            return;
        }
        var args = words.Skip(1).ToArray();
        if (line.EndsWith("\t"))
        {
            var ac = new Autocomplete { activeArg = args.Length - 1, typed = args.LastOrDefault() ?? "" };
            command.autocomplete?.Invoke(ac);
            Log(string.Join(" ", ac.suggestions));
        }
        else command.run(args.Where(a => a != "").ToArray());
    }

    public class Command
    {
        internal readonly Action<string[]> run;
        internal Action<Autocomplete> autocomplete;
        string description;

        internal Command(Action<string[]> run) => this.run = run;
        /// <summary>There is no cheat mode here: every command runs.</summary>
        public Command NotCheat() => this;
        public Command Description(string text)
        {
            description = text;
            return this;
        }
        public Command AutocompleteCustom(Action<Autocomplete> suggest)
        {
            autocomplete = suggest;
            return this;
        }
    }

    public class Autocomplete
    {
        public int activeArg;
        internal string typed;
        internal string[] suggestions = new string[0];

        /// <summary>Suggests those that start with what is typed.</summary>
        public void FromArray(string[] options) => suggestions = options.Where(o => o.StartsWith(typed, StringComparison.OrdinalIgnoreCase)).ToArray();
    }
}

public class M_Level
{
    public class LevelAssetHolder
    {
        public string id;
        public AssetReference levelAssetReference;
    }
}

public class WKAssetDatabase
{
    public List<M_Level.LevelAssetHolder> levelAssets;
}

public class CL_AssetManager
{
    public class WKDatabaseHolder
    {
        public WKAssetDatabase database;
    }
    internal static List<WKDatabaseHolder> databases;
}

public class M_Gamemode : UnityEngine.Object
{
    public string gamemodeName;
}

public class CL_GameManager
{
    internal static M_Gamemode gamemode;

    public static M_Gamemode GetBaseGamemode() => gamemode;
}

/// <summary>The game's content, made by code.</summary>
public static class GameContent
{
    /// <summary>Registers the levels: a shutter level without a kill bubble first, a level that is not a
    /// shutter, and the Rift's bomb level unless rift is false.</summary>
    public static void RegisterLevels(bool rift)
    {
        var levels = new List<M_Level.LevelAssetHolder> { Level("CH_Shutter_Hall_01", r => Child(r, "Floor")), Level("CH_Pier_Start", r => Child(r, "Floor")) };
        if (rift) levels.Add(Level("CH_Shutter_Pier_End_Big_01", Rift));
        CL_AssetManager.databases = new List<CL_AssetManager.WKDatabaseHolder> { new CL_AssetManager.WKDatabaseHolder { database = new WKAssetDatabase { levelAssets = levels } } };
    }

    /// <summary>Loads the run level in a gamemode: the player above, the mass below, a new console.</summary>
    public static void LoadRun(string gamemode)
    {
        SceneManager.LoadScene("Run");
        CL_GameManager.gamemode = new M_Gamemode { name = "GM_" + gamemode, gamemodeName = gamemode };
        new GameObject("Player").AddComponent<ENT_Player>().transform.position = new Vector3(0, 30, 0);
        var mass = new GameObject("Mass").AddComponent<DEN_DeathFloor>();
        mass.transform.position = new Vector3(0, -20, 0);
        mass.visualRoot = Child(mass.transform, "Visual").gameObject;
        Child(mass.transform, "Sound").gameObject.AddComponent<AudioSource>();
        new GameObject("Console").AddComponent<CommandConsole>();
    }

    static M_Level.LevelAssetHolder Level(string id, Action<Transform> build)
    {
        var root = new GameObject(id);
        Addressables.Register(id, root);
        build(root.transform);
        return new M_Level.LevelAssetHolder { id = id, levelAssetReference = new AssetReference(id) };
    }

    /// <summary>A pier of 401 objects; a holder with a sound above the bomb machine (button, sequence, sun); a
    /// siren outside it. The button turns the sequence and the siren on; the sequence grows the sun and drives
    /// the pier.</summary>
    static void Rift(Transform root)
    {
        root.gameObject.AddComponent<AudioSource>();
        var pier = Child(root, "Pier");
        for (int i = 0; i < 400; i++) Child(pier, "Plank");
        var holder = Child(root, "Holder");
        holder.gameObject.AddComponent<AudioSource>();
        var machine = Child(holder, "Machine");
        machine.position = new Vector3(0, 5, 40);
        var button = Child(machine, "Button").gameObject.AddComponent<ENV_BombButton>();
        var sequence = Child(machine, "Sequence").gameObject;
        sequence.SetActive(false);
        var timer = sequence.AddComponent<UT_Timer>();
        var sun = Child(machine, "Sun").gameObject.AddComponent<ENV_KillBubble>();
        sun.transform.position = new Vector3(0, 10, 60);
        var siren = Child(root, "Siren").gameObject;
        siren.SetActive(false);
        siren.AddComponent<AudioSource>();
        timer.onTimer.AddCall(sun, nameof(ENV_KillBubble.GrowTo), 200f);
        timer.onTimer.AddCall(pier.gameObject, nameof(GameObject.SetActive), false);
        var press = new ENV_BombButton.PressEvent();
        press.onPress.AddCall(sequence, nameof(GameObject.SetActive), true);
        press.onPress.AddCall(siren, nameof(GameObject.SetActive), true);
        button.events.Add(press);
    }

    static Transform Child(Transform parent, string name)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent);
        return t;
    }
}
