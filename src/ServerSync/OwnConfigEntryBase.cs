/*
 * Base for wrapped BepInEx entries: a local value slot and a sync flag that starts on.
 */
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync
{
	[PublicAPI]
	internal abstract class OwnConfigEntryBase
	{
		public object LocalBaseValue;
		public abstract ConfigEntryBase BaseConfig { get; }
		public bool SynchronizedConfig = true;
	}
}
