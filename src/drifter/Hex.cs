using System;
using System.Collections.Generic;
using UnityEngine;

namespace drifter
{
	/// <summary>
	/// Axial hex coordinates. Hexes are equal, and hash alike, by their coordinates.
	/// </summary>
	public sealed class Hex
	{
		public readonly int q;
		public readonly int r;

		static readonly int[,] directions = { { 1, 0 }, { 1, -1 }, { 0, -1 }, { -1, 0 }, { -1, 1 }, { 0, 1 } };

		Hex (int q, int r)
		{
			this.q = q;
			this.r = r;
		}

		public static Hex H (int q, int r)
		{
			return new Hex(q, r);
		}

		public List<Hex> Neighbors ()
		{
			var neighbors = new List<Hex>();
			for (int i = 0; i < 6; i++)
			{
				neighbors.Add(H(q + directions[i, 0], r + directions[i, 1]));
			}
			return neighbors;
		}

		/// <summary>
		/// Every hex within n steps, this one included.
		/// </summary>
		public List<Hex> InRangeOf (int n)
		{
			var hexes = new List<Hex>();
			for (int dq = -n; dq <= n; dq++)
			{
				for (int dr = Math.Max(-n, -dq - n); dr <= Math.Min(n, -dq + n); dr++)
				{
					hexes.Add(H(q + dq, r + dr));
				}
			}
			return hexes;
		}

		public int DistanceTo (Hex other)
		{
			int dq = q - other.q;
			int dr = r - other.r;
			return (Math.Abs(dq) + Math.Abs(dr) + Math.Abs(dq + dr)) / 2;
		}

		/// <summary>
		/// The centre of this hex in a flat-topped layout of hexes of the given size.
		/// </summary>
		public Vector2 ToWorldFlat (Vector2 size)
		{
			return drifter.Extensions.V2(size.x * 1.5f * q, size.y * MathF.Sqrt(3) * (r + q / 2f));
		}

		public override bool Equals (object obj)
		{
			return obj is Hex other && q == other.q && r == other.r;
		}

		public override int GetHashCode ()
		{
			return HashCode.Combine(q, r);
		}

		public override string ToString ()
		{
			return $"({q}, {r})";
		}
	}
}
