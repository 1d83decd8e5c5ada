// Small working replacement for the Jotunn modding library: entities (CustomPiece, CustomItem, CustomItemConversion, CustomLocalization).
using System;
using System.Collections.Generic;
using System.Text.Json;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities;

/// <summary>A piece prefab to register in ZNetScene and a piece table (see PieceManager).</summary>
public class CustomPiece
{
    /// <param name="fixReference">Kept for callers; this engine resolves bundle references to game prefabs when the bundle loads.</param>
    public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config)
    {
        PiecePrefab = prefab;
        FixReference = fixReference;
        PieceConfig = config ?? new PieceConfig();
    }

    public GameObject PiecePrefab { get; }
    public Piece Piece => PiecePrefab ? PiecePrefab.GetComponent<Piece>() : null;
    public PieceConfig PieceConfig { get; }
    public bool FixReference { get; }
}

/// <summary>An item prefab to register in ObjectDB and ZNetScene (see ItemManager).</summary>
public class CustomItem
{
    /// <param name="fixReference">Kept for callers; this engine resolves bundle references to game prefabs when the bundle loads.</param>
    public CustomItem(GameObject prefab, bool fixReference)
    {
        ItemPrefab = prefab;
        FixReference = fixReference;
    }

    public GameObject ItemPrefab { get; }
    public ItemDrop ItemDrop => ItemPrefab ? ItemPrefab.GetComponent<ItemDrop>() : null;
    public bool FixReference { get; }
}

/// <summary>An item conversion to add to a station (see ItemManager.AddItemConversion).</summary>
public class CustomItemConversion
{
    public CustomItemConversion(ConversionConfig config)
    {
        Config = config ?? throw new ArgumentNullException(nameof(config));
    }

    public ConversionConfig Config { get; }
}

/// <summary>
/// A plug-in's words per language (keys without '$'). They reach the game's Localization when it sets
/// up a language, and at once when added while a Localization exists (see LocalizationManager).
/// </summary>
public class CustomLocalization
{
    private static readonly JsonSerializerOptions s_json = new() { AllowTrailingCommas = true, ReadCommentHandling = JsonCommentHandling.Skip };
    private readonly Dictionary<string, Dictionary<string, string>> m_languages = new(StringComparer.OrdinalIgnoreCase);

    public void AddTranslation(string language, Dictionary<string, string> words)
    {
        if (string.IsNullOrEmpty(language)) throw new ArgumentException("A language name is needed.", nameof(language));
        if (words == null) throw new ArgumentNullException(nameof(words));
        if (!m_languages.TryGetValue(language, out Dictionary<string, string> table))
            m_languages[language] = table = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, string> pair in words)
            if (!string.IsNullOrEmpty(pair.Key)) table[pair.Key.TrimStart('$')] = pair.Value ?? "";
        LocalizationManager.Instance.OnTranslationsAdded(language);
    }

    /// <summary>Adds a flat JSON object of key → text. Throws JsonException when the text is not one.</summary>
    public void AddJsonFile(string language, string json)
    {
        Dictionary<string, string> words = JsonSerializer.Deserialize<Dictionary<string, string>>(json ?? "", s_json)
            ?? throw new JsonException("A translation file must hold a JSON object of key to text.");
        AddTranslation(language, words);
    }

    /// <summary>The words for a language (empty when it has none).</summary>
    public IReadOnlyDictionary<string, string> GetTranslations(string language) =>
        language != null && m_languages.TryGetValue(language, out Dictionary<string, string> table)
            ? new Dictionary<string, string>(table) : new Dictionary<string, string>();
}
