using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using drifter;
using TMPro;
using UnityEngine;
using Xunit;

// The game and the stand-in engine keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Plays the game through the host, as a player would, and reads what it shows.</summary>
static class Play
{
	/// <summary>A new run of the program; once the intro and tutorial are done, it starts as a restart does.</summary>
	public static Game Start (bool tutorialDone = false)
	{
		SetStatic("introHappened", tutorialDone);
		SetStatic("tutorialComplete", tutorialDone);
		Game.spellButtons.Clear();
		Application.quitRequested = false;
		Program.Start();
		Run("wait 0.1");
		return Game.instance;
	}

	/// <summary>A game past the greeting, with the village placed and the player free to act.</summary>
	public static Game Ready ()
	{
		var game = Start(true);
		CloseDialogue();
		return game;
	}

	/// <summary>The first click hurries the text once the pause after its last letter is over; the second closes the box.</summary>
	public static void CloseDialogue () => Run("wait 1.5", "click DialogueBox", "wait 0.5", "click DialogueBox", "wait 1");

	public static string Run (params string[] commands) => Printed(() => Array.ForEach(commands, Program.Run));

	/// <summary>The whole program, with the given lines as its input.</summary>
	public static string Host (string input)
	{
		Application.quitRequested = false;
		Console.SetIn(new StringReader(input));
		return Printed(Program.Main);
	}

	static string Printed (Action action)
	{
		var output = new StringWriter();
		var console = Console.Out;
		Console.SetOut(output);
		try
		{
			action();
		}
		finally
		{
			Console.SetOut(console);
		}
		return output.ToString();
	}

	/// <summary>The board of a look, a character a hex.</summary>
	public static string Board (string screen)
	{
		var rows = screen.Split('\n').SkipWhile(l => !l.StartsWith("Camera")).Skip(1).TakeWhile(l => !l.Contains("fog"));
		return string.Concat(rows).Replace(" ", "").Replace("\r", "");
	}

	/// <summary>The text of the open dialogue box, all of it and what shows of it.</summary>
	public static (string all, string shown) Dialogue ()
	{
		var label = Game.instance.dialogueActive.GetComponentInChildren<TextMeshProUGUI>();
		return (label.text, label.text.Substring(0, Math.Min(label.text.Length, label.maxVisibleCharacters)));
	}

	public static T Get<T> (string field) => (T)Field(field).GetValue(Game.instance);
	public static void Set (string field, object value) => Field(field).SetValue(Game.instance, value);
	public static Dictionary<Hex, TerrainHex> Map => Get<Dictionary<Hex, TerrainHex>>("terrainMap");

	static FieldInfo Field (string name) => typeof(Game).GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
	public static void SetStatic (string field, object value) => Field(field).SetValue(null, value);
}
