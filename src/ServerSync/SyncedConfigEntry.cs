/*
 * Wraps a BepInEx ConfigEntry<T> or a boxed custom value behind one typed Value, with
 * AssignLocalValue deciding where a locally chosen value is stored.
 */
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync
{
	[PublicAPI]
	internal class SyncedConfigEntry<T> : OwnConfigEntryBase
	{
		public readonly ConfigEntry<T> SourceConfig;

		public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

		public override ConfigEntryBase BaseConfig => SourceConfig;

		public T Value
		{
			get => SourceConfig.Value;
			set => SourceConfig.Value = value;
		}

		/// <summary>
		/// With no LocalBaseValue stored, the value goes straight into the config entry; otherwise
		/// only the stored local copy changes.
		/// </summary>
		public void AssignLocalValue(T value)
		{
			if (LocalBaseValue == null)
			{
				Value = value;
			}
			else
			{
				LocalBaseValue = value;
			}
		}
	}

	[PublicAPI]
	internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
	{
		public T Value
		{
			get => (T)BoxedValue;
			set => BoxedValue = value;
		}

		public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default(T), int priority = 0) : base(configSync, identifier, typeof(T), priority)
		{
			Value = value;
		}

		/// <summary>
		/// When localIsOwner is true the value is set directly; otherwise only LocalBaseValue takes
		/// it, leaving Value unchanged.
		/// </summary>
		public void AssignLocalValue(T value)
		{
			if (localIsOwner)
			{
				Value = value;
			}
			else
			{
				LocalBaseValue = value;
			}
		}
	}
}
