using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using JetBrains.Annotations;

namespace ServerSync
{
	/// <summary>
	/// Carries a mod's synchronized settings from the server to each client over the game's peer
	/// connection, and refuses peers whose version is below the minimum.
	/// </summary>
	[PublicAPI]
	internal class ConfigSync
	{
		private static readonly List<ConfigSync> Instances = new List<ConfigSync>();
		private static readonly ManualLogSource Log = Logger.CreateLogSource("ServerSync");

		public readonly string Name;
		public string DisplayName;
		public string CurrentVersion;
		public string MinimumRequiredVersion;

		private readonly List<OwnConfigEntryBase> configEntries = new List<OwnConfigEntryBase>();
		private readonly List<CustomSyncedValueBase> customValues = new List<CustomSyncedValueBase>();
		// The server's text for each entry it sent, so a local edit can be put back to it.
		private readonly Dictionary<OwnConfigEntryBase, string> serverValues = new Dictionary<OwnConfigEntryBase, string>();
		// Received values must never reach the client's .cfg, so saving is off while they are live.
		private readonly Dictionary<ConfigFile, bool> savingBefore = new Dictionary<ConfigFile, bool>();
		private OwnConfigEntryBase lockedConfig;
		private bool adminOnServer;
		private bool applying;

		public ConfigSync(string name)
		{
			Name = name;
			Instances.Add(this);
		}

		public bool IsSourceOfTruth { get; private set; } = true;
		public event Action<bool> SourceOfTruthChanged;

		/// <summary>
		/// On a client: the server's lock is On and the server did not name this player an admin.
		/// </summary>
		public bool IsLocked => lockedConfig != null && !adminOnServer && ((IConvertible)lockedConfig.BaseConfig.BoxedValue).ToInt32(CultureInfo.InvariantCulture) != 0;

		public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
		{
			// The locking entry is usually added twice (as a setting, then as the lock), and must stay one entry.
			SyncedConfigEntry<T> syncedEntry = configEntries.OfType<SyncedConfigEntry<T>>().FirstOrDefault(entry => entry.SourceConfig == configEntry);
			if (syncedEntry != null)
			{
				return syncedEntry;
			}
			syncedEntry = new SyncedConfigEntry<T>(configEntry);
			configEntries.Add(syncedEntry);
			ConfigDescription description = configEntry.Description;
			if (!description.Tags.OfType<ConfigurationManagerAttributes>().Any())
			{
				// Description is get-only, so the tag goes in through the property's backing field.
				AccessTools.Field(typeof(ConfigEntryBase), "<Description>k__BackingField").SetValue(configEntry,
					new ConfigDescription(description.Description, description.AcceptableValues, description.Tags.Append(new ConfigurationManagerAttributes()).ToArray()));
			}
			configEntry.SettingChanged += (_, _) => OnEntryChanged(syncedEntry);
			return syncedEntry;
		}

		public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
		{
			SyncedConfigEntry<T> syncedEntry = AddConfigEntry(lockingConfig);
			lockedConfig = syncedEntry;
			return syncedEntry;
		}

		internal void AddCustomValue(CustomSyncedValueBase customValue)
		{
			customValues.Add(customValue);
		}

		internal void OnCustomValueChanged(CustomSyncedValueBase customValue)
		{
			if (!applying && IsSourceOfTruth)
			{
				Broadcast();
			}
		}

		/// <summary>
		/// Null when the peer may stay, otherwise why it is refused. Either side being below the
		/// other's minimum refuses, so both ends of a connection log the reason.
		/// </summary>
		internal string RefusalReason(string peerVersion, string peerMinimumVersion)
		{
			if (IsBelow(peerVersion, MinimumRequiredVersion))
			{
				return $"{DisplayName ?? Name}: the peer runs version {peerVersion}, below the minimum required version {MinimumRequiredVersion}.";
			}
			if (IsBelow(CurrentVersion, peerMinimumVersion))
			{
				return $"{DisplayName ?? Name}: this side runs version {CurrentVersion}, below the peer's minimum required version {peerMinimumVersion}.";
			}
			return null;
		}

		/// <summary>
		/// Built on the server for one client: whether that client is an admin, then every
		/// synchronized entry and custom value as text.
		/// </summary>
		internal ZPackage ConfigPackage(bool peerIsAdmin)
		{
			ZPackage package = new ZPackage();
			package.Write(peerIsAdmin);
			List<OwnConfigEntryBase> synced = configEntries.Where(entry => entry.SynchronizedConfig).ToList();
			package.Write(synced.Count);
			foreach (OwnConfigEntryBase entry in synced)
			{
				package.Write(entry.BaseConfig.Definition.Section);
				package.Write(entry.BaseConfig.Definition.Key);
				package.Write(entry.BaseConfig.GetSerializedValue());
			}
			package.Write(customValues.Count);
			foreach (CustomSyncedValueBase customValue in customValues)
			{
				package.Write(customValue.Identifier);
				package.Write(TomlTypeConverter.ConvertToString(customValue.BoxedValue, customValue.Type));
			}
			return package;
		}

		/// <summary>
		/// On the client: the server's values become live, each entry's own value kept in
		/// LocalBaseValue the first time.
		/// </summary>
		internal void ApplyServerConfig(ZPackage package)
		{
			adminOnServer = package.ReadBool();
			SetSourceOfTruth(false);
			applying = true;
			try
			{
				foreach (ConfigFile file in configEntries.Select(entry => entry.BaseConfig.ConfigFile).Distinct().Where(file => !savingBefore.ContainsKey(file)))
				{
					savingBefore[file] = file.SaveOnConfigSet;
					file.SaveOnConfigSet = false;
				}
				for (int count = package.ReadInt(); count > 0; --count)
				{
					ConfigDefinition definition = new ConfigDefinition(package.ReadString(), package.ReadString());
					string value = package.ReadString();
					OwnConfigEntryBase entry = configEntries.FirstOrDefault(own => own.SynchronizedConfig && own.BaseConfig.Definition.Equals(definition));
					if (entry == null)
					{
						continue;
					}
					entry.LocalBaseValue ??= entry.BaseConfig.BoxedValue;
					serverValues[entry] = value;
					entry.BaseConfig.SetSerializedValue(value);
				}
				List<(CustomSyncedValueBase Value, string Text)> received = new List<(CustomSyncedValueBase, string)>();
				for (int count = package.ReadInt(); count > 0; --count)
				{
					string identifier = package.ReadString();
					string text = package.ReadString();
					CustomSyncedValueBase customValue = customValues.FirstOrDefault(own => own.Identifier == identifier);
					if (customValue != null)
					{
						received.Add((customValue, text));
					}
				}
				foreach ((CustomSyncedValueBase customValue, string text) in received.OrderByDescending(pair => pair.Value.Priority))
				{
					customValue.LocalBaseValue ??= customValue.BoxedValue;
					customValue.BoxedValue = TomlTypeConverter.ConvertToValue(text, customValue.Type);
				}
			}
			finally
			{
				applying = false;
			}
			UpdateReadOnly();
		}

		/// <summary>
		/// On leaving the server: every held-back own value becomes live again and saving resumes.
		/// </summary>
		internal void ResetFromServer()
		{
			if (IsSourceOfTruth)
			{
				return;
			}
			applying = true;
			try
			{
				foreach (OwnConfigEntryBase entry in configEntries.Where(entry => entry.LocalBaseValue != null))
				{
					entry.BaseConfig.BoxedValue = entry.LocalBaseValue;
					entry.LocalBaseValue = null;
				}
				foreach (CustomSyncedValueBase customValue in customValues.Where(value => value.LocalBaseValue != null))
				{
					customValue.BoxedValue = customValue.LocalBaseValue;
					customValue.LocalBaseValue = null;
				}
			}
			finally
			{
				applying = false;
			}
			foreach (KeyValuePair<ConfigFile, bool> saving in savingBefore)
			{
				saving.Key.SaveOnConfigSet = saving.Value;
			}
			savingBefore.Clear();
			serverValues.Clear();
			adminOnServer = false;
			SetSourceOfTruth(true);
			UpdateReadOnly();
		}

		private void OnEntryChanged(OwnConfigEntryBase entry)
		{
			if (applying)
			{
				return;
			}
			if (IsSourceOfTruth)
			{
				if (entry.SynchronizedConfig)
				{
					Broadcast();
				}
				return;
			}
			if (!serverValues.TryGetValue(entry, out string serverValue))
			{
				return;
			}
			// A reload that reads back the unchanged own value is no edit: the server's value stays.
			object own = entry.BaseConfig.BoxedValue;
			bool edited = !Equals(own, entry.LocalBaseValue);
			entry.LocalBaseValue = own;
			if (edited && !IsLocked)
			{
				return;
			}
			applying = true;
			try
			{
				entry.BaseConfig.SetSerializedValue(serverValue);
			}
			finally
			{
				applying = false;
			}
		}

		private void SetSourceOfTruth(bool isSource)
		{
			if (IsSourceOfTruth != isSource)
			{
				IsSourceOfTruth = isSource;
				SourceOfTruthChanged?.Invoke(isSource);
			}
		}

		private void UpdateReadOnly()
		{
			foreach (OwnConfigEntryBase entry in configEntries)
			{
				foreach (ConfigurationManagerAttributes attributes in entry.BaseConfig.Description.Tags.OfType<ConfigurationManagerAttributes>())
				{
					attributes.ReadOnly = !IsSourceOfTruth && entry.SynchronizedConfig && IsLocked;
				}
			}
		}

		private void Broadcast()
		{
			if (ZNet.instance == null || !ZNet.instance.IsServer())
			{
				return;
			}
			foreach (ZNetPeer peer in ZNet.instance.GetPeers())
			{
				SendConfig(ZNet.instance, peer);
			}
		}

		private void SendConfig(ZNet znet, ZNetPeer peer)
		{
			bool admin = znet.ListContainsId(znet.m_adminList, peer.m_socket.GetHostName());
			peer.m_rpc.Invoke(Name + " ConfigSync", ConfigPackage(admin));
		}

		private void Connect(ZNet znet, ZNetPeer peer)
		{
			peer.m_rpc.Register(Name + " VersionCheck", (ZRpc _, ZPackage package) => OnVersion(znet, peer, package));
			if (!znet.IsServer())
			{
				peer.m_rpc.Register(Name + " ConfigSync", (ZRpc _, ZPackage package) => ApplyServerConfig(package));
			}
			ZPackage version = new ZPackage();
			version.Write(CurrentVersion ?? string.Empty);
			version.Write(MinimumRequiredVersion ?? string.Empty);
			peer.m_rpc.Invoke(Name + " VersionCheck", version);
		}

		private void OnVersion(ZNet znet, ZNetPeer peer, ZPackage package)
		{
			string reason = RefusalReason(package.ReadString(), package.ReadString());
			if (reason != null)
			{
				Log.LogWarning($"Disconnecting peer {peer.m_socket.GetHostName()}: {reason}");
				znet.Disconnect(peer);
				return;
			}
			// The server sends its values only to a client that passed the version check.
			if (znet.IsServer())
			{
				SendConfig(znet, peer);
			}
		}

		private static bool IsBelow(string version, string minimum)
		{
			if (string.IsNullOrEmpty(minimum))
			{
				return false;
			}
			return Version.TryParse(version, out Version parsed) && Version.TryParse(minimum, out Version parsedMinimum)
				? parsed < parsedMinimum
				: string.CompareOrdinal(version, minimum) < 0;
		}

		[HarmonyPatch(typeof(ZNet), "OnNewConnection")]
		private static class RegisterOnConnection
		{
			[HarmonyPostfix]
			private static void Postfix(ZNet __instance, ZNetPeer peer)
			{
				foreach (ConfigSync configSync in Instances)
				{
					configSync.Connect(__instance, peer);
				}
			}
		}

		[HarmonyPatch(typeof(ZNet), "Disconnect")]
		private static class ResetOnDisconnect
		{
			[HarmonyPostfix]
			private static void Postfix(ZNet __instance)
			{
				// A client has one peer, the server; losing it means leaving.
				if (!__instance.IsServer())
				{
					foreach (ConfigSync configSync in Instances)
					{
						configSync.ResetFromServer();
					}
				}
			}
		}
	}
}
