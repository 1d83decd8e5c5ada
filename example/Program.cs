// The host's part, and nothing more: loads Jotunn and the plug-in as the mod loader does, starts the
// stand-in game's world, runs a few seconds of frames and prints what was registered. The log is
// written to the console by Jotunn's logger as it goes.
using System;
using Out = System.Console;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using FenneFen;
using HarmonyLib;
using UnityEngine;

string root = AppContext.BaseDirectory;
Chainloader.Load(root, typeof(Jotunn.Main), typeof(FenneFenMod));
GameWorld.Start();
EngineLoop.Run(5f);

Out.WriteLine("== Start");
string cfg = Path.Combine(BepInEx.Paths.ConfigPath, FenneFenMod.PluginGUID + ".cfg");
Out.WriteLine($"Settings file: {cfg} ({(File.Exists(cfg) ? "written" : "missing")})");
Out.WriteLine($"Translations folder: {FenneFenMod.TranslationFilePath} ({(Directory.Exists(FenneFenMod.TranslationFilePath) ? "created" : "missing")})");
Out.WriteLine("$piece_mm_prirario_compost_bin -> " + Localization.instance.Localize("$piece_mm_prirario_compost_bin"));
Out.WriteLine("Asset bundle: " + (FenneFenMod.cwadditions != null ? "loaded" : "missing"));
foreach (var method in Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(FenneFenMod.PluginGUID)))
    Out.WriteLine($"Patched: {method.DeclaringType.Name}.{method.Name}");
Out.WriteLine("Game.isModded: " + Game.isModded);
Out.WriteLine("== Registered");
PieceTable hammer = ZNetScene.instance.GetPrefab("_HammerPieceTable").GetComponent<PieceTable>();
foreach (Piece piece in hammer.m_pieces.Select(p => p.GetComponent<Piece>()).Where(p => p.m_category == "FenneFen"))
{
    string station = piece.m_craftingStation != null ? piece.m_craftingStation.name : "none";
    string cost = string.Join(", ", piece.m_resources.Select(r => $"{r.m_amount} {r.m_resItem.name}"));
    Out.WriteLine($"{piece.name}: {Localization.instance.Localize(piece.m_name)} [{cost}] at {station}");
}
Out.WriteLine("ObjectDB SerpentBait: " + (ObjectDB.instance.GetItemPrefab("SerpentBait") != null));
Out.WriteLine("Portal prefab hash registered: " + Game.instance.PortalPrefabHash.Contains("mm_prirario_portal".GetStableHashCode()));
