using System;
using System.Linq;
using JetBrains.Annotations;
using UnityEngine;

namespace PieceManager;

[PublicAPI]
public static class SnapPointMaker
{
	// The corners of an upright 2 x 2 panel standing on the piece's origin.
	private static readonly Vector3[] corners = { new(-1f, 0f, 0f), new(1f, 0f, 0f), new(-1f, 2f, 0f), new(1f, 2f, 0f) };

	/// <summary>Gives a prefab without snap points one at each corner; returns how many it has.</summary>
	public static int EnsureSnapPoints(GameObject prefab)
	{
		int existing = prefab.GetComponentsInChildren<Transform>(true).Count(transform => transform != prefab.transform && transform.name.StartsWith("_snappoint", StringComparison.OrdinalIgnoreCase));
		if (existing > 0) return existing;
		foreach (Vector3 corner in corners)
		{
			GameObject point = new("_snappoint");
			point.transform.SetParent(prefab.transform, false);
			point.transform.localPosition = corner;
			// The game only reads snap points' positions; inactive, they do nothing else.
			point.SetActive(false);
		}
		return corners.Length;
	}
}
