// Small working replacement for the Jotunn modding library: SynchronizationManager (client side of server-synced settings) and ConfigFileExtensions.BindConfigInOrder.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;

namespace Jotunn.Managers
{
    /// <summary>Arguments of SynchronizationManager.OnConfigurationSynchronized: the settings file that took the server's values.</summary>
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public ConfigurationSynchronizationEventArgs(ConfigFile configFile) => ConfigFile = configFile;

        public ConfigFile ConfigFile { get; }
    }

    /// <summary>
    /// Client side of server-synced settings: knows which entries were bound synced (by
    /// BindConfigInOrder), takes the server's values for those, and reports the settings window closing.
    /// </summary>
    public class SynchronizationManager
    {
        private readonly List<ConfigEntryBase> m_syncedEntries = new();

        public static SynchronizationManager Instance { get; } = new();

        /// <summary>Raised when the in-game settings window closes (after it set the values).</summary>
        public static event Action OnConfigurationWindowClosed;

        /// <summary>Raised after server values were applied (sender: the SynchronizationManager).</summary>
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        internal void RecordEntry(ConfigEntryBase entry, bool synced)
        {
            m_syncedEntries.Remove(entry);
            if (synced) m_syncedEntries.Add(entry);
        }

        /// <summary>
        /// Sets every synced entry of <paramref name="config"/> that the server sent to the server's
        /// serialized value (local entries are left alone), then raises OnConfigurationSynchronized.
        /// </summary>
        public void ApplyServerConfiguration(ConfigFile config, IDictionary<(string section, string key), string> serverValues)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (serverValues == null) throw new ArgumentNullException(nameof(serverValues));
            foreach (ConfigEntryBase entry in m_syncedEntries.ToArray())
                if (entry.ConfigFile == config
                    && serverValues.TryGetValue((entry.Definition.Section, entry.Definition.Key), out string value))
                    entry.SetSerializedValue(value);
            var args = new ConfigurationSynchronizationEventArgs(config);
            EventHandler<ConfigurationSynchronizationEventArgs> handlers = OnConfigurationSynchronized;
            if (handlers == null) return;
            foreach (EventHandler<ConfigurationSynchronizationEventArgs> handler in handlers.GetInvocationList())
            {
                try { handler(this, args); }
                catch (Exception e) { Logger.LogError("An OnConfigurationSynchronized handler threw: " + e); }
            }
        }

        /// <summary>Called by the in-game settings window when it closes; raises OnConfigurationWindowClosed.</summary>
        public void ConfigurationWindowClosed()
        {
            Action handlers = OnConfigurationWindowClosed;
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Logger.LogError("An OnConfigurationWindowClosed handler threw: " + e); }
            }
        }
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        private static readonly ConditionalWeakTable<ConfigFile, StrongBox<int>> s_bound = new();

        /// <summary>
        /// Binds a setting and tags it with ConfigurationManagerAttributes: Order (call order: the
        /// first bound in a file gets 0, the next -1, …, so listing by descending Order keeps call
        /// order; <paramref name="order"/> overrides it) and IsAdminOnly = synced. Records whether
        /// the entry takes the server's value (synced) or stays local.
        /// </summary>
        public static ConfigEntry<T> BindConfigInOrder<T>(this ConfigFile config, string section, string key, T defaultValue,
            string description, bool synced = true, int? order = null, AcceptableValueBase acceptableValues = null)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            StrongBox<int> bound = s_bound.GetOrCreateValue(config);
            var attributes = new ConfigurationManagerAttributes { Order = order ?? -bound.Value, IsAdminOnly = synced };
            ConfigEntry<T> entry = config.Bind(section, key, defaultValue,
                new ConfigDescription(description ?? string.Empty, acceptableValues, attributes));
            bound.Value++;
            SynchronizationManager.Instance.RecordEntry(entry, synced);
            return entry;
        }
    }
}
