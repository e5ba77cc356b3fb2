/*
 * Shorthands that build vectors and colours, load a sprite, clip or prefab copy from Resources by
 * name, and run an action over a sequence with a running index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace drifter
{
	public static class Extensions
	{
		public static Vector2 V2 (float x, float y)
		{
			return new Vector2(x, y);
		}

		public static Vector3 V3 (float x, float y, float z = 0)
		{
			return new Vector3(x, y, z);
		}

		public static Color C (float r, float g, float b, float a = 1)
		{
			return new Color(r, g, b, a);
		}

		public static Sprite Sprite (this string name)
		{
			return Resources.Load<Sprite>(name);
		}

		public static AudioClip Sound (this string name)
		{
			return Resources.Load<AudioClip>(name);
		}

		/// <summary>
		/// A new copy of the prefab resource of that name, under parent.
		/// </summary>
		public static GameObject Instance (this string prefab, Transform parent)
		{
			return UnityEngine.Object.Instantiate(Resources.Load<GameObject>(prefab), parent);
		}

		public static void ForEachIndexed <T> (this IEnumerable<T> items, Action<int, T> action)
		{
			// The index counts items in enumeration order from 0, so over {a, b} the action gets
			// (0, a) and then (1, b).
			int i = 0;
			foreach (T item in items)
			{
				action(i++, item);
			}
		}
	}
}
