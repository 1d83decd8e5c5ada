// Stand-in for the game's own assembly: global helpers, localization, game, world start, HUD text
// and Splatform. A plain game, not the real one.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using UnityEngine;
using System.Runtime.CompilerServices;

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public static Camera GetMainCamera() => Camera.main;

    public static float DistanceSqr(Vector3 a, Vector3 b) => (a - b).sqrMagnitude;

    public static float DistanceXZ(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, 0f, a.z - b.z).magnitude;
}

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs and machines (FNV-1a).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            // The game's own stable hash is a different function, so a name hashed here gives
            // another value than in the game; these hashes agree only with each other.
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }

    public static string RemoveRichTextTags(this string text) => Regex.Replace(text ?? "", "<[^>]*>", "");
}

public class Localization
{
    private static Localization m_instance;
    private static Dictionary<string, Dictionary<string, string>> s_gameWords;
    private readonly Dictionary<string, string> m_words = new();
    private string m_language = "English";

    public static Localization instance => m_instance ??= new Localization();

    /// <summary>Switches to a language: the game's own words for it, English where it has none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLanguage(string language)
    {
        m_language = language;
        m_words.Clear();
        s_gameWords ??= LoadGameWords();
        foreach (string lang in new[] { "English", language })
            if (s_gameWords.TryGetValue(lang, out var words))
                foreach (var pair in words) m_words[pair.Key] = pair.Value;
    }

    private static Dictionary<string, Dictionary<string, string>> LoadGameWords()
    {
        using Stream stream = typeof(Localization).Assembly.GetManifestResourceStream("GameData.localization.json");
        using JsonDocument doc = JsonDocument.Parse(stream);
        return doc.RootElement.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.Object)
            .ToDictionary(p => p.Name, p => p.Value.Deserialize<Dictionary<string, string>>());
    }

    public string GetSelectedLanguage() => m_language;

    public void AddWord(string key, string text) => m_words[key] = text;

    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$([A-Za-z0-9_]+)", m => m_words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);

    internal static void Clear() => m_instance = null;
}

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public static bool isModded;
    public List<int> PortalPrefabHash = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        PortalPrefabHash.Add("portal_wood".GetStableHashCode());
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

/// <summary>Loads the game's own content (the prefabs and objects in Data/*.json) once.</summary>
public static class GameData
{
    private static AssetBundle s_bundle;

    public static AssetBundle Load()
    {
        if (s_bundle != null) return s_bundle;
        Assembly assembly = typeof(GameData).Assembly;
        var docs = new List<byte[]>();
        foreach (string name in assembly.GetManifestResourceNames().Where(n => n.StartsWith("GameData.") && n != "GameData.localization.json").OrderBy(n => n))
        {
            using Stream stream = assembly.GetManifestResourceStream(name);
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            docs.Add(memory.ToArray());
        }
        return s_bundle = AssetBundle.LoadFromMemory(docs);
    }
}

/// <summary>
/// Starts and stops the stand-in game's world as the game does when a world loads: the network,
/// scene, item database, zones, map, HUD, sound, English text and a local player.
/// </summary>
public static class GameWorld
{
    public static void Start()
    {
        Localization.instance.SetupLanguage("English");
        new GameObject("_NetSceneRoot").AddComponent<ZNet>();
        ZDOMan.instance = new ZDOMan(ZNet.instance.GetUID());
        ZNet.instance.gameObject.AddComponent<ZNetScene>();
        new GameObject("_GameMain").AddComponent<ObjectDB>();
        ObjectDB.instance.gameObject.AddComponent<Game>();
        ObjectDB.instance.gameObject.AddComponent<ZoneSystem>();
        var gui = new GameObject("_GameMain_GUI");
        gui.AddComponent<Minimap>();
        gui.AddComponent<Hud>();
        gui.AddComponent<MessageHud>();
        gui.AddComponent<InventoryGui>();
        gui.AddComponent<Chat>();
        gui.AddComponent<TextInput>();
        new GameObject("_AudioMan").AddComponent<AudioMan>();
        new GameObject("Main Camera").AddComponent<Camera>();
        var player = new GameObject("Player");
        player.AddComponent<ZNetView>();
        player.AddComponent<Collider>().size = new Vector3(0.8f, 1.8f, 0.8f);
        player.GetComponent<Collider>().center = new Vector3(0f, 0.9f, 0f);
        player.layer = LayerMask.NameToLayer("character");
        player.AddComponent<Player>();
    }

    public static void Stop()
    {
        EngineLoop.Reset();
        ZDOMan.instance = null;
        Player.m_localPlayer = null;
        Console.m_visible = false;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    /// <summary>Every message shown, localized, newest last.</summary>
    public List<string> m_shownMessages = new();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// The message type is ignored here and the text is only recorded, whereas the game shows it on
    /// screen, top left or centred by its type.
    /// </summary>
    public void ShowMessage(MessageType type, string text) => m_shownMessages.Add(Localization.instance.Localize(text));
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_hasFocus;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HasFocus() => m_hasFocus;
}

public class Console : MonoBehaviour
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private TextReceiver m_queuedSign;
    public string m_topic;
    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>
    /// The character limit is ignored here, unlike the game, whose input field keeps the typed text
    /// within it.
    /// </summary>
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_visible = true;
    }

    /// <summary>The player types the text and presses enter.</summary>
    public void OnEnter(string text)
    {
        m_visible = false;
        m_queuedSign?.SetText(text);
        m_queuedSign = null;
    }
}

namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_platform;
        public string m_userID;

        public PlatformUserID(string platform, string userID)
        {
            m_platform = platform;
            m_userID = userID;
        }

        public override string ToString() => m_platform + "_" + m_userID;
    }

    public interface IUser
    {
        PlatformUserID PlatformUserID { get; }
    }

    public interface IDistributionPlatform
    {
        IUser LocalUser { get; }
    }

    /// <summary>The local machine's platform: one user, named by the session.</summary>
    public class LocalPlatform : IDistributionPlatform, IUser
    {
        public IUser LocalUser => this;
        public PlatformUserID PlatformUserID => new("Local", ZNet.instance != null ? ZNet.instance.GetUID().ToString() : "0");
    }

    public static class PlatformManager
    {
        public static IDistributionPlatform DistributionPlatform { get; set; } = new LocalPlatform();
    }
}
