namespace FenneFen.Producers;

using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// Named-child lookup and sound helpers shared by the producer prefabs.
/// </summary>
internal static class ProducerVisuals
{
    internal static GameObject FindChildRecursive(Transform parent, string childName)
    {
        // Depth-first search: the first match found is returned, even if a shallower match exists
        // in a later branch.
        foreach (Transform child in parent)
        {
            if (child.name == childName)
            {
                return child.gameObject;
            }

            GameObject found = FindChildRecursive(child, childName);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    private static AudioMixer _sfxMixer;
    private static AudioMixerGroup _sfxGroup;

    /// <summary>
    /// Give every ZSFX under the prefab the stable hash of <paramref name="key"/>.
    /// </summary>
    internal static void AssignSfxHash(GameObject prefab, string key)
    {
        // A stable hash is used so every peer gets the same value for the same key.
        int hash = key.GetStableHashCode();
        foreach (ZSFX sfx in prefab.GetComponentsInChildren<ZSFX>(true))
        {
            sfx.m_hash = hash;
        }
    }

    // --- sfx -----------------------------------------------------------------

    /// <summary>
    /// Remove every ZSFX under the root from AudioMan's looping list without destroying it,
    /// and re-enable its concurrency handling.
    /// </summary>
    internal static void UnregisterLoopingSfx(GameObject root)
    {
        if (root == null || AudioMan.instance == null)
        {
            return;
        }

        foreach (ZSFX sfx in root.GetComponentsInChildren<ZSFX>(true))
        {
            // A looping sound left in the list would keep the inactive child tracked once it is
            // disabled.
            AudioMan.instance.m_loopingSfx.Remove(sfx);
            sfx.ConcurrencyEnable();
        }
    }

    /// <summary>
    /// Turn a producer SFX child on or off; turning it off first unregisters its loops.
    /// Unchanged state is a no-op.
    /// </summary>
    internal static void SetSfxEnabled(GameObject sfx, bool enabled)
    {
        // Returns early when the state is already right, so repeated repaints do not unregister
        // the loops again.
        if (sfx == null || sfx.activeSelf == enabled)
        {
            return;
        }

        if (!enabled)
        {
            // Unregistered before SetActive(false) so the loops are out of the list before the
            // object goes inactive.
            UnregisterLoopingSfx(sfx);
        }

        sfx.SetActive(enabled);
    }

    // --- volume --------------------------------------------------------------

    /// <summary>
    /// Set the volume modifier of every ZSFX under the root to <paramref name="volume"/>,
    /// clamped to 0 (silent) .. 1 (full as baked in).
    /// </summary>
    internal static void SetSfxVolume(GameObject root, float volume)
    {
        if (root == null)
        {
            return;
        }

        volume = Mathf.Clamp01(volume);
        foreach (ZSFX sfx in root.GetComponentsInChildren<ZSFX>(true))
        {
            sfx.SetVolumeModifier(volume);
        }
    }

    /// <summary>
    /// Route every AudioSource under the root to the game master mixer's SFX group.
    /// Idempotent.
    /// </summary>
    internal static void RouteAudioToSfx(GameObject root)
    {
        if (root == null)
        {
            return;
        }

        AudioMixerGroup group = GetSfxGroup();
        if (group == null)
        {
            return;
        }

        foreach (AudioSource audio in root.GetComponentsInChildren<AudioSource>(true))
        {
            audio.outputAudioMixerGroup = group;
        }
    }

    private static AudioMixerGroup GetSfxGroup()
    {
        AudioMixer master = AudioMan.instance != null
            ? AudioMan.instance.m_masterMixer
            : null;
        if (master == null)
        {
            return null;
        }

        // The group lookup runs again only when the mixer instance changes; otherwise the cached
        // group is reused.
        if (master != _sfxMixer)
        {
            _sfxMixer = master;
            // The empty pattern matches every group, so the search over all of them finds SFX by
            // name, ignoring case.
            _sfxGroup = System.Array.Find(master.FindMatchingGroups(string.Empty),
                g => g != null && string.Equals(g.name, "SFX", System.StringComparison.OrdinalIgnoreCase));
        }

        return _sfxGroup;
    }

}
