/*
 * Keeps per-tier options as boxed values under string keys and reads them back through typed
 * getters, each returning the given default when the key is absent.
 */
namespace DeadGodLocations.Gen;

using System;
using System.Collections.Generic;

/// <summary>Per-tier generation options with typed lookups and defaults.</summary>
public sealed class TierOptions : Dictionary<string, object>
{
	/// <summary>
	/// Convert lets a stored value of any numeric type be read here.
	/// </summary>
	public double F(string key, double def) => TryGetValue(key, out var v) ? Convert.ToDouble(v) : def;
	public int I(string key, int def) => TryGetValue(key, out var v) ? Convert.ToInt32(v) : def;
	/// <summary>
	/// A direct cast: a stored value of another type throws.
	/// </summary>
	public bool B(string key, bool def) => TryGetValue(key, out var v) ? (bool)v : def;
	public string S(string key, string def) => TryGetValue(key, out var v) ? (string)v : def;
	public Col C(string key, Col def) => TryGetValue(key, out var v) ? (Col)v : def;
}
