namespace DeadGodLocations.Gen;

using System;

/// <summary>Fused multiply-add, computed in software.</summary>
public static class SoftFma
{
	/// <summary>
	/// This constant splits a double into two halves whose pairwise products are exact, so
	/// TwoProduct can recover the rounding error.
	/// </summary>
	private const double Split = 134217729.0; // 2^27 + 1

	/// <summary>TwoProduct: p + e equals a*b exactly (Dekker's product).</summary>
	private static void TwoProduct(double a, double b, out double p, out double e)
	{
		p = a * b;
		double aHi = Split * a - (Split * a - a), aLo = a - aHi;
		double bHi = Split * b - (Split * b - b), bLo = b - bHi;
		e = (aHi * bHi - p) + aHi * bLo + aLo * bHi + aLo * bLo;
	}

	/// <summary>TwoSum: s + e equals a + b exactly.</summary>
	private static void TwoSum(double a, double b, out double s, out double e)
	{
		s = a + b;
		double bb = s - a;
		e = (a - (s - bb)) + (b - bb);
	}

	private static double AddRoundToOdd(double a, double b)
	{
		TwoSum(a, b, out double s, out double e);
		// An exact or non-finite sum needs no adjustment.
		if (e == 0 || double.IsInfinity(s) || double.IsNaN(s))
			return s;
		long bits = BitConverter.DoubleToInt64Bits(s);
		// An odd last bit marks the result as inexact, so the final add in Fma rounds only once.
		if ((bits & 1) != 0)
			return s; // already odd
		// Step to the neighbouring double of s on the side of e.
		bool up = e > 0;
		if (s == 0) return up ? double.Epsilon : -double.Epsilon;
		if ((s > 0) == up) bits += 1; else bits -= 1;
		return BitConverter.Int64BitsToDouble(bits);
	}

	/// <summary>Adds c to the exact product, folding the product's tail in with round-to-odd.</summary>
	public static double Fma(double a, double b, double c)
	{
		// With zero or non-finite inputs the product has no rounding to lose, so the plain
		// expression is used.
		if (a == 0 || b == 0 || double.IsInfinity(a) || double.IsInfinity(b) ||
			double.IsNaN(a) || double.IsNaN(b) || double.IsInfinity(c) || double.IsNaN(c))
			return a * b + c;

		TwoProduct(a, b, out double p, out double ep);
		if (double.IsInfinity(p))
			return a * b + c; // overflow: same ±inf / NaN answer either way

		// p + ep is a*b exactly; now add c as an error-free pair.
		TwoSum(c, p, out double h, out double l);
		// The tails of the product and of the sum are folded with round-to-odd, so h + lo rounds
		// just once.
		double lo = AddRoundToOdd(l, ep);
		return h + lo;
	}
}
