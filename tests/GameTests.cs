/*
 * Plays the game through text commands (click, key, hover, drag, wait, look) sent by the Play
 * helper, and checks the printed screen, the board string cut from it and Game fields read by
 * reflection. Most tests begin with Play.Ready, which starts past the intro and closes the
 * greeting, then set map and Game fields directly before ending a turn. The waits are in seconds
 * of game time, and they must be long enough for reveals, fades and turn cycles to finish before
 * anything is asserted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using drifter;
using UnityEngine;
using Xunit;

public class GameTests
{
	/// <summary>
	/// The middle hex; below, its damage brings the warning and felling it loses the game.
	/// </summary>
	static readonly Hex Centre = Hex.H(0, 0);

	[Fact]
	public void AGameStartsWithTheIntroThenTheIslandAndTheTutorial ()
	{
		Play.Start();
		// The first look comes 5.1 seconds in, counting the 0.1 that Start waits, while the intro
		// still covers the screen.
		var intro = Play.Run("wait 5", "look");
		Assert.Contains("Canvas/Intro (0, 0)", intro);
		Assert.DoesNotContain("DialogueBox", intro);

		var screen = Play.Run("wait 5", "look");
		Assert.DoesNotContain("Canvas/Intro", screen);
		Assert.Contains("Canvas/DialogueBox/Text (0, 0): Awake, child.", screen);
		Assert.Contains("Canvas/EssenceBox/Label (0, 0): Essence: \\n9", screen);
		// One character per hex, so the length is the hex count, and every hex prints as one of
		// three symbols.
		var board = Play.Board(screen);
		Assert.Equal(1801, board.Length);
		Assert.Equal(7, board.Count(c => c == 'F'));
		Assert.Equal(1801, board.Count(c => c == 'F' || c == 'f' || c == '#'));
	}

	[Fact]
	public void DialogueRevealsLetterByLetterAndClicksHurryAndCloseIt ()
	{
		Play.Start();
		// At 9.6 seconds the line is partly shown; half a second more shows more of it but not yet
		// all.
		Play.Run("wait 9.5");
		var early = Play.Dialogue().shown;
		Play.Run("wait 0.5");
		var (all, later) = Play.Dialogue();
		Assert.True(early.Length > 0 && later.Length > early.Length && later.Length < all.Length);
		Play.Run("click DialogueBox", "wait 0.5");
		Assert.Equal(all, Play.Dialogue().shown);
		Play.Run("click DialogueBox");
		Assert.Null(Game.instance.dialogueActive);

		// Closing the second box places the village under the fog.
		Assert.DoesNotContain('!', Play.Board(Play.Run("look")));
		Play.CloseDialogue();
		Assert.Equal(1, Play.Board(Play.Run("look")).Count(c => c == '!'));

		// The cast-Sight prompt takes no click, and closes once Sight is cast.
		Play.CloseDialogue();
		Play.CloseDialogue();
		Play.CloseDialogue();
		var prompt = Game.instance.dialogueActive;
		Assert.StartsWith("Remember now the DISTANT SIGHT", Play.Dialogue().all);
		// With no spell chosen, clicking a hex casts Sight there, so the prompt is replaced
		// without a click on the box.
		Play.Run("click 1 0", "wait 0.1");
		Assert.NotSame(prompt, Game.instance.dialogueActive);
	}

	[Fact]
	public void SpellButtonsAndKeysChooseTheSpell ()
	{
		var game = Play.Start();
		// Each pair runs its command, then checks the spell it should select, first by button and
		// then by key.
		var steps = new[] { ("click VitalCharm", Game.Charm), ("click WardOfOvergrowth", Game.Overgrowth), ("click DistantSight", Game.Sight), ("key q", Game.Charm), ("key w", Game.Overgrowth), ("key e", Game.Sight) };
		foreach (var (command, spell) in steps)
		{
			Play.Run(command);
			Assert.Equal(spell, game.selectedSpell);
		}
	}

	[Fact]
	public void HoveringAHexShowsItsTipTheCastOverlayOrItsSpellPage ()
	{
		Play.Ready();
		var village = Play.Get<List<Hex>>("cityCells")[0];
		// The tip sits at the hex's world position plus (100, 30), and a hex not yet seen shows
		// only question marks.
		Assert.Contains($"Canvas/TooltipBox/Tooltip {village.ToWorldFlat(new Vector2(1, 1)) + new Vector2(100, 30)}: ???, ???", Play.Run($"hover {village.q} {village.r}", "look"));

		var screen = Play.Run("hover 1 0", "look");
		// Hex (1, 0) lies at about (1.5, 0.87), so its tip is at (101.5, 30.87).
		Assert.Contains("Canvas/TooltipBox/Tooltip (101.5, 30.87): Deep Forest", screen);
		Assert.Contains("Overlay/Tooltip (1.5, -0.33): Cast\\nDistant Sight\\n(3 essence)", screen);

		// Once a spell is cast, hovering an empty hex slides its page out to x -512, and hovering
		// the cast hex brings it back to 0.
		Assert.Contains("Canvas/Spellpage (-512, 0): distantSightRecipe", Play.Run("click 1 0", "wait 1", "hover 0 0", "wait 1", "look"));
		Assert.Contains("Canvas/Spellpage (0, 0): distantSightRecipe", Play.Run("hover 1 0", "wait 1", "look"));

		// A camp's axes stay when the pointer leaves its hex.
		Play.Run("click EndTurnButton", "wait 5");
		var camp = Play.Get<List<Hex>>("campCells")[0];
		// Reveal(0) shows the camp, so its axes can be looked at.
		Play.Map[camp].Reveal(0);
		Assert.Contains("axe0: axeBlip", Play.Run("wait 2", $"hover {camp.q} {camp.r}", "hover 0 0", $"look {camp.q} {camp.r}"));
	}

	[Fact]
	public void CastingSpendsEssenceOnEachSpellAndItsCombos ()
	{
		Play.Ready();
		var map = Play.Map;
		// The forest hex farthest out has fog within two steps of it.
		var edge = map.Values.Where(t => t.type.inForest).OrderByDescending(t => t.coordinates.DistanceTo(Centre)).First().coordinates;
		Assert.Contains(edge.InRangeOf(2), h => !map[h].visible);
		// No spell was chosen, so the click casts Sight, which uncovers every hex within two
		// steps.
		Play.Run($"click {edge.q} {edge.r}", "wait 2");
		Assert.All(edge.InRangeOf(2), h => Assert.True(map[h].visible));
		Assert.Equal(Game.Sight, map[edge].spell);

		// Of the hexes within two steps of the centre, it takes the one farthest from the Sight.
		var ward = Centre.InRangeOf(2).OrderByDescending(h => h.DistanceTo(edge)).First();
		Play.Run("key w", $"click {ward.q} {ward.r}", "wait 1");
		Assert.All(ward.InRangeOf(1), h => Assert.Equal(1, map[h].shields));

		// Charm beside Sight turns the Sight into their combo.
		var beside = edge.Neighbors().First(h => map.ContainsKey(h) && map[h].type.inForest);
		Play.Run("key q", $"click {beside.q} {beside.r}", "wait 0.1");
		Assert.Equal(Game.Charm, map[beside].spell);
		Assert.Equal(Game.CreepingDread, map[edge].spell);
		// Sight costs 3 of the starting 9, which leaves 6 for the Ward and the Charm to use up.
		Assert.Contains("Essence: \\n0", Play.Run("look"));

		// With no essence left, nothing is cast and the bankrupt prompt comes.
		Play.CloseDialogue();
		Play.CloseDialogue();
		// The 1.5 seconds let the bankrupt prompt open after the refused cast.
		Play.Run("click 0 0", "wait 1.5");
		Assert.Null(map[Centre].spell);
		Assert.StartsWith("You no longer have sufficient spell essence", Play.Dialogue().all);
	}

	[Fact]
	public void ACycleAttacksShieldsFirstThenFiresTheSpellsThenAddsEssence ()
	{
		Play.Ready();
		var map = Play.Map;
		var village = Play.Get<List<Hex>>("cityCells")[0];
		map[village].visible = true;
		map[Hex.H(2, 0)].spell = Game.Charm;
		map[Hex.H(1, 0)].spell = Game.SpiraledEcho;
		map[Hex.H(-2, 0)].spell = Game.VerdantRejuvenation;
		map[Hex.H(-2, 1)].hp = 1;
		map[Hex.H(0, -2)].spell = Game.CreepingDread;
		map[Hex.H(0, 2)].spell = Game.WatchfulEyes;
		map[Hex.H(2, -2)].shields = 1;
		// A logging camp aims at (2, -2) with 2, and the shield there is hit before its hp.
		Play.Get<Dictionary<Hex, int>>("loggingTargets")[Hex.H(2, -2)] = 2;
		var hidden = map.Values.Count(t => !t.visible);

		// Ten seconds let the whole cycle run: the attacks, the spells, then the essence.
		Play.Run("click EndTurnButton", "wait 10");
		Assert.Equal(2, map[Hex.H(2, -2)].hp);
		Assert.Equal(2, map[Hex.H(-2, 1)].hp);
		Assert.Equal(5, map[village].building.integrity);
		// Three fogged hexes are uncovered during the cycle.
		Assert.Equal(hidden - 3, map.Values.Count(t => !t.visible));
		// The Charm, the echo's own essence and its repeat of the Charm, and the 2 of every cycle.
		Assert.Contains("Essence: \\n14", Play.Run("look"));
	}

	[Fact]
	public void CyclesBringCampsWithTargetsAndVillagesOnTurnsSevenAndFourteen ()
	{
		Play.Ready();
		Play.Run("click EndTurnButton", "wait 5");
		Assert.Single(Play.Get<List<Hex>>("campCells"));
		Assert.Single(Play.Get<Dictionary<Hex, int>>("loggingTargets"));
		// The new camp adds a second '!' to the board.
		Assert.Equal(2, Play.Board(Play.Run("look")).Count(c => c == '!'));

		foreach (var (turn, villages) in new[] { (6, 2), (13, 3) })
		{
			// The turn is set one short, so the next end of turn reaches seven and then fourteen.
			Play.Set("turn", turn);
			Play.Run("click EndTurnButton", "wait 5");
			Assert.Equal(villages, Play.Get<List<Hex>>("cityCells").Count);
		}

		// With only built-on grass left, no camp is placed.
		var camps = Play.Get<List<Hex>>("campCells");
		var count = camps.Count;
		// The grass set shrinks to the hexes that already hold camps, which leaves no free grass.
		Play.Get<HashSet<Hex>>("grassCells").IntersectWith(camps);
		Play.Run("click EndTurnButton", "wait 5");
		Assert.Equal(count, camps.Count);
	}

	[Fact]
	public void DestroyingTheLastVillageWinsTheGame ()
	{
		Play.Ready();
		var map = Play.Map;
		var village = map[Play.Get<List<Hex>>("cityCells")[0]];
		village.visible = true;
		// At integrity 1, the cycle's attacks are enough to destroy the last village.
		village.building.integrity = 1;
		map[Hex.H(0, -2)].spell = Game.CreepingDread;
		Play.Run("click EndTurnButton", "wait 5");
		Assert.StartsWith("We have prevailed.", Play.Dialogue().all);
		Play.CloseDialogue();
		Assert.Contains("Canvas/Victory (0, 0)", Play.Run("wait 5", "look"));
		// Five seconds after the box closes, the victory screen has faded fully to black.
		Assert.Equal(Color.black, Game.instance.transform.Find("Canvas").Find("Victory").GetComponent<UnityEngine.UI.Image>().color);
	}

	[Fact]
	public void FellingForestLeavesItFelledAndFellingTheDeepWoodLosesTheGame ()
	{
		Play.Ready();
		var map = Play.Map;
		var forest = Hex.H(2, -2);
		// Sight is cast on the hex, so the test can check that felling clears its spell.
		Play.Run("click 2 -2");
		var targets = Play.Get<Dictionary<Hex, int>>("loggingTargets");
		targets[forest] = 3;
		// The centre's target of 6 fells it in the same cycle, which loses the game.
		targets[Centre] = 6;
		Play.Run("click EndTurnButton", "wait 10");
		Assert.Equal(Game.Slashed, map[forest].type);
		Assert.Null(map[forest].spell);
		Assert.Contains("Terrain: slashedForestHex", Play.Run("look 2 -2"));
		Assert.DoesNotContain(forest, Play.Get<HashSet<Hex>>("forestCells"));
		// A spell cast there once it grows back pops in to its usual size and colour.
		map[forest].CastSpell(Game.Charm);
		Play.Run("wait 1");
		Assert.Equal(1, map[forest].transform.Find("Spell").localScale.x);
		Assert.Equal(Color.white, map[forest].transform.Find("Spell").GetComponent<SpriteRenderer>().color);

		// The forest falls first, and its line shows before the farewell.
		Assert.StartsWith("A sector of the Wood has been completely destroyed.", Play.Dialogue().all);
		Play.CloseDialogue();
		Assert.StartsWith("Our worst fears are realized.", Play.Dialogue().all);
		Play.CloseDialogue();
		Play.Run("wait 5");
		Assert.Equal(Color.black, Game.instance.transform.Find("Canvas").Find("GameOver").GetComponent<UnityEngine.UI.Image>().color);
	}

	[Fact]
	public void ADamagedDeepWoodBringsTheWarningOnce ()
	{
		Play.Ready();
		// At hp 5 the warning opens once; the next cycle leaves no dialogue open.
		Play.Map[Centre].hp = 5;
		Play.Run("click EndTurnButton", "wait 5");
		Assert.StartsWith("This is grave.", Play.Dialogue().all);
		Play.CloseDialogue();
		Play.Run("click EndTurnButton", "wait 5");
		Assert.Null(Game.instance.dialogueActive);
	}

	[Fact]
	public void MuteSilencesTheMusicAndUnmuteBringsItBack ()
	{
		var game = Play.Start();
		var music = game.transform.Find("Music").GetComponent<AudioSource>();
		Assert.Contains("Canvas/MuteButton (0, 0): muteButton", Play.Run("click MuteButton", "look"));
		// Muting sets the volume to 0, and unmuting sets it back to 0.5.
		Assert.Equal(0, music.volume);
		Assert.Contains("Canvas/MuteButton (0, 0): soundButton", Play.Run("click MuteButton", "look"));
		Assert.Equal(0.5f, music.volume);
	}

	[Fact]
	public void RestartMakesANewMapWithOnlyAGreetingThenTheVillage ()
	{
		var first = Play.Start();
		Play.Run("wait 9");
		// Setting the flag while the game runs makes the restart skip the intro and tutorial.
		Play.SetStatic("tutorialComplete", true);
		Play.Run("click RestartButton", "wait 1.5");
		Assert.NotSame(first, Game.instance);
		Assert.DoesNotContain("Canvas/Intro", Play.Run("look"));
		Assert.DoesNotContain("Awake", Play.Dialogue().all);
		Play.CloseDialogue();
		var screen = Play.Run("wait 3", "look");
		Assert.Null(Game.instance.dialogueActive);
		Assert.DoesNotContain("DialogueBox", screen);
		Assert.Equal(1, Play.Board(screen).Count(c => c == '!'));
	}

	[Fact]
	public void QuitEndsTheHost ()
	{
		// After QuitButton the host stops reading input, so the later look prints no camera.
		Assert.DoesNotContain("Camera", Play.Host("wait 1\nclick QuitButton\nlook\n"));
	}

	[Fact]
	public void DraggingMovesTheCameraOppositeThePointer ()
	{
		Play.Start();
		// A 64 by 32 drag moves the camera by (-2, -1), one unit for each 32 of pointer travel, in
		// the opposite direction.
		Assert.Contains("Camera (-2, -1)", Play.Run("drag 64 32", "look"));
	}
}
