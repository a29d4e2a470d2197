using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace SunChase;

/// <summary>
/// Finds a level in this install holding the bomb's machinery (the kill bubble, the timer that grows it
/// and the button that starts that timer) and keeps an inactive, pruned copy of the part we need.
/// </summary>
internal static class Bomb
{
    public enum Status { NotTried, Loading, Found, Missing }
    public static Status State = Status.NotTried;
    /// <summary>
    /// True once Find has ended, whether or not a bomb was found.
    /// </summary>
    public static bool Done => State is Status.Found or Status.Missing;

    /// <summary>The cut-out piece: a copy of the level reduced to the kept parts, under an inactive
    /// holder object.</summary>
    public static GameObject Template;
    /// <summary>Child-index paths from Template's root.</summary>
    public static int[] SunPath, ButtonPath;
    public static System.Type ButtonType;
    public static FieldPath ButtonEvent;
    public static int[] SequencePath;            // the UT_Timer that grows the sun

    /// <summary>Just what we need from a UnityEvent's Inspector listener.</summary>
    public struct Call { public Object target; public string method; }

    private static GameObject holder;

    // ---- finding ----
    /// <summary>Level id tried first among the "shutter" levels.</summary>
    private const string BombLevel = "CH_Shutter_Pier_End_Big";
    /// <summary>Refuse to keep a piece bigger than this (objects, in its hierarchy) -- keeps us off the
    /// shared main environment.</summary>
    private const int MaxModuleSize = 400;

    /// <summary>Loads each "shutter" level until one with a kill bubble can be cut.</summary>
    public static IEnumerator Find()
    {
        State = Status.Loading;
        // Reads a non-public static field; if it is null the list is empty and the search ends as
        // Missing with a count of 0.
        var databases = AccessTools.Field(typeof(CL_AssetManager), "databases").GetValue(null) as IEnumerable<CL_AssetManager.WKDatabaseHolder>;
        var levels = databases?
            .Where(d => d?.database?.levelAssets != null)
            .SelectMany(d => d.database.levelAssets)
            .Where(l => l?.levelAssetReference != null && l.id.IndexOf("shutter", System.StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderBy(l => l.id.IndexOf(BombLevel, System.StringComparison.OrdinalIgnoreCase) < 0 ? 1 : 0)   // real bomb levels first
            .ToList() ?? new List<M_Level.LevelAssetHolder>();

        foreach (var l in levels)
        {
            AsyncOperationHandle<GameObject> op;
            try { op = Addressables.LoadAssetAsync<GameObject>(l.levelAssetReference.RuntimeKey); }
            catch (System.Exception e) { SunChasePlugin.Log.LogWarning($"Load {l.id}: {e.Message}"); continue; }
            while (!op.IsDone) yield return null;

            var go = op.Status == AsyncOperationStatus.Succeeded ? op.Result : null;
            var kb = go != null ? go.GetComponentsInChildren<ENV_KillBubble>(true).FirstOrDefault() : null;
            // Levels that are not used are released; the handle of the level that was cut is never
            // released.
            if (kb == null) { Addressables.Release(op); continue; }

            bool cut = false;
            try { cut = Cut(go, kb); }
            catch (System.Exception e) { SunChasePlugin.Log.LogError($"Cutting the bomb out of {l.id}: {e}"); }
            // A failed cut may have made a holder and a level copy already; they go with the level.
            if (!cut) { if (holder != null) Object.Destroy(holder); Addressables.Release(op); continue; }

            SunChasePlugin.Log.LogInfo($"Bomb module cut from {l.id}");
            State = Status.Found;
            yield break;
        }
        SunChasePlugin.Log.LogWarning($"No bomb found in {levels.Count} Shuttered Rift levels.");
        State = Status.Missing;
    }

    private static bool Cut(GameObject level, ENV_KillBubble kb)
    {
        var root = level.transform;
        var all = level.GetComponentsInChildren<MonoBehaviour>(true).Where(m => m != null).ToList();
        // The sequence is the first UT_Timer with an Inspector listener calling GrowTo on this
        // kill bubble.
        var seq = all.OfType<UT_Timer>().FirstOrDefault(t => Events(t).Any(e => Calls(e).Any(c => c.target == kb && c.method == "GrowTo")));
        MonoBehaviour button = null;
        FieldPath buttonEvent = null;
        if (seq != null)
            foreach (var b in all)
            {
                if (b == seq) continue;
                foreach (var p in EventsWithPaths(b))
                    if (Calls(p.Ev).Any(c => c.target == seq || c.target == seq.gameObject)) { button = b; buttonEvent = p.Path; break; }
                if (button != null) break;
            }
        SunChasePlugin.Log.LogInfo($"Bomb: sun {Path(root, kb.transform)}, sequence {(seq != null ? Path(root, seq.transform) : "none")}, " +
                                   $"button {(button != null ? $"{Path(root, button.transform)} ({button.GetType().Name}.{buttonEvent})" : "none")}");

        var keep = new HashSet<Transform>();
        void keepT(Transform t, string why)
        {
            // Ignores the root (keeping it would keep everything) and anything already under a
            // kept transform.
            if (t == null || t == root || !t.IsChildOf(root) || keep.Any(k => t.IsChildOf(k))) return;
            var size = t.GetComponentsInChildren<Transform>(true).Length;
            if (size > MaxModuleSize) { SunChasePlugin.Log.LogInfo($"Bomb: skipped {Path(root, t)} ({size} objects, {why})"); return; }
            // A newly kept ancestor replaces its kept descendants, so keep never holds one entry
            // inside another.
            keep.RemoveWhere(k => k.IsChildOf(t));
            keep.Add(t);
            SunChasePlugin.Log.LogInfo($"Bomb: keep {Path(root, t)} ({size} objects, {why})");
        }
        if (button != null)
        {
            // the button's parent, unless that is the level root
            var parent = (button.transform.parent != null && button.transform.parent != root) ? button.transform.parent : button.transform;
            keepT(parent, "bomb machine");
            keepT(button.transform, "button");
        }
        keepT(kb.transform, "sun");
        if (seq != null) keepT(seq.transform, "sequence");

        // anything one of the kept things drives in a UnityEvent must keep existing on the copy
        var frontier = keep.ToList();
        // Follows event targets for at most three rounds; targets first reached in the last round
        // are kept, but their own events are not scanned.
        for (int pass = 0; pass < 3 && frontier.Count > 0; pass++)
        {
            var next = new List<Transform>();
            foreach (var t in frontier)
                foreach (var mb in t.GetComponentsInChildren<MonoBehaviour>(true))
                    foreach (var e in Events(mb))
                        foreach (var c in Calls(e))
                        {
                            var tt = (c.target as Component)?.transform ?? (c.target as GameObject)?.transform;
                            if (tt == null || keep.Any(k => tt.IsChildOf(k))) continue;
                            keepT(tt, $"{mb.name}.{c.method}");
                            // Only targets that were actually added are scanned next; ones skipped
                            // for size or already covered are not.
                            if (keep.Contains(tt)) next.Add(tt);
                        }
            frontier = next;
        }

        holder = new GameObject("SunChase_Templates");
        // The holder is inactive before the copy is made, so the copy sits in an inactive
        // hierarchy and its behaviours do not start running.
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);

        var copy = Object.Instantiate(level, holder.transform);
        copy.transform.SetPositionAndRotation(root.position, root.rotation);

        SunPath = IndexPath(root, kb.transform);
        SequencePath = seq != null ? IndexPath(root, seq.transform) : null;
        if (button != null) { ButtonPath = IndexPath(root, button.transform); ButtonType = button.GetType(); ButtonEvent = buttonEvent; }
        else ButtonPath = null;

        // the kept transforms, mapped onto the copy
        var keepCopy = new HashSet<Transform>(keep.Select(t => Follow(copy.transform, IndexPath(root, t))));
        var sunC = Follow(copy.transform, SunPath);
        var seqC = SequencePath != null ? Follow(copy.transform, SequencePath) : null;
        var buttonC = ButtonPath != null ? Follow(copy.transform, ButtonPath) : null;
        Prune(copy.transform, keepCopy);
        // Prune only handles children, so the copy root's own components are removed here.
        foreach (var c in copy.GetComponents<Component>().Where(c => c is not Transform).ToList())
            Object.DestroyImmediate(c);
        // Prune destroyed siblings and shifted indices, so the paths are recomputed on the copy;
        // the pre-prune paths are only valid on the source level. A part refused for its size is gone
        // from the copy: without the sun this level gives no bomb.
        if (sunC == null) return false;
        SunPath = IndexPath(copy.transform, sunC);
        SequencePath = seqC != null ? IndexPath(copy.transform, seqC) : null;
        ButtonPath = buttonC != null ? IndexPath(copy.transform, buttonC) : null;

        Template = copy;
        SunChasePlugin.Log.LogInfo($"Bomb module: {copy.GetComponentsInChildren<Transform>(true).Length} objects, components " +
                                   $"{string.Join(", ", copy.GetComponentsInChildren<Component>(true).Select(c => c.GetType().Name).Distinct())}");
        return true;
    }

    /// <summary>Destroys every object under t that is neither kept nor above a kept transform; the
    /// objects above a kept transform stay but lose their components (MonoBehaviours first).</summary>
    private static void Prune(Transform t, HashSet<Transform> keep)
    {
        // Walks backwards because DestroyImmediate removes the child at once and shifts the
        // indices of later siblings.
        for (int i = t.childCount - 1; i >= 0; i--)
        {
            var c = t.GetChild(i);
            if (!keep.Contains(c))
            {
                if (keep.Any(k => k.IsChildOf(c)))
                {
                    // MonoBehaviours go first because a component that another one requires cannot
                    // be destroyed before it; any removal that still throws leaves that component
                    // in place.
                    foreach (var comp in c.GetComponents<Component>().Where(x => x is not Transform).OrderBy(x => x is MonoBehaviour ? 0 : 1).ToList())
                        try { Object.DestroyImmediate(comp); } catch { }
                    Prune(c, keep);
                }
                else Object.DestroyImmediate(c.gameObject);
            }
        }
    }

    /// <summary>The persistent (Inspector) listeners of a UnityEvent.</summary>
    public static IEnumerable<Call> Calls(UnityEventBase ev)
    {
        var calls = Traverse.Create(ev).Field("m_PersistentCalls").Field("m_Calls").GetValue() as IList;
        if (calls == null) yield break;
        foreach (var c in calls)
        {
            var t = Traverse.Create(c);
            yield return new Call { target = t.Field("m_Target").GetValue<Object>(), method = t.Field("m_MethodName").GetValue<string>() };
        }
    }

    /// <summary>UnityEvents on a MonoBehaviour -- fields that are a UnityEvent, or a list of a class holding one.</summary>
    public static IEnumerable<UnityEventBase> Events(MonoBehaviour mb) => EventsWithPaths(mb).Select(x => x.Ev);
    public static IEnumerable<(UnityEventBase Ev, FieldPath Path)> EventsWithPaths(MonoBehaviour mb)
    {
        const BindingFlags f = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        var found = new List<(UnityEventBase Ev, FieldPath Path)>();
        // Stops below MonoBehaviour, and DeclaredOnly keeps each field from being listed once per
        // subclass.
        for (var type = mb.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            foreach (var field in type.GetFields(BindingFlags.DeclaredOnly | f))
            {
                // A field whose read throws is skipped.
                try
                {
                    if (typeof(UnityEventBase).IsAssignableFrom(field.FieldType))
                    {
                        if (field.GetValue(mb) is UnityEventBase direct)
                            found.Add((direct, new FieldPath { field = field }));
                    }
                    else if (typeof(IList).IsAssignableFrom(field.FieldType) && field.FieldType.IsGenericType &&
                             field.FieldType.GetGenericArguments()[0].IsClass &&
                             !typeof(Object).IsAssignableFrom(field.FieldType.GetGenericArguments()[0]))
                    {
                        if (field.GetValue(mb) is not IList list) continue;
                        var holders = field.FieldType.GetGenericArguments()[0].GetFields(BindingFlags.Instance | f)
                            .Where(x => typeof(UnityEventBase).IsAssignableFrom(x.FieldType)).ToList();
                        if (holders.Count == 0) continue;
                        for (int i = 0; i < list.Count; i++)
                            foreach (var sub in holders)
                                if (list[i] != null && sub.GetValue(list[i]) is UnityEventBase listEv)
                                    found.Add((listEv, new FieldPath { field = field, index = i, inner = sub }));
                    }
                }
                catch { }
            }
        return found;
    }

    // ---- paths ----
    /// <summary>A field on the MonoBehaviour's class, and optionally an element of it and a field on that element's class.</summary>
    public class FieldPath
    {
        public FieldInfo field;
        /// <summary>
        /// -1 means field holds the event directly and inner is unused.
        /// </summary>
        public int index = -1;
        public FieldInfo inner;
        public UnityEventBase Get(object o)
        {
            var v = field.GetValue(o);
            // Gives null if the list has since shrunk or the element is null.
            if (index >= 0) v = v is IList l && index < l.Count && l[index] != null ? inner.GetValue(l[index]) : null;
            return v as UnityEventBase;
        }
        public override string ToString() => index < 0 ? field.Name : $"{field.Name}[{index}].{inner.Name}";
    }

    public static int[] IndexPath(Transform root, Transform t)
    {
        var indices = new List<int>();
        // t must be root or below it. For example, a grandchild that is child 2 of child 0 gives
        // [0, 2], and root itself gives an empty array.
        while (t != root) { indices.Insert(0, t.GetSiblingIndex()); t = t.parent; }
        return indices.ToArray();
    }
    public static Transform Follow(Transform root, int[] path)
    {
        var t = root;
        // GetChild throws if an index is past the current child count.
        foreach (var i in path) t = t.GetChild(i);
        return t;
    }
    private static string Path(Transform root, Transform t)
    {
        var parts = new List<string>();
        // Also stops at null, so a transform outside root yields its full path from the scene top.
        while (t != null && t != root) { parts.Insert(0, t.name); t = t.parent; }
        return string.Join("/", parts);
    }
}
