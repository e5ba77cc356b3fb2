// The host, since no Unity runs here: it builds scene 0 and the prefabs in code, runs the stand-in
// engine's frames, and passes typed commands in and what the screen shows out.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using drifter;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Drives the game from standard input: Main feeds each line to Run, which turns it into input
/// state, pointer events or frames, and Look and LookAt print what is showing.
/// </summary>
public static class Program
{
	/// <summary>
	/// Frames run at a fixed step of 1/30 s, so "wait 1.5" runs 45 frames.
	/// </summary>
	const int FramesPerSecond = 30;
	/// <summary>
	/// The hex that last got OnPointerEnter, so the next hover can send it OnPointerExit first.
	/// </summary>
	static TerrainHex hovered;

	/// <summary>
	/// Board characters keyed by terrain sprite name; Symbol gives '?' for a name not listed.
	/// </summary>
	static readonly Dictionary<string, char> terrainSymbols = new Dictionary<string, char>
	{
		[Game.DeepForest.spriteName] = 'F', [Game.Forest.spriteName] = 'f', [Game.Slashed.spriteName] = 'x',
		[Game.Grass.spriteName] = '.', [Game.Ocean.spriteName] = '~'
	};

	public static void Main ()
	{
		Start();
		string line;
		// Quit is checked before each read, so a command that quits ends the host without reading
		// another line.
		while (!Application.quitRequested && (line = Console.ReadLine()) != null)
		{
			Run(line);
		}
	}

	public static void Start ()
	{
		// The prefabs are made and registered first; AddPrefab takes their scripts out of the
		// frame loop, so this template TerrainHex never gets Start or Update.
		var hex = new GameObject("Hex", typeof(TerrainHex));
		// Symbol and LookAt find these renderers by child name, so the names must stay as they
		// are.
		foreach (var part in new[] { "Terrain", "Hover", "Flash", "Target", "Fog", "Spell", "Combo" })
		{
			Make(part, hex.transform, typeof(SpriteRenderer));
		}
		// Nothing shows a combo in this slot until a spell puts one there.
		hex.transform.Find("Combo").GetComponent<SpriteRenderer>().enabled = false;
		// LookAt reads the hex label as the first TextMeshProUGUI in the hex tree, which is this
		// one under Target.
		Label("Label", UI("Canvas", hex.transform.Find("Target")).transform);
		Resources.AddPrefab("Hex", hex);

		var page = UI("Spellpage", null, typeof(Image));
		Label("Description", page.transform);
		Resources.AddPrefab("Spellpage", page);

		var box = UI("DialogueBox", null, typeof(DialogueBox), typeof(BoxCollider2D));
		Label("Text", box.transform);
		UI("Next", UI("Background", box.transform, typeof(Image)).transform, typeof(Image));
		Resources.AddPrefab("DialogueBox", box);

		foreach (var building in new[] { "City", "Camp" })
		{
			var prefab = new GameObject(building);
			Make("Sprite", prefab.transform, typeof(SpriteRenderer));
			Resources.AddPrefab(building, prefab);
		}

		// LoadScene calls BuildScene; its return order makes the Game rootObjects[0] (GameRoot)
		// and the camera rootObjects[1], as Look expects.
		SceneManager.AddScene(0, BuildScene);
		SceneManager.LoadScene(0);
	}

	/// <summary>Scene 0: the Game with its canvas, overlay and music, and the camera.</summary>
	static GameObject[] BuildScene ()
	{
		var game = new GameObject("Game");
		// The ToggleGroup lets one spell toggle at a time stay on.
		var canvas = UI("Canvas", game.transform, typeof(ToggleGroup)).transform;
		UI("QuitButton", canvas, typeof(Button));
		UI("RestartButton", canvas, typeof(Button));
		UI("EndTurnButton", canvas, typeof(Button));
		UI("MuteButton", canvas, typeof(Button), typeof(Image)).GetComponent<Image>().sprite = "soundButton".Sprite();
		Label("Label", UI("EssenceBox", canvas).transform);
		var intro = UI("Intro", canvas, typeof(Image)).transform;
		Label("Title", intro);
		Label("Credits", intro);
		Label("Title", UI("GameOver", canvas, typeof(Image)).transform);
		var victory = UI("Victory", canvas, typeof(Image)).transform;
		Label("Title", victory);
		Label("ThankYou", victory);
		// The tooltip label sits in a box, which Tooltip moves to where the tip is asked for.
		UI("Tooltip", UI("TooltipBox", canvas).transform, typeof(TextMeshProUGUI), typeof(Tooltip));
		// The spell buttons come before the Game component, so they start first.
		foreach (var (name, hotkey, spell) in new[] { ("VitalCharm", "q", Game.Charm), ("WardOfOvergrowth", "w", Game.Overgrowth), ("DistantSight", "e", Game.Sight) })
		{
			var button = UI(name, canvas, typeof(Toggle), typeof(SpellButton));
			button.GetComponent<SpellButton>().hotkey = hotkey;
			var toggle = button.GetComponent<Toggle>();
			// The group is set before isOn, so turning Sight on goes through the group and turns
			// any other toggle that is on off.
			toggle.group = canvas.GetComponent<ToggleGroup>();
			toggle.isOn = spell == Game.Sight;
			UI("Image", button.transform, typeof(Image)).GetComponent<Image>().sprite = spell.sprite.Sprite();
		}
		Label("Tooltip", UI("Overlay", game.transform).transform);
		Make("Music", game.transform, typeof(AudioSource)).GetComponent<AudioSource>().volume = 0.5f;
		game.AddComponent<Game>();
		return new[] { game, new GameObject("Main Camera", typeof(Scroller)) };
	}

	static GameObject Make (string name, Transform parent, params Type[] components)
	{
		var obj = new GameObject(name, components);
		obj.transform.SetParent(parent, false);
		return obj;
	}

	/// <summary>
	/// Adding RectTransform to the types makes the GameObject constructor give the object a
	/// RectTransform.
	/// </summary>
	static GameObject UI (string name, Transform parent, params Type[] components) => Make(name, parent, components.Append(typeof(RectTransform)).ToArray());
	static void Label (string name, Transform parent) => UI(name, parent, typeof(TextMeshProUGUI));

	static Transform GameRoot => SceneManager.rootObjects[0].transform;

	public static void Run (string line)
	{
		// A blank or all-space line splits to nothing, so FirstOrDefault gives null and the
		// command does nothing.
		var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		try
		{
			switch (words.FirstOrDefault())
			{
				case null:
					break;
				case "wait":
					// The cast truncates: "wait 0.04" is 1.2 frames, so 1 runs; a negative time
					// runs none.
					Frames((int)(float.Parse(words[1], CultureInfo.InvariantCulture) * FramesPerSecond));
					break;
				case "key":
					// The key parses without regard to case ("key q" is KeyCode.Q) and is down for
					// exactly one frame, so GetKeyDown sees it once.
					Input.keysDown.Add(Enum.Parse<KeyCode>(words[1], true));
					Frames(1);
					Input.keysDown.Clear();
					break;
				case "hover":
					hovered?.OnPointerExit(new PointerEventData());
					hovered = HexAt(words);
					hovered.OnPointerEnter(new PointerEventData());
					break;
				case "click" when words.Length == 3:
					HexAt(words).OnPointerClick(new PointerEventData());
					break;
				case "click":
					// Without an open dialogue, target is null and the click throws; the catch
					// below prints that.
					var target = words[1] == "DialogueBox" ? GameRoot.GetComponent<Game>().dialogueActive?.transform : GameRoot.Find("Canvas").Find(words[1]);
					target.GetComponent<IPointerClickHandler>().OnPointerClick(new PointerEventData());
					break;
				case "drag":
					// Button 1 is held for one frame while the pointer moves by the two offsets;
					// the pointer position adds up over drags.
					Input.mouseButtons[1] = true;
					Input.mousePosition += new Vector3(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture), 0);
					Frames(1);
					Input.mouseButtons[1] = false;
					break;
				case "look" when words.Length == 3:
					LookAt(HexAt(words));
					break;
				case "look":
					Look();
					break;
				default:
					Console.WriteLine($"Unknown command: {line}");
					break;
			}
		}
		catch (Exception e)
		{
			// Bad numbers, unknown keys, missing hexes or objects are all reported here, and the
			// host reads on.
			Console.WriteLine($"Could not do '{line}': {e.Message}");
		}
	}

	static void Frames (int count)
	{
		for (var i = 0; i < count; i++)
		{
			PlayerLoop.RunFrame(1f / FramesPerSecond);
		}
	}

	static TerrainHex HexAt (string[] words)
	{
		// First throws when no hex has these coordinates, and Run reports it.
		var at = Hex.H(int.Parse(words[1]), int.Parse(words[2]));
		return GameRoot.GetComponentsInChildren<TerrainHex>().First(h => at.Equals(h.coordinates));
	}

	/// <summary>
	/// A renderer counts as shown only when enabled and not fully transparent.
	/// </summary>
	static bool Shows (SpriteRenderer renderer) => renderer.enabled && renderer.color.a > 0;

	/// <summary>The canvas and overlay, the camera, then the board: a line a row, a character a hex.</summary>
	static void Look ()
	{
		// Canvas objects come first, then Overlay, each depth-first; only visible images and
		// labels print.
		foreach (var graphic in GameRoot.Find("Canvas").GetComponentsInChildren<Behaviour>().Concat(GameRoot.Find("Overlay").GetComponentsInChildren<Behaviour>()))
		{
			var shown = graphic switch
			{
				Image image when image.enabled && image.color.a > 0 => image.sprite?.name ?? "(blank)",
				TextMeshProUGUI label when label.enabled && label.color.a > 0 => (label.text ?? "").Substring(0, Math.Min((label.text ?? "").Length, label.maxVisibleCharacters)).Replace("\n", "\\n"),
				_ => ""
			};
			if (shown != "")
			{
				var path = graphic.gameObject.name;
				// The path climbs to just below GameRoot, giving for example "Canvas/Intro/Title".
				for (var t = graphic.transform.parent; t != GameRoot; t = t.parent)
				{
					path = t.gameObject.name + "/" + path;
				}
				Console.WriteLine($"{path} {(Vector2)graphic.transform.position}: {shown}");
			}
		}
		Console.WriteLine($"Camera {(Vector2)SceneManager.rootObjects[1].transform.position}");

		// Rows go by r ascending, each indented by |r| spaces and ordered by q, so neighbouring
		// rows interleave.
		foreach (var row in GameRoot.GetComponentsInChildren<TerrainHex>().GroupBy(h => h.coordinates.r).OrderBy(row => row.Key))
		{
			Console.WriteLine(new string(' ', Math.Abs(row.Key)) + string.Join(" ", row.OrderBy(h => h.coordinates.q).Select(Symbol)));
		}
		Console.WriteLine("# fog, ! fog tinted by a building, V village, C logging camp, * spell, F deep forest, f forest, x felled forest, . grassland, ~ ocean");
	}

	static char Symbol (TerrainHex hex)
	{
		// The checks go fog, building, spell, terrain: fog hides all the rest, and a building
		// hides a spell.
		var fog = hex.transform.Find("Fog").GetComponent<SpriteRenderer>();
		if (Shows(fog))
		{
			return fog.color.g < 0.5f ? '!' : '#';
		}
		if (hex.building != null)
		{
			return hex.building.name == "Village" ? 'V' : 'C';
		}
		if (Shows(hex.transform.Find("Spell").GetComponent<SpriteRenderer>()))
		{
			return '*';
		}
		return terrainSymbols.GetValueOrDefault(hex.terrainSprite.sprite?.name ?? "", '?');
	}

	/// <summary>The sprites showing in the hex and in the building on it, and its label.</summary>
	static void LookAt (TerrainHex hex)
	{
		// A hex without a building adds no renderers.
		var renderers = hex.GetComponentsInChildren<SpriteRenderer>().Concat(hex.buildingObject?.GetComponentsInChildren<SpriteRenderer>() ?? new SpriteRenderer[0]);
		foreach (var renderer in renderers.Where(Shows))
		{
			Console.WriteLine($"{renderer.gameObject.name}: {renderer.sprite?.name ?? "(blank)"}");
		}
		var label = hex.GetComponentInChildren<TextMeshProUGUI>();
		if (label.enabled)
		{
			Console.WriteLine($"Label: {label.text}");
		}
	}
}
