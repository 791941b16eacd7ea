/*
 * Holds a single nullable ReadOnly flag whose starting value is false.
 */
using JetBrains.Annotations;

namespace ServerSync
{
	internal class ConfigurationManagerAttributes
	{
		[UsedImplicitly] public bool? ReadOnly = false;
	}
}
