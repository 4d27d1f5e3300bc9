// Stand-in for the game's network layer as one peer sees it: stable hashes, the prefab scene,
// network views with their data objects (values by type, ownership), input buttons, messages to
// the player and localization.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same string gives the same number on every run
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in s) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

public static class ZDOMan
{
    public static readonly long SessionID = 1;
}

public class ZDO
{
    public long m_owner;
    private Vector3 position;
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();

    private T Get<T>(int key, T none) => values.TryGetValue(key, out var v) && v is T t ? t : none;
    public void Set(int key, int v) => values[key] = v;
    public void Set(int key, float v) => values[key] = v;
    public void Set(int key, Vector3 v) => values[key] = v;
    public int GetInt(int key, int none = 0) => Get(key, none);
    public float GetFloat(int key, float none = 0f) => Get(key, none);
    public Vector3 GetVec3(int key, Vector3 none) => Get(key, none);
    public void SetPosition(Vector3 p) => position = p;
    public bool IsOwner() => m_owner == ZDOMan.SessionID;
    public void SetOwner(long owner) => m_owner = owner;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set while the game makes an object that must not join the network, such as the placement ghost.</summary>
    public static bool m_forceDisableInit;
    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit) return;
        m_zdo = new ZDO { m_owner = ZDOMan.SessionID };
        m_zdo.SetPosition(transform.position);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZDOMan.SessionID); }
    internal void Drop() => m_zdo = null;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);

    /// <summary>The network's destroy: the object's data goes, then the object.</summary>
    public void Destroy(GameObject go)
    {
        if (!go) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view) view.Drop();
        UnityEngine.Object.Destroy(go);
    }
}

public static class ZInput
{
    private static readonly HashSet<string> down = new HashSet<string>();
    static ZInput() => Loop.EndOfFrame += down.Clear;
    /// <summary>Stand-in only: the button goes down for the next frame.</summary>
    public static void Press(string button) => down.Add(button);
    public static bool GetButtonDown(string button) => down.Contains(button);
}

public class Localization
{
    public static readonly Localization instance = new Localization();
    private readonly Dictionary<string, string> words = new Dictionary<string, string>
    {
        ["msg_nobuildzone"] = "A mighty force prevents building here",
        ["msg_privatezone"] = "This area is protected",
        ["msg_cantremovenow"] = "This can't be removed right now",
        ["item_hammer"] = "Hammer",
    };
    public void AddWord(string key, string value) => words[key] = value;
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$(\w+)", m => words.TryGetValue(m.Groups[1].Value, out var w) ? w : m.Value);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<string> m_shown = new List<string>();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text)
    {
        text = Localization.instance.Localize(text);
        m_shown.Add(text);
        Console.WriteLine($"[{type}] {text}");
    }
}
