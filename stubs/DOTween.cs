// Stand-in for DOTween: tweens and sequences over time, advanced by the stand-in engine's frames.
// Easing is linear here. A callback that throws is logged, and the tween goes on.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
	public delegate void TweenCallback ();

	public enum Ease
	{
		/// <summary>
		/// Holds only a few of DOTween's ease types.
		/// </summary>
		Flash, InCubic, InOutCubic, InOutElastic, InOutFlash, InOutSine, InSine, OutSine
	}

	public static class DOTween
	{
		static readonly List<Tween> playing = new List<Tween>();

		public static Sequence Sequence () => new Sequence();
		public static void KillAll () => playing.Clear();

		internal static void Play (Tween tween) => playing.Add(tween);

		/// <summary>
		/// A tween starts in the frame it was made and advances from the next, unless it was put
		/// into a sequence, which runs it instead.
		/// </summary>
		internal static void Step (float deltaTime)
		{
			foreach (var tween in playing.ToList().Where(t => !t.nested))
			{
				tween.elapsed = tween.begun ? tween.elapsed + deltaTime : 0;
				tween.Run(tween.elapsed);
			}
			playing.RemoveAll(t => t.nested || t.complete);
		}

		internal static void Call (TweenCallback callback)
		{
			try
			{
				callback?.Invoke();
			}
			catch (Exception e)
			{
				Debug.LogError(e);
			}
		}
	}

	public abstract class Tween
	{
		internal float duration;
		internal float elapsed;
		internal bool begun, complete, nested;
		internal TweenCallback onComplete;

		protected Tween ()
		{
			DOTween.Play(this);
		}

		/// <summary>Brings the tween to its local time; it completes once that reaches its duration.</summary>
		internal void Run (float time)
		{
			if (complete)
			{
				return;
			}
			if (!begun)
			{
				begun = true;
				Begin();
			}
			Advance(time);
			if (time >= duration)
			{
				complete = true;
				DOTween.Call(onComplete);
			}
		}

		protected virtual void Begin ()
		{
		}

		protected virtual void Advance (float time)
		{
		}
	}

	sealed class CallbackTween : Tween
	{
		internal CallbackTween (TweenCallback callback)
		{
			onComplete = callback;
		}
	}

	public abstract class Tweener : Tween
	{
		internal abstract void SwapToFrom ();
	}

	/// <summary>Moves a value from where it is when it starts to the end value.</summary>
	sealed class Tweener<T> : Tweener
	{
		readonly Func<T> get;
		readonly Action<T> set;
		readonly Func<T, T, float, T> lerp;
		T from, to;
		bool fromGiven;

		internal Tweener (Func<T> get, Action<T> set, T to, float duration, Func<T, T, float, T> lerp)
		{
			this.get = get;
			this.set = set;
			this.to = to;
			this.duration = duration;
			this.lerp = lerp;
		}

		internal override void SwapToFrom ()
		{
			from = to;
			to = get();
			fromGiven = true;
			set(from);
		}

		protected override void Begin ()
		{
			if (!fromGiven)
			{
				from = get();
			}
		}

		protected override void Advance (float time) => set(time >= duration ? to : lerp(from, to, time / duration));
	}

	/// <summary>Runs its tweens and callbacks at their places, in order of place.</summary>
	public sealed class Sequence : Tween
	{
		readonly List<(float at, Tween tween)> items = new List<(float, Tween)>();

		public Sequence Insert (float at, Tween tween)
		{
			tween.nested = true;
			items.Insert(items.FindLastIndex(item => item.at <= at) + 1, (at, tween));
			duration = Math.Max(duration, at + tween.duration);
			return this;
		}

		/// <summary>Adds at the end, also while the sequence plays.</summary>
		public Sequence Append (Tween tween) => Insert(duration, tween);
		public Sequence AppendCallback (TweenCallback callback) => Append(new CallbackTween(callback));
		public Sequence InsertCallback (float at, TweenCallback callback) => Insert(at, new CallbackTween(callback));

		public Sequence PrependInterval (float interval)
		{
			for (var i = 0; i < items.Count; i++)
			{
				items[i] = (items[i].at + interval, items[i].tween);
			}
			duration += interval;
			return this;
		}

		protected override void Advance (float time)
		{
			for (var i = 0; i < items.Count && items[i].at <= time; i++)
			{
				items[i].tween.Run(time - items[i].at);
			}
		}
	}

	public static class TweenSettingsExtensions
	{
		/// <summary>Swaps the start and end values and jumps to the start at once.</summary>
		public static T From<T> (this T tween) where T : Tweener
		{
			tween.SwapToFrom();
			return tween;
		}

		/// <summary>
		/// Returns the tween unchanged, so its easing stays linear; in DOTween the ease changes how
		/// the value moves over the duration.
		/// </summary>
		public static T SetEase<T> (this T tween, Ease ease) where T : Tween => tween;

		public static T OnComplete<T> (this T tween, TweenCallback action) where T : Tween
		{
			tween.onComplete = action;
			return tween;
		}
	}

	public static class ShortcutExtensions
	{
		internal static Tweener To<T> (Func<T> get, Action<T> set, T to, float duration, Func<T, T, float, T> lerp) => new Tweener<T>(get, set, to, duration, lerp);

		internal static float Lerp (float a, float b, float t) => a + (b - a) * t;
		internal static Vector3 Lerp (Vector3 a, Vector3 b, float t) => new Vector3(Lerp(a.x, b.x, t), Lerp(a.y, b.y, t), Lerp(a.z, b.z, t));
		internal static Color Lerp (Color a, Color b, float t) => new Color(Lerp(a.r, b.r, t), Lerp(a.g, b.g, t), Lerp(a.b, b.b, t), Lerp(a.a, b.a, t));

		public static Tweener DOColor (this Image target, Color endValue, float duration) => To(() => target.color, c => target.color = c, endValue, duration, Lerp);
		public static Tweener DOColor (this TextMeshProUGUI target, Color endValue, float duration) => To(() => target.color, c => target.color = c, endValue, duration, Lerp);
		public static Tweener DOScale (this Transform target, float endValue, float duration) => To(() => target.localScale, s => target.localScale = s, new Vector3(endValue, endValue, endValue), duration, Lerp);

		public static Tweener DOMoveX (this Transform target, float endValue, float duration)
		{
			return To(() => target.position.x, x => target.position = new Vector3(x, target.position.y, target.position.z), endValue, duration, Lerp);
		}

		public static Tweener DOMoveY (this Transform target, float endValue, float duration)
		{
			return To(() => target.position.y, y => target.position = new Vector3(target.position.x, y, target.position.z), endValue, duration, Lerp);
		}

		public static Tweener DOLocalMoveY (this Transform target, float endValue, float duration)
		{
			return To(() => target.localPosition.y, y => target.localPosition.y = y, endValue, duration, Lerp);
		}
	}

	public static class DOTweenModuleSprite
	{
		public static Tweener DOColor (this SpriteRenderer target, Color endValue, float duration)
		{
			return ShortcutExtensions.To(() => target.color, c => target.color = c, endValue, duration, ShortcutExtensions.Lerp);
		}
	}
}
