using System;
using JetBrains.Annotations;

namespace ServerSync
{
	[PublicAPI]
	internal abstract class CustomSyncedValueBase
	{
		/// <summary>
		/// This side's own value while the server's is live; null when nothing is held back.
		/// </summary>
		public object LocalBaseValue;
		public readonly string Identifier;
		public readonly Type Type;
		public readonly int Priority;
		/// <summary>
		/// True while this side decides the value: on the server, or with no server connected.
		/// </summary>
		protected bool localIsOwner;
		private readonly ConfigSync configSync;
		private object boxedValue;

		protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
		{
			this.configSync = configSync;
			Identifier = identifier;
			Type = type;
			Priority = priority;
			localIsOwner = configSync.IsSourceOfTruth;
			configSync.SourceOfTruthChanged += isSource => localIsOwner = isSource;
			configSync.AddCustomValue(this);
		}

		public object BoxedValue
		{
			get => boxedValue;
			set
			{
				boxedValue = value;
				configSync.OnCustomValueChanged(this);
			}
		}
	}
}
