// Stand-in for the game's HUD loading screen that fades around a teleport: a plain game, not the real one.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public CanvasGroup m_loadingScreen;

    private void Awake()
    {
        instance = this;
        var screen = new GameObject("LoadingScreen");
        screen.transform.SetParent(transform, false);
        m_loadingScreen = screen.AddComponent<CanvasGroup>();
        m_loadingScreen.alpha = 0f;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Seconds the loading screen takes to fade fully in or out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetFadeDuration(Player player) => 1f;

    /// <summary>The loading screen fades in while the local player teleports, and out after.</summary>
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        float target = player.IsTeleporting() ? 1f : 0f;
        float step = Time.deltaTime / Mathf.Max(0.0001f, GetFadeDuration(player));
        m_loadingScreen.alpha = target > m_loadingScreen.alpha
            ? Mathf.Min(target, m_loadingScreen.alpha + step)
            : Mathf.Max(target, m_loadingScreen.alpha - step);
    }
}

