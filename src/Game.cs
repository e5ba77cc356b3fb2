/*
 * Runs a turn-based forest defence on a generated hex island. Start builds the map, spellbook
 * pages and opening dialogue; Update shows queued dialogue one box at a time and decides whether
 * the player may act; Activate spends three essence per cast on a visible forest hex and upgrades
 * adjacent base spells into combos. EndTurn chains one DOTween sequence (last cycle's logging
 * attacks, then each hex's spell in priority order, then two essence), and its completion places
 * villages or camps and picks new targets. terrainMap, grassCells and forestCells are shared and
 * must change together when a hex grows or is felled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using drifter;
using UnityEngine.SceneManagement;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using static drifter.Extensions;

public class Game : MonoBehaviour
{
    
    /// <summary>
    /// Set in Start; the static SelectSpell reaches the running game through it.
    /// </summary>
    public static Game instance;
    /// <summary>
    /// Hex spacing handed to ToWorldFlat when placing tiles, buildings and the cast tooltip.
    /// </summary>
    internal Vector2 hexSize = V2(1, 1);
    /// <summary>
    /// Number of single-cell additions grown onto the radius-4 starting disc when the island is
    /// generated.
    /// </summary>
    private int islandGrowth = 100;
    /// <summary>
    /// Number of single-cell additions grown onto the radius-2 starting forest.
    /// </summary>
    private int forestGrowth = 28;
    /// <summary>
    /// Starting essence. Each cast costs 3, so 9 allows three casts before the first cycle ends.
    /// </summary>
    private int energy = 9;
    /// <summary>
    /// Counts villages placed so far, starting with the first; EndTurn adds more only while this is
    /// below 3.
    /// </summary>
    private int citiesPlaced = 1;
    /// <summary>
    /// Cells of standing villages. New villages keep their distance from these, each one spawns a
    /// camp on camp cycles, and emptying the list queues the victory message.
    /// </summary>
    private List<Hex> cityCells = new List<Hex>();
    /// <summary>
    /// Cells of standing logging camps; every one of them picks a new logging target at the end of
    /// each cycle.
    /// </summary>
    private List<Hex> campCells = new List<Hex>();
    /// <summary>
    /// Maps a forest cell to the total logging strength that will hit it at the start of the next
    /// cycle; strengths of several camps aiming at one cell add up.
    /// </summary>
    private Dictionary<Hex, int> loggingTargets = new Dictionary<Hex, int>();
    /// <summary>
    /// Every cell within radius 24 of the origin, ocean included, mapped to its tile component.
    /// </summary>
    private Dictionary<Hex, TerrainHex> terrainMap = new Dictionary<Hex, TerrainHex>();
    /// <summary>
    /// Incremented at the start of each EndTurn; drives village and camp timing and camp strength.
    /// </summary>
    private int turn = 0;
    /// <summary>
    /// One-time flags recorded by Achieve, so each tutorial or event message is queued only once.
    /// </summary>
    private HashSet<string> achievements = new HashSet<string>();
    
    private Transform ui;
    private Transform overlay;
    private TextMeshProUGUI overlayLabel;
    private TextMeshProUGUI essenceLabel;
    private ToggleGroup spellSelection;
    private HashSet<Hex> oceanCells;
    /// <summary>
    /// Island cells without forest. Felled hexes are added here and regrown ones removed, so it
    /// also holds Slashed hexes.
    /// </summary>
    private HashSet<Hex> grassCells;
    /// <summary>
    /// Standing forest, deep forest included; the pool that logging targets, sight and shield
    /// recounts draw from.
    /// </summary>
    private HashSet<Hex> forestCells;
    /// <summary>
    /// Cells within one tile of the origin, given the Deep Forest type in Start; felling any of
    /// them queues the losing message.
    /// </summary>
    private List<Hex> deepForest;
    /// <summary>
    /// inForest, the last argument, marks the types a spell can be cast on and that receive shields
    /// and healing.
    /// </summary>
    public static TerrainType Grass = new TerrainType("Grassland", "grassHex", false);
    public static TerrainType Ocean = new TerrainType("Ocean", "oceanHex", false);
    public static TerrainType DeepForest = new TerrainType("Deep Forest", "deepForestHex", true);
    public static TerrainType Forest = new TerrainType("Forest", "forestHex", true);
    public static TerrainType Slashed = new TerrainType("Felled Forest", "slashedForestHex", false);
    /// <summary>
    /// Must stay above the Spell fields: static initialisers run in text order and each Spell
    /// constructor appends itself here, so the list holds every spell in declaration order for the
    /// spellbook.
    /// </summary>
    public static List<Spell> allSpells = new List<Spell>();
    /// <summary>
    /// The first argument is the priority that orders EndTurn's spell triggers, lowest first, with
    /// spell-less hexes counted as 0. Charm, Overgrowth and Sight are the base spells selected with
    /// q, w and e; the others are reached only through combos.
    /// </summary>
    public static Spell Charm = new Spell(8, "Vital Charm", "vitalCharm", "Draws vital energy from the surrounding Wood, converting it to spell essence.\n\nGenerates one spell essence a cycle.") {grantsEnergy = true};
    public static Spell Overgrowth = new Spell(-1, "Ward of Overgrowth", "overgrowth", "Weaves undergrowth into tight knots, disrupting attempts to penetrate the brush.\n\nAdds one defense to forest within two tiles.") {grantsDefense = true};
    public static Spell Sight = new Spell(-1, "Distant Sight", "distantSight", "Expands the mind of the Wood outward to pry into enemy plans.\n\nExtends sight for two tiles, allowing prediction of enemy intent from buildings within sight.") {grantsSight = true};
    public static Spell TeemingExpanse = new Spell(4, "Teeming Expanse", "teemingExpanse", "Spurs new growth, stretching the boundaries of the Wood.\n\nCreates one forest each cycle on an empty forest-adjacent space within 3 tiles.") {grantsDefense = true};
    public static Spell BewilderingGrasp = new Spell(0, "Bewildering Grasp", "bewilderingGrasp", "Grows reaching vines which spread towards nearby settlements and encampments.\n\nDeals one damage each cycle to each nearby building.") {grantsDefense = true};
    public static Spell VerdantRejuvenation = new Spell(5, "Verdant Rejuvenation", "verdantRejuvenation", "Channels vital energy into dying and damaged plants in the surrounding area.\n\nHeals one heart a cycle from all damaged forest tiles within 3 tiles.") {grantsDefense = true};
    public static Spell WaywardSeeds = new Spell(2, "Wayward Seeds", "waywardSeeds", "Produces floating spores and flying seeds to spread new plant life far away.\n\nGenerates one forest tile each cycle on a grassland tile within vision that is not adjacent to the Wood.") {grantsSight = true};
    public static Spell WatchfulEyes = new Spell(6, "Watchful Eyes", "watchfulEye", "Scans nearby territory for areas currently out of sight.\n\nReveals two hidden tiles a cycle for as long as this spell lasts.") {grantsSight = true};
    public static Spell CreepingDread = new Spell(1, "Creeping Dread", "creepingDread", "Evokes fear in those who ponder the proximity of the Wood.\n\nDeals one damage each cycle to a random building in sight.") {grantsSight = true};
    public static Spell WaveOfRegrowth = new Spell(3, "Wave of Regrowth", "waveOfRegrowth", "Rekindles growth and life from destruction and decay.\n\nReplants a nearby destroyed forest each cycle.") {grantsEnergy = true};
    public static Spell SpiraledEcho = new Spell(10, "Spiraled Echo", "spiraledEcho", "Bends nearby magic into fractal patterns, recurring their effect.\n\nAdjacent spells with per-cycle abilities trigger an additional time each cycle.") {grantsEnergy = true};
    public static Spell FlourishingVigor = new Spell(7, "Flourishing Vigor", "flourishingVigor", "Focuses vital energy from nearby magic into additional essence.\n\nGenerates one spell essence each cycle for each unique type of adjacent spell.") {grantsEnergy = true};
    /// <summary>
    /// Outer key is the spell already on a neighbouring hex, inner key the newly cast base spell,
    /// value the spell the neighbour becomes. Example: casting Sight next to an existing Overgrowth
    /// turns that Overgrowth into Bewildering Grasp, while the new Sight stays. Only base spells
    /// are outer keys, so a combo is never upgraded again.
    /// </summary>
    public static Dictionary<Spell, Dictionary<Spell, Spell>> combos = new Dictionary<Spell, Dictionary<Spell, Spell>> {
        {
            Overgrowth, new Dictionary<Spell, Spell> { 
                { Overgrowth, TeemingExpanse }, 
                { Sight, BewilderingGrasp }, 
                { Charm, VerdantRejuvenation } 
            }
            
        }, 
        {
            Sight, new Dictionary<Spell, Spell> { 
                { Overgrowth, WaywardSeeds }, 
                { Sight, WatchfulEyes }, 
                { Charm, CreepingDread } 
            }
        }, 
        {
            Charm, new Dictionary<Spell, Spell> { 
                { Overgrowth, WaveOfRegrowth }, 
                { Sight, SpiraledEcho }, 
                { Charm, FlourishingVigor } 
            }
        }
    };
    
    /// <summary>
    /// Looked up by hotkey to show which base spell is selected.
    /// </summary>
    public static List<SpellButton> spellButtons = new List<SpellButton>();
    /// <summary>
    /// The spell Activate casts; changed by the q/w/e keys and SelectSpell.
    /// </summary>
    public Spell selectedSpell = Sight;
    /// <summary>
    /// While set, Update shows no further queued box; if the shown box has no criteria, the player
    /// is also blocked from acting.
    /// </summary>
    public DialogueBox dialogueActive;
    /// <summary>
    /// One instantiated page per spell, slid in and out by HoverSpell.
    /// </summary>
    private Dictionary<Spell, Transform> spellbook;
    /// <summary>
    /// Messages waiting to be shown, oldest first; urgent ones are inserted at the front so they
    /// come next.
    /// </summary>
    private List<DialogueEntry> queuedDialogue = new List<DialogueEntry>();
    /// <summary>
    /// One AudioSource per sound name, created on first use and reused afterwards.
    /// </summary>
    private Dictionary<string, AudioSource> sounds = new Dictionary<string, AudioSource>();

    /// <summary>
    /// Returns at once when muted. Otherwise it creates and caches an AudioSource for the name on
    /// its first call, with base volume 0.3 times volume, then plays it once at a random pitch
    /// between freqLow and freqHigh; equal bounds give a fixed pitch, as in PlaySound("hit", 2.15f,
    /// 2.15f).
    /// </summary>
    public void PlaySound(string name, float freqLow = 1, float freqHigh = 1, float volume = 1)
    {
        if (muted) return;
        AudioSource source;
        if (!sounds.ContainsKey(name))
        {
            // The source lives on this game object, so every sound shares its position.
            source = gameObject.AddComponent<AudioSource>();
            source.clip = name.Sound();
            source.playOnAwake = false;
            source.volume = 0.3f * volume;
            sounds.Add(name, source);
        }

        source = sounds[name];
        source.pitch = RandomExtensions.RandFloat(freqLow, freqHigh);
        source.PlayOneShot(source.clip, source.volume);
    }
    
    private void Start()
    {
        // Set before anything else so static callers such as SelectSpell can reach this game.
        instance = this;
        
        ui = transform.Find("Canvas");
        overlay = transform.Find("Overlay");
        overlayLabel = overlay.Find("Tooltip").GetComponent<TextMeshProUGUI>();
        spellSelection = ui.GetComponent<ToggleGroup>();
        
        var music = transform.Find("Music").GetComponent<AudioSource>();

        var quitButton = ui.Find("QuitButton").GetComponent<Button>();
        quitButton.onClick.AddListener(Application.Quit);

        var restartButton = ui.Find("RestartButton").GetComponent<Button>();
        // Reloads the first scene. The static introHappened and tutorialComplete flags survive the
        // reload, so the intro and tutorial are not repeated.
        restartButton.onClick.AddListener(() =>
        {
            SceneManager.LoadScene(0);
        });
        
        var muteButton = ui.Find("MuteButton").GetComponent<Button>();
        muteButton.onClick.AddListener(() =>
        {
            // Stopping every cached source cuts sounds already playing, and PlaySound then refuses
            // new ones until unmuted; music is silenced by volume instead so it keeps its place.
            muted = !muted;
            muteButton.image.sprite = (muted ? "muteButton" : "soundButton").Sprite();
            if (muted)
            {
                music.volume = 0;
                foreach (var source in sounds.Values)
                {
                    source.Stop();
                }
            }
            else
            {
                music.volume = 0.5f;
            }

        });

        // Both end screens start transparent and are faded to black by LoseGame or WinGame.
        gameOver = ui.Find("GameOver");
        gameOver.GetComponent<Image>().color = Color.clear;
        victory = ui.Find("Victory");
        victory.GetComponent<Image>().color = Color.clear;

        var intro = ui.Find("Intro");
        var introSequence = DOTween.Sequence();
        var introTitle = intro.Find("Title").GetComponent<TextMeshProUGUI>();
        var introCredits = intro.Find("Credits").GetComponent<TextMeshProUGUI>();
        
        // First run: the title fades in from 1 s, the credits from 3 s, and from 6 s the backdrop
        // and both texts fade out over 3 s. The callback at 8 s opens play before that fade ends
        // at 9 s.
        if (!introHappened)
        {
            introSequence.Insert(1f, introTitle.DOColor(Color.clear, 3f).From());
            introSequence.Insert(3f, introCredits.DOColor(Color.clear, 3f).From());
            introSequence.Insert(6f, intro.GetComponent<Image>().DOColor(Color.clear, 3f));
            introSequence.Insert(6f, introTitle.DOColor(Color.clear, 3f));
            introSequence.Insert(6f, introCredits.DOColor(Color.clear, 3f));
            introSequence.InsertCallback(8f, () =>
            {
                gameStarted = true;
                introHappened = true;
            });
        }
        else
        {
            // After a restart the intro is cleared at once and play begins immediately.
            intro.GetComponent<Image>().color = Color.clear;
            introTitle.color = Color.clear;
            introCredits.color = Color.clear;
            gameStarted = true;
        }
        
        essenceLabel = ui.Find("EssenceBox").Find("Label").GetComponent<TextMeshProUGUI>();
        endTurnButton = ui.Find("EndTurnButton");
        endTurnButton.GetComponent<Button>().onClick.AddListener(() =>
        {
            // Clicks are ignored during a running cycle, under a blocking dialogue, or before play
            // begins.
            if (allowedToAct)
                EndTurn();
        });

        // Pages are created in allSpells order under the canvas and shifted left by 256 units;
        // each shows the sprite named by the spell's sprite plus "Recipe" and the spell's
        // description.
        spellbook = allSpells.ToDictionary(spell => spell, spell => {
            var page = "Spellpage".Instance(ui);
            page.GetComponent<Image>().sprite = (spell.sprite + "Recipe").Sprite();
            page.transform.Find("Description").GetComponent<TextMeshProUGUI>().text = spell.description;
            page.transform.Translate(-512 / 2f, 0, 0);
            return page.transform;
        });

        // The map is every cell within radius 24; the island starts as the radius-4 disc around
        // the origin.
        var islandRadius = 24;
        var allCells = Hex.H(0,0).InRangeOf(islandRadius);
        var startingRadius = 4;
        var startingCells = Hex.H(0, 0).InRangeOf(startingRadius);

        var islandCells = startingCells.ToHashSet();
        // Each step lists every outside neighbour of the island and adds one of them, so the
        // island gains exactly one new cell per step, 100 steps here. The list keeps duplicates,
        // so a cell bordering several island cells appears in it several times.
        for (var i = 0; i < islandGrowth; i++)
        {
            var capturedCells = islandCells.SelectMany(h => h.Neighbors().Where(n => !islandCells.Contains(n))).ToList();
            islandCells.Add(capturedCells.RandItem());
        }

        // The seven cells at and around the origin; they get the Deep Forest type and 6 hp below.
        deepForest = Hex.H(0, 0).InRangeOf(1);

        forestCells = Hex.H(0, 0).InRangeOf(2).ToHashSet();
        // Forest grows only into cells whose neighbours are all island, one cell per step, 28
        // steps here; Distinct removes repeated candidates.
        for (var i = 0; i < forestGrowth; i++)
        {
            var capturedCells = forestCells.SelectMany(h => h.Neighbors().Where(n => !forestCells.Contains(n) && n.Neighbors().All(o => islandCells.Contains(o)))).Distinct()
                .ToList();
            forestCells.Add(capturedCells.RandItem());
        }
        
        // Smoothing: any map cell with more than three island neighbours joins the island, filling
        // gaps and inlets. The Where is evaluated lazily while islandCells grows, so a cell added
        // earlier in the pass counts toward the neighbours of later cells.
        foreach (var h in allCells.Where(h => h.Neighbors().Count(n => islandCells.Contains(n)) > 3))
        {
            islandCells.Add(h);
        }
        // Same smoothing for forest: island cells with more than three forest neighbours become
        // forest, again seeing additions made earlier in the pass.
        foreach (var h in islandCells.Where(h => h.Neighbors().Count(n => forestCells.Contains(n)) > 3))
        {
            forestCells.Add(h);
        }
        
        // Creates one tile per map cell. Forest starts visible with 3 hp and deep forest with 6;
        // grass and ocean are given no hp here and stay hidden.
        allCells.ForEachIndexed((i, h) =>
        {
            // Add hex sprite
            var hex = "Hex".Instance(transform);
            var hexComp = hex.GetComponent<TerrainHex>();
            hexComp.game = this;
            var hexSprite = hex.transform.Find("Terrain").GetComponent<SpriteRenderer>();
            if (forestCells.Contains(h))
            {
                if (deepForest.Contains(h))
                {
                    hexComp.type = DeepForest;
                    hexComp.maxHp = 6;
                    hexComp.hp = hexComp.maxHp;
                    hexSprite.sprite = "deepForestHex".Sprite();
                }
                else
                {
                    hexComp.type = Forest;
                    hexComp.maxHp = 3;
                    hexComp.hp = hexComp.maxHp;
                    hexSprite.sprite = "forestHex".Sprite();
                }
                hexComp.visible = true;
            }
            else if (islandCells.Contains(h))
            {
                hexComp.type = Grass;
                hexSprite.sprite = "grassHex".Sprite();
            }
            else
            {
                hexComp.type = Ocean;
                hexSprite.sprite = "oceanHex".Sprite();
            }

            hexComp.sprite = hexSprite;
            hexComp.coordinates = h;
            // Every map cell, ocean included, is registered, so lookups inside the map never miss.
            terrainMap[h] = hexComp;
            hex.transform.Translate(h.ToWorldFlat(hexSize));
        });

        // Derived after generation; grassCells is the island minus the forest.
        oceanCells = allCells.Where(h => !islandCells.Contains(h)).ToHashSet();
        grassCells = islandCells.Where(h => !forestCells.Contains(h)).ToHashSet();
        // The first village goes on a random grass cell with no forest neighbour. The cell is
        // recorded in cityCells now, while the building itself is placed by a dialogue action once
        // that message completes.
        var cityCell = grassCells.Where(h => h.Neighbors().All(n => !forestCells.Contains(n))).ToList().RandItem();
        cityCells.Add(cityCell);
        // Highlights the e button to match the Sight selection.
        spellButtons.Find(b => b.hotkey == "e").Select();
        selectedSpell = Sight;

        // On the first run, the entries with criteria stay open until the matching base spell has
        // been cast or the second cycle has passed. Because they have criteria, the player can act
        // while they are shown.
        if (!tutorialComplete)
        {
            queuedDialogue.Add(new DialogueEntry(
                "Awake, child. Stir from sleep of centuries. A new danger is growing. Your aid will be required once more."));
            queuedDialogue.Add(new DialogueEntry(
                "This Wood has seen the rise and fall of countless mortal generations. Human lives are ephemeral as wind, but The Wood endures. Like frost, the mortal shadow melts and evaporates in the passing of an instant.\n\nYet a rising challenge has been felt, deep within the Roots. Mortal impermanence has given rise to progress. The Wood will soon be threatened.",
                () =>
                {
                    PlaceBuilding(cityCell, new Building("Village", "", "City") { integrity = 6 });
                }));
            queuedDialogue.Add(new DialogueEntry(
                "Even today this island harbors a small settlement. Barely two dozen mortals live there now, but the Wood must be wary. They fear to venture near at present, but curiosity and greed will seize their minds before long.\n\nThey tend strange grains in expectation of a meager harvest. In time, they will turn their eye to the Wood, and begin to wonder what greater harvests might be gleaned within."));
            queuedDialogue.Add(new DialogueEntry(
                "The wards on this place have dwindled over the long ages, and you have likely forgotten the ways of their working. Fear not. The mysteries will return to you in time. For now, search within for three memories. These will guide you along the path."));
            queuedDialogue.Add(new DialogueEntry(() => Achieved("castSight") || turn > 1,
                "Remember now the DISTANT SIGHT. Extend your mind beyond the borders of the Wood. Gaze outward.\n\n[Select the DISTANT SIGHT spell at top right, then click to cast it on the edge of the Wood, near the enemy presence highlighted in red.]"));
            queuedDialogue.Add(new DialogueEntry(() => Achieved("castBinding") || turn > 1,
                "The DISTANT SIGHT spell will help us to perceive the enemy's intent. Now turn your attention to the WARD OF OVERGROWTH. Strengthen the boundaries of the Wood. Hold fast the perimeter.\n\n[Select the WARD OF OVERGROWTH spell at top right, then click to cast it near the sight spell to protect it.]"));
            queuedDialogue.Add(new DialogueEntry(() => Achieved("castCharm") || turn > 1,
                "The WARD OF OVERGROWTH will strengthen our defenses. Finally, remember the VITAL CHARM. It will be necessary to generate spell essence.\n\n[Select the VITAL CHARM spell at top right, then click to cast it deep within the Wood.]"));
            queuedDialogue.Add(new DialogueEntry(
                "The VITAL CHARM will generate energy, which we will need in great abundance.\n\nIt is now time to begin your work in earnest. You must protect the Wood from harm.",
                () =>
                {
                    // Set when the last tutorial message completes; as a static it makes later
                    // restarts skip straight to one random greeting.
                    tutorialComplete = true;
                }));
        }
        else
        {
            var greetings = new List<string> {
                "Another world, another place, another chance. Many things have changed. The Wood remains.",
                "Good morning, child. Let us try again.",
                "The Wood endures.",
                "Here we are, back at the beginning.",
                "And so, the cycle continues. Life is the great recursion."
            };
            // Places the first village as in the tutorial, but after a single greeting.
            queuedDialogue.Add(new DialogueEntry(greetings.RandItem(), () =>
            {
                PlaceBuilding(cityCell, new Building("Village", "", "City") { integrity = 6 });
            }));
        }
    }

    private bool muted = false;
    private Transform endTurnButton;
    private Transform gameOver;
    private Transform victory;
    private void Update()
    {
        // Refreshed every frame, so essence changes made outside tweens show at once.
        essenceLabel.text = $"Essence: \n{energy}";
        // The player may act only once play has begun, no cycle is animating, and either no
        // dialogue is shown or the shown one has completion criteria, which lets the player do
        // what it asks.
        allowedToAct = gameStarted && (dialogueActive == null || dialogueActive.criteria != null) && !sleeping;

        // The hotkeys do what SelectSpell does and also highlight the matching button.
        if (Input.GetKeyDown(KeyCode.Q))
        {
            spellButtons.Find(b => b.hotkey == "q").Select();
            selectedSpell = Charm;
        }
        if (Input.GetKeyDown(KeyCode.W))
        {
            spellButtons.Find(b => b.hotkey == "w").Select();
            selectedSpell = Overgrowth;
        }
        if (Input.GetKeyDown(KeyCode.E))
        {
            spellButtons.Find(b => b.hotkey == "e").Select();
            selectedSpell = Sight;
        }

        // One box at a time: the next entry is shown only when no box is active. Entries without
        // criteria pass null, and each entry's action, a no-op by default, is attached through
        // OnComplete.
        if (dialogueActive == null && gameStarted && queuedDialogue.Count > 0)
        {
            var message = queuedDialogue.First();
            queuedDialogue.RemoveAt(0);
            Notify(message.criteria, message.message).OnComplete(message.action);
        }
    }

    /// <summary>
    /// Creates a dialogue box under the canvas with text and completion criteria; the queue in
    /// Update shows entries through this overload.
    /// </summary>
    public DialogueBox Notify(DialogueBox.CompleteCriteria criteria, string message)
    {
        var box = "DialogueBox".Instance(ui).GetComponent<DialogueBox>();
        box.game = this;
        box.criteria = criteria;
        box.SetText(message);
        return box;
    }
    
    /// <summary>
    /// Same box without completion criteria.
    /// </summary>
    public DialogueBox Notify(string message)
    {
        var box = "DialogueBox".Instance(ui).GetComponent<DialogueBox>();
        box.game = this;
        box.SetText(message);
        return box;
    }

    /// <summary>
    /// True from EndTurn until its sequence completes; it blocks player actions through
    /// allowedToAct.
    /// </summary>
    private bool sleeping = false;
    /// <summary>
    /// Everything below is scheduled now and plays in order: logging attacks, spells, then the
    /// essence flash; the completion handler then advances the enemy and reopens input. Some
    /// effects take hold at scheduling, such as spell essence gains and grass/forest set
    /// membership, and others only when their tween plays, such as hp loss.
    /// </summary>
    public void EndTurn()
    {
        sleeping = true;
        // The button slides off-screen for the cycle and back in when it completes.
        endTurnButton.DOMoveY(-100, 0.5f);
        turn++;
        var seq = DOTween.Sequence();

        // ToList snapshots the targets chosen at the end of the previous cycle; each is attacked
        // with its summed strength.
        foreach (var (h, str) in loggingTargets.ToList())
        {
            Attack(seq, terrainMap[h], str);
        }

        // OrderBy is stable, and spell-less hexes count as priority 0. Resulting order: Overgrowth
        // and Sight (-1), Bewildering Grasp (0), Creeping Dread (1), Wayward Seeds (2), Wave of
        // Regrowth (3), Teeming Expanse (4), Verdant Rejuvenation (5), Watchful Eyes (6),
        // Flourishing Vigor (7), Vital Charm (8), Spiraled Echo (10) last.
        foreach (var (h, terrain) in terrainMap.OrderBy(t => t.Value.spell == null ? 0 : t.Value.spell.priority))
        {
            TriggerSpell(terrain, h, seq, false);
        }

        seq.AppendCallback(() =>
        {
            // The base income of two essence arrives when the sequence reaches this point, after
            // all spell effects have played.
            energy += 2;
        });
        seq.Append(essenceLabel.DOColor(Color.yellow, 0.5f).From().SetEase(Ease.Flash));
        seq.OnComplete(() =>
        {
            // Targets are cleared here and then rebuilt by the camps below, so the markers shown
            // during the player's turn are the ones that attack at the start of the next cycle.
            foreach (var (h, _) in loggingTargets)
            {
                terrainMap[h].ClearTarget();
            }

            loggingTargets.Clear();
            
            // With citiesPlaced starting at 1, cycles 7 and 14 add a village instead of camps. On
            // other cycles not divisible by 4, each village places a camp, so cycles 4, 8, 12 and
            // so on rest. After the third village, cycle 21 places camps and cycle 28 rests.
            if (turn % 7 == 0 && citiesPlaced < 3)
            {
                // Chooses among the ten grass cells farthest from all existing villages, and each
                // must be more than two tiles from every village and hold no building.
                var targetCell = grassCells.Where(h => terrainMap[h].building == null && cityCells.Min(c => h.DistanceTo(c)) > 2).OrderBy(h => -cityCells.Min(h.DistanceTo)).Take(10).ToList().RandItem();
                PlaceBuilding(targetCell, new Building("Village", "", "City") { integrity = 6});
                citiesPlaced++;
                cityCells.Add(targetCell);
            }
            else if (turn % 4 != 0) {
                // Each village places its own camp, so the number of new camps per cycle equals
                // the number of standing villages.
                cityCells.ForEach(PlaceRandomCamp);
            }

            // Every standing camp, old or new, adds a target each cycle at its own strength, so
            // pressure grows with the number of camps.
            campCells.ForEach(h =>
            {
                var camp = terrainMap[h].building;
                AddLoggingTarget(h, camp.strength);
            });

            // queuedDamage only stops a cycle from scheduling more hits than a hex or building can
            // take, so it is zeroed once all hits have played.
            foreach (var terrain in terrainMap.Values)
            {
                terrain.queuedDamage = 0;
                if (terrain.building != null) terrain.building.queuedDamage = 0;
            }

            // Input reopens only here, after every tween of the cycle has finished.
            sleeping = false;
            endTurnButton.DOMoveY(5, 0.5f);
        });

        // This check runs when the cycle starts, not after the attacks land. The count equals the
        // size of the deep forest only before any deep hex has been slashed.
        if (terrainMap.Values.Any(t => t.type == DeepForest && t.hp < t.maxHp))
        {
            if (terrainMap.Values.Count(t => t.type == DeepForest) == deepForest.Count && Achieve("woodThreatened"))
            {
                queuedDialogue.Insert(0,
                    new DialogueEntry(
                        "This is grave. The deep Wood is in direct threat. The trees there are strong, but they cannot withstand a prolonged and direct assault. Child, you must deal with this at once."));
            }
        }
    }
    
    /// <summary>
    /// Activates the spell
    /// </summary>
    /// <returns>Whether the spell was visibly triggered</returns>
    private bool TriggerSpell(TerrainHex terrain, Hex h, Sequence seq, bool recurring)
    {
        // hasEffect becomes true for every spell with a per-cycle branch below, even when that
        // branch finds nothing to do, such as Regrow with no candidate; Overgrowth and Sight have
        // no such branch and return false.
        bool hasEffect = false;
        if (terrain.spell != null)
        {
            // Essence is added now rather than in a tween callback, so Update's label shows it
            // before the flash plays. Flourishing Vigor counts distinct spell names on adjacent
            // hexes: neighbours holding Sight, Sight and Vital Charm give 2. Other energy spells
            // give 1.
            if (terrain.spell.grantsEnergy)
            {
                if (terrain.spell.name == FlourishingVigor.name)
                {
                    energy += h.Neighbors()
                        .Select(o => terrainMap.ContainsKey(o) && terrainMap[o].spell != null ? terrainMap[o].spell.name : null).Where(spellName => spellName != null).Distinct().Count();
                }
                else
                {
                    energy++;
                }
                var flashSeq = DOTween.Sequence();
                flashSeq.Append(terrain.flashSprite.DOColor(C(0.4f, 0.1f, 0.9f, 0.3f), 0.15f));
                flashSeq.Append(terrain.flashSprite.DOColor(Color.clear, 0.15f));
                
                flashSeq.Insert(0, essenceLabel.DOColor(Color.yellow, 0.5f).From().SetEase(Ease.Flash));
                flashSeq.InsertCallback(0, () => PlaySound("mana", 1.1f, 1.4f, 1.7f));
                
                seq.Append(flashSeq);
                hasEffect = true;
            }

            // Candidates are grass cells without a building within 3 tiles that touch a
            // Forest-type hex (deep forest does not count), nearest first; Regrow converts only
            // the nearest.
            if (terrain.spell.name == TeemingExpanse.name)
            {
                var growthCells = h.InRangeOf(3).Where(o => terrainMap[o].building == null
                    && terrainMap[o].type == Grass
                    && o.Neighbors().Any(n => terrainMap[n].type == Forest)).OrderBy(h.DistanceTo);
                Regrow(growthCells, terrain, seq);
                hasEffect = true;
            }

            if (terrain.spell.name == WaywardSeeds.name)
            {
                // Candidates are visible, building-free cells anywhere in grassCells with no
                // Forest-type neighbour, nearest to this hex first.
                var growthCells = grassCells.Where(o => terrainMap[o].building == null && terrainMap[o].visible && !o.Neighbors().Any(o2 => terrainMap.ContainsKey(o2) && terrainMap[o2].type == Forest))
                    .OrderBy(h.DistanceTo);
                Regrow(growthCells, terrain, seq);
                hasEffect = true;
            }

            if (terrain.spell.name == WaveOfRegrowth.name)
            {
                // Candidates are felled hexes, which Attack moves into grassCells, nearest first.
                var growthCells =
                    grassCells.Where(o => terrainMap[o].building == null && terrainMap[o].type == Slashed)
                        .OrderBy(h.DistanceTo);
                Regrow(growthCells, terrain, seq);
                hasEffect = true;
            }

            if (terrain.spell.name == WatchfulEyes.name)
            {
                var watchSeq = DOTween.Sequence();
                // The three hidden tiles nearest this hex are revealed and recorded in
                // additionalSight, which RecheckVision keeps visible while this hex holds a spell.
                foreach (var o in terrainMap.Values.Where(t => !t.visible).OrderBy(t => t.coordinates.DistanceTo(h)).Take(3))
                {
                    watchSeq.InsertCallback(0, () => PlaySound("reveal", 0.9f, 1.1f));
                    terrain.additionalSight.Add(o.coordinates);
                    watchSeq.Insert(0, o.Reveal(0, true));
                    watchSeq.Insert(0, terrain.flashSprite.DOColor(C(0, 1, 1, 0.3f), 0.15f));
                    watchSeq.Insert(0.15f, terrain.flashSprite.DOColor(Color.clear, 0.15f));
                }

                seq.Append(watchSeq);
                hasEffect = true;
            }

            if (terrain.spell.name == BewilderingGrasp.name)
            {
                // One damage to each building within 2 tiles; DamageBuildings skips cells outside
                // the map.
                seq.Append(DamageBuildings(terrain, h.InRangeOf(2)));
                hasEffect = true;
            }
            
            if (terrain.spell.name == CreepingDread.name)
            {
                // Takes the first visible building in terrainMap's enumeration order, so at most
                // one building is hit per trigger.
                var targets = terrainMap.Values.Where(t => t.building != null && t.visible).Take(1).Select(t => t.coordinates).ToList();
                seq.Append(DamageBuildings(terrain, targets));
                hasEffect = true;
            }

            if (terrain.spell.name == VerdantRejuvenation.name)
            {
                var healSeq = DOTween.Sequence();
                bool healed = false;
                // Every inForest hex within 3 tiles below its max hp gains one; sound and
                // animation are appended only if at least one hex was damaged.
                foreach (var o in h.InRangeOf(3).Where(o => terrainMap[o].type.inForest))
                {
                    var hex = terrainMap[o];
                    if (hex.hp < hex.maxHp)
                    {
                        healed = true;
                        HealForest(terrain, hex, healSeq);
                    }
                }

                if (healed)
                {
                    seq.AppendCallback(() => PlaySound("heal"));
                    seq.Append(healSeq);   
                }

                hasEffect = true;
            }
            
            // Re-triggers each neighbour with recurring set, which keeps an echo from echoing
            // again, so two adjacent echoes cannot recurse endlessly. Since echo runs last, its
            // neighbours have already fired once this cycle; a neighbour reporting an effect gets
            // its second animation appended with a white flash on the echo.
            if (!recurring && terrain.spell.name == SpiraledEcho.name)
            {
                h.Neighbors().ForEach(o =>
                {
                    if (terrainMap.ContainsKey(o))
                    {
                        var newSeq = DOTween.Sequence();
                        if (TriggerSpell(terrainMap[o], o, newSeq, true))
                        {
                            newSeq.Insert(0, terrain.flashSprite.DOColor(C(1, 1, 1, 0.3f), 0.15f));
                            newSeq.Insert(0.15f, terrain.flashSprite.DOColor(Color.clear, 0.15f));
                            seq.Append(newSeq);
                        }
                    }
                });

                hasEffect = true;
            }
        }

        return hasEffect;
    }

    /// <summary>
    /// Both flashes start at time 0 in the caller's sequence, so every heal from one Verdant
    /// Rejuvenation plays together; hp rises by one at 0.25 s and is capped at maxHp.
    /// </summary>
    private void HealForest(TerrainHex source, TerrainHex target, Sequence seq)
    {
        seq.Insert(0, target.flashSprite.DOColor(C(1, 0.2f, 0.9f, 0.5f), 0.25f));
        seq.Insert(0.25f, target.flashSprite.DOColor(Color.clear, .25f));
        seq.InsertCallback(0.25f, () =>
        {
            target.hp++;
            if (target.hp > target.maxHp) target.hp = target.maxHp;
            target.UpdateIcons();
        });
        seq.Insert(0, source.flashSprite.DOColor(C(0.1f, 0.9f, 0.2f, 0.3f), 0.25f));
        seq.Insert(0.25f, source.flashSprite.DOColor(Color.clear, 0.25f));
    }

    /// <summary>
    /// Converts only the nearest candidate. The cell moves from grassCells to forestCells at once,
    /// so Wayward Seeds and Wave of Regrowth, which filter grassCells, skip it later in the same
    /// cycle, while its type, hp and sprite change when the tween reaches 0.25 s. Regrown forest
    /// starts at 1 of 3 hp and is revealed if hidden.
    /// </summary>
    private void Regrow(IOrderedEnumerable<Hex> growthCells, TerrainHex terrain, Sequence seq)
    {
        if (growthCells.Any())
        {
            var growth = growthCells.First();
            grassCells.Remove(growth);
            forestCells.Add(growth);

            var target = terrainMap[growth];
            var growSeq = DOTween.Sequence();
            growSeq.Append(target.flashSprite.DOColor(C(0.1f, 0.9f, 0.2f, 0.3f), 0.25f));
            growSeq.Append(target.flashSprite.DOColor(Color.clear, .25f));
            growSeq.Insert(0, terrain.flashSprite.DOColor(C(0.1f, 0.9f, 0.2f, 0.3f), 0.25f));
            growSeq.Insert(0.25f, terrain.flashSprite.DOColor(Color.clear, 0.25f));
            growSeq.InsertCallback(0, () => PlaySound("growth", 0.9f, 1.1f, 1.9f));
            growSeq.InsertCallback(0.25f, () =>
            {
                target.type = Forest;
                target.hp = 1;
                target.maxHp = 3;
                target.ChangeSprite(Forest.spriteName);
                if (!target.visible)
                {
                    target.Reveal(0, false);
                }
                target.UpdateIcons();
            });
            
            seq.Append(growSeq);
        }
    }

    /// <summary>
    /// A hit is scheduled only while the building's integrity exceeds its queuedDamage, so one
    /// cycle never schedules more hits than it can absorb. Example: three Bewildering Grasps in
    /// reach of a camp with integrity 2 schedule two hits and skip the third. The callback checks
    /// again because the building may be gone when it plays.
    /// </summary>
    private Sequence DamageBuildings(TerrainHex source, List<Hex> targets)
    {
        var damageSeq = DOTween.Sequence();
        targets.ForEach(o =>
        {
            if (terrainMap.ContainsKey(o))
            {
                var target = terrainMap[o];
                if (target.building != null)
                {
                    if (target.building.integrity > target.building.queuedDamage)
                    {
                        target.building.queuedDamage++;
                        damageSeq.AppendCallback(() => PlaySound("hit", 2, 2.15f));
                        damageSeq.Insert(0, source.flashSprite.DOColor(C(0.9f, 0.2f, 0.7f, 0.5f), 0.25f));
                        damageSeq.Insert(0, target.flashSprite.DOColor(C(0.9f, 0.2f, 0.7f, 0.5f), 0.25f));
                        damageSeq.InsertCallback(0.25f, () =>
                        {
                            if (target.building != null && target.building.integrity > 0)
                            {
                                target.building.integrity--;
                                if (target.building.integrity <= 0)
                                {
                                    target.building.integrity = 0;
                                    // A destroyed village leaves cityCells; the last one queues
                                    // the victory message, whose action runs WinGame, while others
                                    // queue encouragement. A destroyed camp queues its message
                                    // only the first time.
                                    if (target.building.name == "Village")
                                    {
                                        cityCells.Remove(o);
                                        if (!cityCells.Any())
                                        {
                                            queuedDialogue.Insert(0,
                                                new DialogueEntry(
                                                    "We have prevailed. The remaining few who made their homes here have retreated across the water. They will no longer slash nor burn. Thank you, child, truly. There will come a day again when the mortals attempt to plunder this island. Perhaps a decade, perhaps millennia. Until then, rest now in peace. We will waken you should the need arise.",
                                                    WinGame));
                                        }
                                        else
                                        {
                                            queuedDialogue.Insert(0,
                                                new DialogueEntry(
                                                    "Well done, child. The denizens of that village have scattered, driven away by fear of the Wood. There are yet more mortals who steel their will against us and plan further conquest. Press on, and finish the task, that there may be peace here again."));
                                        }
                                    }
                                    else if (Achieve("destroyCamp"))
                                    {
                                        queuedDialogue.Insert(0,
                                            new DialogueEntry(
                                                "Wonderful. The inhabitants of that camp have broken wills, and have fled back to their homes. These few at least will attempt no further encroachment on the Wood."));
                                    }

                                    // The tile forgets the building, both cell lists drop it, and
                                    // its sprite is hidden.
                                    target.building = null;
                                    campCells.Remove(target.coordinates);
                                    cityCells.Remove(target.coordinates);
                                    target.buildingObject.GetComponentInChildren<SpriteRenderer>().enabled = false;
                                }

                                target.UpdateIcons();
                            }
                        });
                        damageSeq.Insert(0.25f, source.flashSprite.DOColor(Color.clear, 0.25f));
                        damageSeq.Insert(0.25f, target.flashSprite.DOColor(Color.clear, 0.25f));
                    }
                }
            }
        });
        return damageSeq;
    }

    private void PlaceRandomCamp(Hex cityCell)
    {
        // Picks among the ten nearest grass cells farther than one tile from the city that hold no
        // building. Grass here includes Slashed hexes.
        var targetCells = grassCells.Where(h => terrainMap[h].building == null && h.DistanceTo(cityCell) > 1).OrderBy(cityCell.DistanceTo).Take(10).ToList();

        if (targetCells.Count > 0)
        {
            var targetCell = targetCells.RandItem();
            // Strength grows with the cycle up to 6: cycle 1 gives 1 + 3/5 = 1, cycle 3 gives 2,
            // cycle 8 gives 3, and cycle 23 reaches 6. Integrity is 3 hits.
            var logging = new Building("Logging Camp", "", "Camp")
                { strength = Math.Min(6, 1 + (turn + 2) / 5), integrity = 3 };
            PlaceBuilding(targetCell, logging);
            campCells.Add(targetCell);
            Debug.Log($"Added a camp at {targetCell} from {cityCell}");
        }
        else
        {
            // Reached when every candidate cell is taken; that village adds no camp this cycle.
            Debug.Log($"Nowhere to put a camp from city {cityCell}!");
        }
    }
    
    /// <summary>
    /// Picks among the six forest cells nearest the camp that are more than one tile away, so a
    /// neighbouring forest is never targeted. Exceptions are logged rather than thrown, so one
    /// failing camp does not stop the loop over the others.
    /// </summary>
    private void AddLoggingTarget(Hex cell, int strength)
    {
        try
        {
            var targets = forestCells.Where(o => o.DistanceTo(cell) > 1).OrderBy(cell.DistanceTo).Take(6).OrderBy(o => Hex.H(0,0).DistanceTo(o)).ToList();
            if (targets.Count > 0)
            {
                var target = targets.RandItem();
                // A cell chosen by several camps accumulates their strengths into one attack.
                if (loggingTargets.ContainsKey(target))
                {
                    loggingTargets[target] += strength;
                }
                else
                {
                    loggingTargets.Add(target, strength);
                }

                // The warning marker shows only when the camp's own hex is visible, which is how
                // sight reveals enemy intent.
                if (terrainMap[cell].visible)
                {
                    terrainMap[target].SetTarget(loggingTargets[target]);
                }

                Debug.Log($"Added target {target} from camp at {cell}");
            }
            else
            {
                Debug.Log("No camp locations.");
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"Failed to add logging target. {e}");
        }
    }

    /// <summary>
    /// Shields absorb hits first, then each remaining point costs one hp until the hex falls.
    /// Example: strength 5 against 2 shields and 3 hp gives two green shield flashes, then
    /// attackStrength 3: the first two hits take 1 hp each, and on the third, hp 3 is no longer
    /// above queuedDamage + 1, so the hex is felled. Nothing is scheduled when both the attack
    /// after shields and the shields are zero.
    /// </summary>
    private void Attack(Sequence parentSeq, TerrainHex terrainHex, int strength)
    {
        var attackSequence = DOTween.Sequence();

        int attackStrength = Math.Max(0, strength - terrainHex.shields);
        if (attackStrength > 0 || terrainHex.shields > 0)
        {
            for (var i = 0; i < Math.Min(strength, terrainHex.shields); i++)
            {
                attackSequence.AppendCallback(() => PlaySound("hit", 2.15f, 2.15f));
                attackSequence.Append(terrainHex.flashSprite.DOColor(C(0.1f, 0.9f, 0.2f, 0.3f), 0.15f));
                attackSequence.Append(terrainHex.flashSprite.DOColor(Color.clear, 0.15f));
            }

            for (var i = 0; i < Math.Min(attackStrength, terrainHex.hp); i++)
            {
                // hp drops only when each tween finishes, so queuedDamage, not hp, tells how many
                // of this attack's hits are already pending.
                if (terrainHex.hp > terrainHex.queuedDamage + 1)
                {
                    terrainHex.queuedDamage++;
                    attackSequence.AppendCallback(() => PlaySound("hit", 1.15f, 1.25f));
                    attackSequence.Append(terrainHex.flashSprite.DOColor(C(1, 0.2f, 0.1f, 0.3f), 0.15f)
                        .OnComplete(() =>
                        {
                            terrainHex.hp--;
                            terrainHex.UpdateIcons();
                        }));
                    attackSequence.Append(terrainHex.flashSprite.DOColor(Color.clear, 0.15f));
                }
                else if (terrainHex.hp <= terrainHex.queuedDamage + 1) {
                    terrainHex.queuedDamage++;
                    attackSequence.AppendCallback(() => PlaySound("hit", 0.95f, 1.01f));
                    attackSequence.Append(terrainHex.flashSprite.DOColor(C(1, 0.2f, 0.1f, 0.3f), 0.15f).OnComplete(() =>
                    {
                        // The felling hit zeroes hp and shields, removes the spell and swaps the
                        // sprite. The type is checked for deep forest before it is overwritten
                        // with Slashed below: the first felled deep hex queues the loss message,
                        // whose action runs LoseGame, and the first felled ordinary forest queues
                        // a warning.
                        terrainHex.hp = 0;
                        terrainHex.UpdateIcons();
                        terrainHex.shields = 0;
                        terrainHex.Disenchant();
                        terrainHex.ChangeSprite(Slashed.spriteName);
                        if (terrainHex.type == DeepForest)
                        {
                            if (Achieve("loseGame"))
                            {
                                queuedDialogue.Insert(0,
                                    new DialogueEntry(
                                        "Our worst fears are realized. The mortal threat has reached our deepest roots, and defiled the inner grove. It was a valiant attempt, but now we must begin to fade. Goodbye, child.",
                                        LoseGame));
                            }
                        }
                        else if (Achieve("loseForest"))
                        {
                            queuedDialogue.Insert(0, new DialogueEntry(
                                "A sector of the Wood has been completely destroyed. You must redouble your efforts. The mortals cannot reach the center of the Wood. Our survival depends upon it."));
                        }
                        
                        // Moving the cell from forestCells to grassCells makes it a candidate for
                        // camps and Wave of Regrowth and drops it from logging, sight and shield
                        // counts.
                        terrainHex.type = Slashed;
                        forestCells.Remove(terrainHex.coordinates);
                        grassCells.Add(terrainHex.coordinates);
                        // This runs inside a tween callback while parentSeq is already playing,
                        // and a started sequence takes no more steps, so the check gets its own.
                        RecheckVision(DOTween.Sequence());
                        // Runs at once because the removed spell may have been granting defence to
                        // neighbouring forest.
                        RecheckShields();
                    }));
                    attackSequence.Append(terrainHex.flashSprite.DOColor(Color.clear, 0.15f));
                }
            }
        }

        parentSeq.Append(attackSequence);
    }

    private void LoseGame()
    {
        // Clearing gameStarted stops Update from showing further dialogue and blocks all actions;
        // the cover fades to black over 5 s while the title fades in from 1 s.
        gameStarted = false;
        var seq = DOTween.Sequence();
        gameOver = ui.Find("GameOver");
        seq.Append(gameOver.GetComponent<Image>().DOColor(Color.black, 5));
        var label = gameOver.Find("Title").GetComponent<TextMeshProUGUI>();
        seq.Insert(1, label.DOColor(Color.white, 4));
    }
    private void WinGame()
    {
        // Same ending as LoseGame on the victory screen, with the thank-you text fading in from 3
        // s.
        gameStarted = false;
        var seq = DOTween.Sequence();
        victory = ui.Find("Victory");
        seq.Append(victory.GetComponent<Image>().DOColor(Color.black, 5));
        var label = victory.Find("Title").GetComponent<TextMeshProUGUI>();
        seq.Insert(1, label.DOColor(Color.white, 4));
        var thanks = victory.Find("ThankYou").GetComponent<TextMeshProUGUI>();
        seq.Insert(3, thanks.DOColor(Color.white, 4));
    }

    private void RecheckVision(Sequence parentSeq)
    {
        // Cells held by additionalSight are gathered now, at scheduling, while the hiding runs
        // when the callback plays.
        HashSet<Hex> staticVision = terrainMap.Values.SelectMany(h => h.spell != null && h.additionalSight.Any() ? h.additionalSight : new List<Hex>()).ToHashSet();
        var seq = DOTween.Sequence();
        seq.AppendCallback(() =>
        {
            // A visible hex stays visible if it is forest, held by Watchful Eyes of a hex that
            // still has a spell, or within 2 tiles of a forest cell whose spell grants sight;
            // anything else is hidden.
            foreach (var (hex, terrain) in terrainMap.Where(v => v.Value.visible).ToList())
            {
                if (terrain.type.inForest)
                {
                    continue;
                }

                if (staticVision.Contains(hex))
                {
                    continue;
                }
                
                if (forestCells.Any(h =>
                {
                    var spell = terrainMap[h].spell;
                    return spell != null && spell.grantsSight && h.DistanceTo(hex) <= 2;
                }))
                {
                    continue;
                }
                
                terrain.Hide();
            }
        });
        parentSeq.Append(seq);
    }

    private void RecheckShields()
    {
        // Recounts from scratch for each visible hex: a forest hex gets one shield per
        // defence-granting spell on a forest cell within one tile, itself included, capped at 6,
        // and other hexes get 0. Example: Bewildering Grasp on the hex itself plus Overgrowth on
        // two neighbours gives 3 shields. Hidden hexes keep their value.
        foreach (var (hex, terrain) in terrainMap.Where(v => v.Value.visible).ToList())
        {
            if (terrain.type.inForest)
            {
                terrain.shields = forestCells.Count(h =>
                {
                    var spell = terrainMap[h].spell;
                    return spell != null && spell.grantsDefense && h.DistanceTo(hex) <= 1;
                });
                if (terrain.shields > 6)
                {
                    terrain.shields = 6;
                }
            }
            else
            {
                terrain.shields = 0;
            }
            terrain.UpdateIcons();
        }
    }

    private void PlaceBuilding(Hex cell, Building building)
    {
        // The prefab is looked up by the building's prefab name and placed at the cell's world
        // position.
        var obj = building.prefab.Instance(transform);
        obj.transform.Translate(cell.ToWorldFlat(hexSize));
        terrainMap[cell].flashSprite.DOColor(C(1, 1, 1, 0.4f), 0.2f).SetEase(Ease.InSine);
        terrainMap[cell].flashSprite.DOColor(Color.clear, 0.2f).SetEase(Ease.OutSine);
        obj.transform.DOScale(1.5f, 0.25f).From().SetEase(Ease.InOutFlash);
        obj.transform.GetChild(0).GetComponent<SpriteRenderer>().DOColor(Color.yellow, 0.25f).From().SetEase(Ease.InOutElastic);
        // Records both the building data and its object on the tile; DamageBuildings later reads
        // the object's sprite to hide it.
        terrainMap[cell].SetBuilding(building);
        terrainMap[cell].buildingObject = obj;
    }

    /// <summary>
    /// Returns true only on the first call for a name, so "if (Achieve(x))" guards one-time
    /// messages. Combined with &amp;&amp; after another test, as in Activate, the flag is recorded
    /// only once that test passes.
    /// </summary>
    public bool Achieve(string achievement)
    {
        if (!achievements.Contains(achievement))
        {
            achievements.Add(achievement);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reads a flag without recording it, as the tutorial criteria do each time they are checked.
    /// </summary>
    public bool Achieved(string achievement)
    {
        return achievements.Contains(achievement);
    }

    public void Activate(TerrainHex terrain)
    {
        // Casting needs an open turn and a visible forest hex without a spell; otherwise the click
        // is ignored silently.
        if (allowedToAct && terrain.visible && terrain.type.inForest && terrain.spell == null)
        {
            // Example: the starting 9 essence allows three casts; the third leaves 0 and, the
            // first time, queues a hint to end the cycle.
            if (energy >= 3)
            {
                energy -= 3;
                if (energy == 0 && Achieve("spentAllMana"))
                {
                    queuedDialogue.Insert(0,
                        new DialogueEntry(
                            "This is a good start. Now, proceed to the next cycle and see what will happen."));
                }

                overlayLabel.DOColor(Color.yellow, 0.5f).From().SetEase(Ease.Flash);
                essenceLabel.DOColor(Color.yellow, 0.5f).From().SetEase(Ease.Flash);
                terrain.CastSpell(selectedSpell);
                PlaySound("cast", 0.9f, 1.1f);

                // Sight reveals cells within 2 tiles with a delay of (distance - 1) × 0.2 s, so
                // ring 1 starts at once and ring 2 after 0.2 s; Overgrowth reinforces the hex and
                // its neighbours by 1 in the same staggered way.
                if (selectedSpell == Sight)
                {
                    Achieve("castSight");
                    terrain.coordinates.InRangeOf(2).ForEach(h =>
                    {
                        terrainMap[h]?.Reveal((h.DistanceTo(terrain.coordinates) - 1) * 0.2f, false);
                    });
                }
                else if (selectedSpell == Overgrowth)
                {
                    Achieve("castBinding");
                    terrain.coordinates.InRangeOf(1).ForEach(h =>
                    {
                        terrainMap[h]?.Reinforce(1, (h.DistanceTo(terrain.coordinates) - 1) * 0.2f);
                    });
                }
                else if (selectedSpell == Charm)
                {
                    Achieve("castCharm");
                }

                // Each neighbour holding a base spell becomes combos[neighbour][selected], while
                // the new hex keeps its base spell. The first combo ever queues a message naming
                // it.
                foreach (var o in terrain.coordinates.Neighbors().Where(h => terrainMap.ContainsKey(h) && terrainMap[h].spell != null))
                {
                    var neighbor = terrainMap[o];
                    if (combos.ContainsKey(neighbor.spell))
                    {
                        var combo = combos[neighbor.spell][selectedSpell];
                        neighbor.CastSpell(combo);
                        if (Achieve("castCombo"))
                        {
                            queuedDialogue.Insert(0,
                                new DialogueEntry(
                                    $"Yes, as you can see, your memories are starting to return. You have reproduced an ancient spell named {combo.name.ToUpper()}. Most spells are produced by combining two simple spells in proximity. You will likely find that other combinations will serve to refresh your memory further."));
                        }
                    }
                }
            }
            else
            {
                // Shown once. Its criteria capture the current turn, so the box stays until the
                // next cycle has begun.
                if (Achieve("bankrupt"))
                {
                    var currentTurn = turn;
                    queuedDialogue.Insert(0,
                        new DialogueEntry(() => turn > currentTurn,
                            "You no longer have sufficient spell essence to work any magic. Proceed to the next cycle to collect additional essence. The Wood will naturally generate two spell essence a cycle, but the the VITAL CHARM will be critical in increasing your essence production."));
                }

                PlaySound("no", 0.9f, 1.1f);
                overlayLabel.DOColor(Color.red, 0.5f).From().SetEase(Ease.Flash);
                essenceLabel.DOColor(Color.red, 0.5f).From().SetEase(Ease.Flash);
            }
        }
    }
    
    public bool allowedToAct = false;
    private bool gameStarted = false;

    /// <summary>
    /// Terrain kind: spriteName is swapped in when a hex changes type, and inForest marks the types
    /// that accept spells, are healed, and receive shields.
    /// </summary>
    public class TerrainType
    {
        public string label;
        public string spriteName;
        public bool inForest;

        public TerrainType(string label, string spriteName, bool inForest)
        {
            this.label = label;
            this.spriteName = spriteName;
            this.inForest = inForest;
        }
    }

    /// <summary>
    /// Equality and hashing use only the name, so dictionaries such as combos and spellbook match
    /// spells by name; the constructor registers each spell in allSpells.
    /// </summary>
    public sealed class Spell
    {
        public string name;
        public string sprite;
        public string description;
        public bool grantsSight;
        public bool grantsDefense;
        public bool grantsEnergy;
        /// <summary>
        /// Lower values trigger earlier in EndTurn; hexes without a spell count as 0.
        /// </summary>
        public int priority;

        public Spell(int priority, string name, string sprite, string description)
        {
            this.priority = priority;
            this.name = name;
            this.sprite = sprite;
            this.description = description;
            allSpells.Add(this);
        }

        private bool Equals(Spell other)
        {
            return name == other.name;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            return obj is Spell other && Equals(other);
        }

        public override int GetHashCode()
        {
            return (name != null ? name.GetHashCode() : 0);
        }
    }

    /// <summary>
    /// strength is the logging power a camp adds to its target each cycle, integrity the hits left,
    /// and queuedDamage the hits scheduled but not yet played this cycle.
    /// </summary>
    public sealed class Building
    {
        public string name;
        public string prefab;
        public string description;
        public int strength;
        public int integrity;
        public int queuedDamage;

        public Building(string name, string description, string prefab)
        {
            this.name = name;
            this.description = description;
            this.prefab = prefab;
        }
    }

    /// <summary>
    /// A null criteria gives a box without completion criteria, which blocks player actions while
    /// shown; action defaults to a no-op so Update can always attach it.
    /// </summary>
    class DialogueEntry
    {
        public DialogueEntry(string message)
        {
            this.message = message;
        }

        public DialogueEntry(string message, DialogueBox.CompleteAction action)
        {
            this.message = message;
            this.action = action;
        }

        public DialogueEntry(DialogueBox.CompleteCriteria criteria, string message)
        {
            this.criteria = criteria;
            this.message = message;
        }

        public DialogueEntry(DialogueBox.CompleteCriteria criteria, string message, DialogueBox.CompleteAction action)
        {
            this.criteria = criteria;
            this.message = message;
            this.action = action;
        }
        
        public DialogueBox.CompleteCriteria criteria;
        public string message;
        public DialogueBox.CompleteAction action = () => { };
    }

    /// <summary>
    /// Static, so both survive the scene reload from the restart button: the intro plays once, and
    /// the full tutorial runs only until it first completes.
    /// </summary>
    private static bool introHappened = false;
    private static bool tutorialComplete = false;
    /// <summary>
    /// Maps a hotkey to its base spell; any other key keeps the current selection.
    /// </summary>
    public static void SelectSpell(string hotkey)
    {
        instance.selectedSpell = hotkey switch {
            "q" => Charm,
            "w" => Overgrowth,
            "e" => Sight,
            _ => instance.selectedSpell
        };
    }
    
    /// <summary>
    /// Every page slides out to x = -512 first, then the hovered spell's page slides in to x = 0
    /// over 0.5 s; a null spell just hides all pages.
    /// </summary>
    public void HoverSpell(Spell spell)
    {
        foreach (var page in spellbook.Values)
        {
            page.DOMoveX(-512, 0.25f).SetEase(Ease.InOutSine);
        }

        if (spell != null)
        {
            spellbook[spell].DOMoveX(0, 0.5f).SetEase(Ease.InOutSine);
            activePage = spellbook[spell];
        }
    }
    
    /// <summary>
    /// The cost tooltip appears 1.2 units below a forest hex without a spell while the player may
    /// act; otherwise it is parked far off-screen at x = -1000.
    /// </summary>
    public void HoverCast(Hex coordinates)
    {
        if (coordinates != null && allowedToAct && terrainMap.ContainsKey(coordinates) && terrainMap[coordinates].type.inForest && terrainMap[coordinates].spell == null)
        {
            overlay.position = coordinates.ToWorldFlat(hexSize) - V2(0, 1.2f);
            overlayLabel.text = $"Cast\n{selectedSpell.name}\n(3 essence)";
        }
        else
        {
            overlay.position = V2(-1000, 0);
        }
    }

    private Transform activePage = null;
}
