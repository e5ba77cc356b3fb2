/*
 * Wraps Unity's global random generator in helpers for ints, floats, colours, vectors, list picks
 * and in-place shuffles, so they all draw from the same generator state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace drifter
{
	public static class RandomExtensions
	{
		public static T RandItem <T> (this List <T> items) 
		{
			// The integer upper bound is exclusive, so every index from 0 to Count - 1 can be
			// picked; an empty list gives index 0 and throws.
			return items [RandInt(0, items.Count)];
		}

		public static void Shuffle<T> (this IList<T> list)
		{
			int n = list.Count;
			while (n > 1) 
			{
				n--;
				// Fisher–Yates step: k is drawn from 0 to n inclusive, so an item may stay where
				// it is.
				int k = RandInt(0, n + 1);
				T value = list[k];
				list[k] = list[n];
				list[n] = value;
			}
		}

		public static int RandInt (int from, int to)
		{
			return UnityEngine.Random.Range(from, to);
		}
		public static float RandFloat (float from, float to)
		{
			return UnityEngine.Random.Range(from, to);
		}

		public static Color RandColor (float from, float to)
		{
			return drifter.Extensions.C(RandFloat(from, to), RandFloat(from, to), RandFloat(from, to));
		}

		public static Vector2 RandV2 (Vector2 from, Vector2 to)
		{
			return drifter.Extensions.V2(RandFloat(from.x, to.x), RandFloat(from.y, to.y));
		}

		public static Vector3 RandV3 (Vector3 from, Vector3 to)
		{
			return drifter.Extensions.V3(RandFloat(from.x, to.x), RandFloat(from.y, to.y), RandFloat(from.z, to.z));
		}

		public static bool Probability (float p)
		{
			return UnityEngine.Random.Range(0f, 1f) <= p;
		}
	}
}
