// Stand-in for the Unity engine, which does not run here: only the members that src/ and the host
// call, doing their work. Objects, components and transforms, resources, input, the scene and the
// frame loop that calls the scripts' Start and Update.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public struct Vector2
	{
		public float x, y;

		public Vector2 (float x, float y)
		{
			this.x = x;
			this.y = y;
		}

		public static Vector2 operator + (Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
		public static Vector2 operator - (Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
		public static Vector2 operator - (Vector2 a) => new Vector2(-a.x, -a.y);
		public static Vector2 operator * (Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
		public static implicit operator Vector3 (Vector2 v) => new Vector3(v.x, v.y, 0);
		public static implicit operator Vector2 (Vector3 v) => new Vector2(v.x, v.y);
		public override string ToString () => $"({x:0.##}, {y:0.##})";
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3 (float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static Vector3 operator + (Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator - (Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
	}

	public struct Color
	{
		public float r, g, b, a;

		public Color (float r, float g, float b, float a = 1)
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}

		public static Color clear => new Color(0, 0, 0, 0);
		public static Color black => new Color(0, 0, 0);
		public static Color white => new Color(1, 1, 1);
		public static Color red => new Color(1, 0, 0);
		public static Color yellow => new Color(1, 1, 0);
	}

	public class Object
	{
		public string name;

		/// <summary>
		/// Destroys at once: a GameObject leaves its parent and its scripts leave the frame loop; a
		/// component leaves its GameObject.
		/// </summary>
		public static void Destroy (Object obj)
		{
			if (obj is GameObject gameObject)
			{
				gameObject.transform.SetParent(null, false);
				PlayerLoop.Remove(gameObject);
			}
			else if (obj is Component component)
			{
				component.gameObject.components.Remove(component);
				PlayerLoop.Remove(component as MonoBehaviour);
			}
		}

		/// <summary>
		/// Copies the prefab's tree under parent, keeping each local position. Scripts are made anew;
		/// the engine's own components hold only values, which are copied.
		/// </summary>
		public static GameObject Instantiate (GameObject original, Transform parent)
		{
			var copy = new GameObject(original.name, original.transform.GetType());
			copy.transform.SetParent(parent, false);
			copy.transform.localPosition = original.transform.localPosition;
			copy.transform.localScale = original.transform.localScale;
			foreach (var component in original.components)
			{
				copy.Attach(component is MonoBehaviour ? (Component)Activator.CreateInstance(component.GetType()) : component.Copy());
			}
			foreach (var child in original.transform.children)
			{
				Instantiate(child.gameObject, copy.transform);
			}
			return copy;
		}
	}

	public class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		public Transform transform { get; }

		/// <summary>A RectTransform among the types makes the transform one.</summary>
		public GameObject (string name, params Type[] components)
		{
			this.name = name;
			transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
			transform.gameObject = this;
			foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
			{
				Attach((Component)Activator.CreateInstance(type));
			}
		}

		internal Component Attach (Component component)
		{
			component.gameObject = this;
			components.Add(component);
			if (component is MonoBehaviour behaviour)
			{
				PlayerLoop.Add(behaviour);
			}
			return component;
		}

		public T AddComponent<T> () where T : Component, new() => (T)Attach(new T());
		public T GetComponent<T> () => components.OfType<T>().FirstOrDefault();
		public T GetComponentInChildren<T> () => GetComponentsInChildren<T>().FirstOrDefault();

		public T[] GetComponentsInChildren<T> ()
		{
			return components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		public T GetComponent<T> () => gameObject.GetComponent<T>();
		public T GetComponentInChildren<T> () => gameObject.GetComponentInChildren<T>();
		public T[] GetComponentsInChildren<T> () => gameObject.GetComponentsInChildren<T>();
		internal Component Copy () => (Component)MemberwiseClone();
	}

	public class Behaviour : Component
	{
		public bool enabled = true;
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool started, destroyed;
	}

	/// <summary>No rotation here, and the parent's scale does not reach its children's positions.</summary>
	public class Transform : Component
	{
		Transform parentTransform;
		internal readonly List<Transform> children = new List<Transform>();
		public Vector3 localPosition;
		public Vector3 localScale = new Vector3(1, 1, 1);

		public Transform parent
		{
			get => parentTransform;
			set => SetParent(value, true);
		}

		public void SetParent (Transform newParent, bool worldPositionStays)
		{
			var world = position;
			parentTransform?.children.Remove(this);
			parentTransform = newParent;
			newParent?.children.Add(this);
			if (worldPositionStays)
			{
				position = world;
			}
		}

		public Vector3 position
		{
			get => parentTransform == null ? localPosition : parentTransform.position + localPosition;
			set => localPosition = parentTransform == null ? value : value - parentTransform.position;
		}

		public Transform Find (string name) => children.Find(c => c.gameObject.name == name);
		public Transform GetChild (int index) => children[index];
		public void Translate (Vector3 translation) => localPosition += translation;
		public void Translate (float x, float y, float z) => Translate(new Vector3(x, y, z));
	}

	public class RectTransform : Transform
	{
		public Vector2 sizeDelta;
	}

	public class Sprite : Object
	{
	}

	public class AudioClip : Object
	{
	}

	public class SpriteRenderer : Behaviour
	{
		public Sprite sprite;
		public Color color = Color.white;
		public string sortingLayerName;
		public int sortingOrder;
	}

	/// <summary>There is no sound device here: the source keeps what it was told.</summary>
	public class AudioSource : Behaviour
	{
		public AudioClip clip;
		public float volume = 1;
		public float pitch = 1;
		public bool playOnAwake = true;

		public void PlayOneShot (AudioClip clip, float volumeScale)
		{
		}

		public void Stop ()
		{
		}
	}

	public class BoxCollider2D : Behaviour
	{
		public Vector2 size;
		public Vector2 offset;
	}

	/// <summary>Any sprite or clip is a blank placeholder of that name; prefabs are the host's.</summary>
	public static class Resources
	{
		static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

		/// <summary>A prefab is an asset, not part of the scene, so its scripts never run.</summary>
		public static void AddPrefab (string name, GameObject prefab)
		{
			prefabs[name] = prefab;
			PlayerLoop.Remove(prefab);
		}

		public static T Load<T> (string path) where T : Object
		{
			if (typeof(T) == typeof(GameObject))
			{
				return prefabs.GetValueOrDefault(path) as T;
			}
			var asset = (T)Activator.CreateInstance(typeof(T));
			asset.name = path;
			return asset;
		}
	}

	/// <summary>Runs frames as the engine does: new scripts start, enabled ones update, tweens advance.</summary>
	public static class PlayerLoop
	{
		static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

		internal static void Add (MonoBehaviour behaviour) => behaviours.Add(behaviour);

		internal static void Remove (MonoBehaviour behaviour)
		{
			if (behaviour != null)
			{
				behaviour.destroyed = true;
				behaviours.Remove(behaviour);
			}
		}

		/// <summary>Takes every script of the tree out of the loop.</summary>
		internal static void Remove (GameObject tree)
		{
			foreach (var behaviour in tree.GetComponentsInChildren<MonoBehaviour>())
			{
				Remove(behaviour);
			}
		}

		public static void RunFrame (float deltaTime)
		{
			Time.deltaTime = deltaTime;
			var frame = behaviours.ToList();
			foreach (var behaviour in frame.Where(b => !b.started))
			{
				behaviour.started = true;
				Send(behaviour, "Start");
			}
			foreach (var behaviour in frame.Where(b => b.started && b.enabled))
			{
				Send(behaviour, "Update");
			}
			DG.Tweening.DOTween.Step(deltaTime);
		}

		static void Send (MonoBehaviour behaviour, string message)
		{
			var key = (behaviour.GetType(), message);
			if (!messages.TryGetValue(key, out var method))
			{
				method = messages[key] = key.Item1.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
			}
			// A destroyed script gets no more messages; an exception is logged, and the frame goes on.
			if (method == null || behaviour.destroyed)
			{
				return;
			}
			try
			{
				method.Invoke(behaviour, null);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogError(e.InnerException);
			}
		}
	}

	public enum KeyCode
	{
		Q, W, E
	}

	/// <summary>The host sets what is held down and where the pointer is.</summary>
	public static class Input
	{
		public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
		public static readonly bool[] mouseButtons = new bool[3];
		public static Vector3 mousePosition;

		public static bool GetKeyDown (KeyCode key) => keysDown.Contains(key);
		public static bool GetMouseButton (int button) => mouseButtons[button];
	}

	public static class Screen
	{
		public static int width = 1280;
		public static int height = 720;

		public static void SetResolution (int width, int height, bool fullscreen)
		{
			Screen.width = width;
			Screen.height = height;
		}
	}

	public static class Time
	{
		public static float deltaTime;
	}

	public static class Debug
	{
		public static void Log (object message) => Console.WriteLine(message);
		public static void LogError (object message) => Console.WriteLine("Error: " + message);
	}

	public static class Application
	{
		/// <summary>Tells the host to stop.</summary>
		public static bool quitRequested;

		public static void Quit () => quitRequested = true;
	}

	public static class Random
	{
		static readonly System.Random random = new System.Random();

		public static int Range (int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
		public static float Range (float minInclusive, float maxInclusive) => minInclusive + (float)random.NextDouble() * (maxInclusive - minInclusive);
	}
}

namespace UnityEngine.SceneManagement
{
	/// <summary>The host registers each scene as code that builds it and gives its root objects.</summary>
	public static class SceneManager
	{
		static readonly Dictionary<int, Func<GameObject[]>> scenes = new Dictionary<int, Func<GameObject[]>>();
		public static GameObject[] rootObjects = new GameObject[0];

		public static void AddScene (int buildIndex, Func<GameObject[]> build) => scenes[buildIndex] = build;

		/// <summary>The scene's objects and tweens end; static fields stay.</summary>
		public static void LoadScene (int buildIndex)
		{
			foreach (var root in rootObjects)
			{
				Object.Destroy(root);
			}
			DG.Tweening.DOTween.KillAll();
			rootObjects = scenes[buildIndex]();
		}
	}
}

namespace UnityEngine.Events
{
	public delegate void UnityAction ();
	public delegate void UnityAction<T0> (T0 arg0);

	public class UnityEvent
	{
		readonly List<UnityAction> listeners = new List<UnityAction>();
		public void AddListener (UnityAction call) => listeners.Add(call);
		public void Invoke () => listeners.ForEach(l => l());
	}

	public class UnityEvent<T0>
	{
		readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
		public void AddListener (UnityAction<T0> call) => listeners.Add(call);
		public void Invoke (T0 arg0) => listeners.ForEach(l => l(arg0));
	}
}

namespace UnityEngine.EventSystems
{
	public class PointerEventData
	{
	}

	public interface IPointerEnterHandler
	{
		void OnPointerEnter (PointerEventData eventData);
	}

	public interface IPointerExitHandler
	{
		void OnPointerExit (PointerEventData eventData);
	}

	public interface IPointerClickHandler
	{
		void OnPointerClick (PointerEventData eventData);
	}
}
