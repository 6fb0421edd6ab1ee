/*
 * Stand-in for Valheim's game, network, input and interface classes (global namespace), which
 * cannot be had here: the members that MeldaZo calls, patches or looks up by name, doing the
 * plain thing. One process holds every peer: each player's ZDO is owned by the peer that spawned
 * it, ZNet.As runs code as one peer (that peer acting, its player local), an RPC runs as the
 * peer that owns its target, and Game.Frame runs every player as its owner and the Hud as the
 * viewer's peer. The host sets what the world, the keys and the menus report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Game : MonoBehaviour
{
    public static Game instance;
    /// <summary>
    /// Each character's saved custom data by name, as the profile on disk keeps it.
    /// </summary>
    public static readonly Dictionary<string, Dictionary<string, string>> s_profiles = new();
    private static long s_lastPeer;
    public bool m_shuttingDown;

    /// <summary>
    /// Builds the scene; its parts go with the Game object when it is destroyed.
    /// </summary>
    public void Awake()
    {
        instance = this;
        foreach (var part in new[] { typeof(ZNet), typeof(ZoneSystem), typeof(MessageHud), typeof(Minimap), typeof(InventoryGui), typeof(Chat), typeof(Camera) })
            new GameObject(part.Name, part).transform.SetParent(transform, false);
        new GameObject("Hud", typeof(Canvas), typeof(Hud)).transform.SetParent(transform, false);
    }

    public bool IsShuttingDown() => m_shuttingDown;

    /// <summary>
    /// Spawns a character for a new peer, as that peer's own game does.
    /// </summary>
    public Player SpawnPlayer(string name, Vector3 position)
    {
        Player player = null;
        ZNet.As(++s_lastPeer, () =>
        {
            player = new GameObject(name, typeof(Rigidbody), typeof(ZNetView), typeof(ZSyncAnimation), typeof(Player)).GetComponent<Player>();
            player.m_name = name;
            player.transform.position = position;
            Player.m_localPlayer = player;
            player.OnSpawned();
        });
        return player;
    }

    /// <summary>
    /// One frame: every player runs as its owner, then the Hud as the peer whose screen it is.
    /// </summary>
    public void Frame(float seconds, Player viewer)
    {
        Time.Step(seconds);
        foreach (var player in Player.GetAllPlayers().ToArray()) ZNet.As(player.m_nview.GetZDO().GetOwner(), player.Update);
        ZNet.As(viewer.m_nview.GetZDO().GetOwner(), Hud.instance.Update);
    }
}

public readonly record struct ZDOID(long UserID, uint ID);

public class ZDO(long owner)
{
    private static uint s_lastId;
    private readonly Dictionary<int, long> m_longs = new();
    private readonly Dictionary<int, float> m_floats = new();
    public readonly ZDOID m_uid = new(owner, ++s_lastId);

    public long GetOwner() => owner;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.GetValueOrDefault(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.GetValueOrDefault(hash, defaultValue);
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, float value) => m_floats[hash] = value;
}

public class ZNetView : MonoBehaviour
{
    private readonly Dictionary<string, Action<long, object>> m_functions = new();
    private ZDO m_zdo;

    public void Awake() => m_zdo = new ZDO(ZNet.Acting);
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZNet.Acting;
    public ZDO GetZDO() => m_zdo;

    public void Register<T>(string name, Action<long, T> function) =>
        m_functions[name] = (sender, parameter) => function(sender, (T)parameter);

    /// <summary>
    /// Runs the handler as the peer that owns this view, with the calling peer as sender.
    /// </summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        var sender = ZNet.Acting;
        ZNet.As(m_zdo.GetOwner(), () => m_functions[method](sender, parameters[0]));
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, object>> m_functions = new();

    public void Register<T>(string name, Action<long, T> function) =>
        m_functions[name] = (sender, parameter) => function(sender, (T)parameter);

    /// <summary>
    /// Target 0 reaches every peer, the sender too.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var sender = ZNet.Acting;
        foreach (var peer in ZNet.Peers().Where(peer => targetPeerID == 0 || peer == targetPeerID))
            ZNet.As(peer, () => m_functions[methodName](sender, parameters[0]));
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_worldUID = 7301;

    /// <summary>
    /// The peer whose code runs now.
    /// </summary>
    public static long Acting { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public void OnDestroy() => instance = null;
    public double GetTimeSeconds() => Time.realtimeSinceStartupAsDouble;
    public long GetWorldUID() => m_worldUID;

    public static List<long> Peers() =>
        Player.GetAllPlayers().Select(player => player.m_nview.GetZDO().GetOwner()).Distinct().ToList();

    /// <summary>
    /// Runs the action as the peer, with that peer's player as the local player.
    /// </summary>
    public static void As(long peer, Action action)
    {
        var (acting, local) = (Acting, Player.m_localPlayer);
        Acting = peer;
        Player.m_localPlayer = Player.GetAllPlayers().Find(player => player.m_nview.GetZDO()?.GetOwner() == peer);
        try
        {
            action();
        }
        finally
        {
            (Acting, Player.m_localPlayer) = (acting, local);
        }
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_groundHeight;

    public void Awake() => instance = this;
    public float GetGroundHeight(Vector3 p) => m_groundHeight;
}

public class ZInput
{
    public static ZInput instance { get; } = new();
    /// <summary>
    /// The keys and buttons that each peer holds down, by name: KeyCode names, "Use", "JoyUse".
    /// </summary>
    public static readonly Dictionary<long, HashSet<string>> s_held = new();
    public static bool s_gamepad;
    public Dictionary<string, string> m_bindings = new() { ["Use"] = "E", ["JoyUse"] = "A" };

    public static bool GetKey(KeyCode key, bool logWarning = true) => Held(key.ToString());
    public static bool GetButton(string name) => Held(name);
    public static bool IsGamepadActive() => s_gamepad;
    public string GetBoundKeyString(string name, bool emptyNoneKey = false) => m_bindings[name];

    /// <summary>
    /// The host presses or releases a key or button on the player's machine.
    /// </summary>
    public static void Hold(Player player, string name, bool held)
    {
        var peer = player.m_nview.GetZDO().GetOwner();
        if (!s_held.ContainsKey(peer)) s_held[peer] = new HashSet<string>();
        if (held) s_held[peer].Add(name);
        else s_held[peer].Remove(name);
    }

    private static bool Held(string name) => s_held.TryGetValue(ZNet.Acting, out var keys) && keys.Contains(name);
}

public class Localization
{
    public static Localization instance { get; } = new();
    private readonly Dictionary<string, Dictionary<string, string>> m_words = new();
    private string m_language = "English";

    public void SetLanguage(string language) => m_language = language;

    public void AddWords(string language, IDictionary<string, string> words)
    {
        if (!m_words.ContainsKey(language)) m_words[language] = new Dictionary<string, string>();
        foreach (var word in words) m_words[language][word.Key] = word.Value;
    }

    /// <summary>
    /// Replaces each $key with its text in the selected language; an unknown key stays.
    /// </summary>
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", match =>
        m_words.TryGetValue(m_language, out var words) && words.TryGetValue(match.Groups[1].Value, out var word) ? word : match.Value);
}

public class Hud : MonoBehaviour
{
    public class BuildHud
    {
        public bool SearchFieldFocused;
    }

    public static Hud instance;
    public static bool s_radial;
    public GameObject m_rootObject;
    public TextMeshProUGUI m_hoverName;
    public Image m_crosshair;
    public BuildHud m_buildUi = new();

    public void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform, false);
        m_hoverName = new GameObject("HoverName", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        m_hoverName.transform.SetParent(m_rootObject.transform, false);
        m_crosshair = new GameObject("crosshair", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        m_crosshair.transform.SetParent(m_rootObject.transform, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Player.m_localPlayer) UpdateCrosshair(Player.m_localPlayer, 0f);
    }

    /// <summary>
    /// Names the hovered creature and draws a white crosshair.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        var hover = player.GetHoverCreature();
        m_hoverName.text = hover ? hover.m_name : "";
        m_crosshair.color = Color.white;
    }

    public static bool InRadial() => s_radial;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    /// <summary>
    /// Each message as the local player of the peer that showed it saw it.
    /// </summary>
    public readonly List<(string player, string text)> m_shown = new();

    public void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) =>
        m_shown.Add((Player.m_localPlayer?.GetPlayerName(), Localization.instance.Localize(text)));
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
    }

    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public static Minimap instance;
    public static bool s_textInput;
    public List<SpriteData> m_icons = new();
    public readonly List<PinData> m_pins = new();

    public void Awake() => instance = this;
    public static bool InTextInput() => s_textInput;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = "")
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private bool m_visible;

    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show() => m_visible = true;

    public void Hide() => m_visible = false;
    public static bool IsVisible() => instance && instance.m_visible;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    public void Awake() => instance = this;
    public bool HasFocus() => m_focused;
}

public class Console
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public class TextInput
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public class Menu
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
}

public static class StringExtensionMethods
{
    /// <summary>
    /// The same number for the same text on every machine and run (FNV-1a).
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            var hash = (int)2166136261;
            foreach (var c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}
