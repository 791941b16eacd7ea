/*
 * Adds itself to the given BuildPiece's Conversions list when constructed. It holds Input and
 * Output item names and has an internal pair of string config entries.
 */
using BepInEx.Configuration;
using JetBrains.Annotations;
using UnityEngine;

namespace PieceManager;

[PublicAPI]
public class Conversion
{
	internal ConversionConfig config;
	public string Input = null!;
	public string Output = null!;
	

	public Conversion(BuildPiece conversionPiece)
	{
		conversionPiece.Conversions.Add(this);
	}

	internal class ConversionConfig
	{
		public ConfigEntry<string> input = null!;
		public ConfigEntry<string> output = null!;
	}
}
