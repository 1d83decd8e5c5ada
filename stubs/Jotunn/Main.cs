// Small working replacement for the Jotunn modding library: the Jotunn plug-in and its Harmony patches on the game.
using HarmonyLib;
using BepInEx;
using Jotunn.Managers;

namespace Jotunn;

/// <summary>
/// The library's plug-in. Its Awake patches the game once per process: after every ObjectDB.Awake
/// (each new world) it raises PrefabManager.OnVanillaPrefabsAvailable, then registers everything
/// added through the managers; after every Localization.SetupLanguage it feeds the custom words.
/// </summary>
[BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
public class Main : BaseUnityPlugin
{
    public const string ModGuid = "com.jotunn.jotunn";

    private static Harmony s_harmony;

    private void Awake()
    {
        if (s_harmony != null) return;
        s_harmony = new Harmony(ModGuid);
        s_harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"),
            postfix: new HarmonyMethod(typeof(Main), nameof(ObjectDBAwakePostfix)));
        s_harmony.Patch(AccessTools.Method(typeof(Localization), "SetupLanguage"),
            postfix: new HarmonyMethod(typeof(Main), nameof(SetupLanguagePostfix)));
        Jotunn.Logger.LogInfo("Patched ObjectDB.Awake and Localization.SetupLanguage");
    }

    private static void ObjectDBAwakePostfix(ObjectDB __instance)
    {
        PrefabManager.RaiseVanillaPrefabsAvailable();
        Registrar.RegisterAll(__instance);
    }

    private static void SetupLanguagePostfix(Localization __instance) => LocalizationManager.Instance.FeedWords(__instance);
}
