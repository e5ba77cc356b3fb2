/*
 * Drives one map tile's visuals and input: it layers terrain, fog, hover, target, spell and combo
 * sprites, draws small blip icons for building strength, integrity, hearts and shields, and passes
 * hover and click events to Game. Start must run before the other methods, because it caches the
 * child renderers they touch. Fields such as visible and spell change as soon as a method runs,
 * while DOTween tweens bring the sprites along afterwards. Blips are never edited in place;
 * UpdateIcons throws them all away and rebuilds them from the current fields.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using drifter;
using DG.Tweening;
using TMPro;

public class TerrainHex : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
	public Game game;

	public Hex coordinates;

	public Game.TerrainType type;
	public bool visible = false;

	public Game.Spell spell = null;
	public Game.Spell mod = null;
	public List<Hex> additionalSight = new List<Hex>();

	public Game.Building building;
	public GameObject buildingObject;
	List<GameObject> hpBlips = new List<GameObject>();
	List<GameObject> shieldBlips = new List<GameObject>();
	List<GameObject> integrityBlips = new List<GameObject>();

	public int hp = 0;
	public int queuedDamage = 0;
	public int maxHp = 0;
	public int shields = 0;

	Transform terrain;
	public SpriteRenderer terrainSprite;

	Transform hover;
	SpriteRenderer hoverSprite;

	Transform target;
	SpriteRenderer targetSprite;
	TextMeshProUGUI targetLabel;

	Transform fog;
	SpriteRenderer fogSprite;

	Transform flash;
	public SpriteRenderer flashSprite;

	Transform spellObject;
	public SpriteRenderer sprite;
	SpriteRenderer spellSprite;

	Transform comboObject;
	SpriteRenderer comboSprite;

	void Start ()
	{
		terrain = transform.Find("Terrain");
		terrainSprite = terrain.GetComponent<SpriteRenderer>();

		hover = transform.Find("Hover");
		hoverSprite = hover.GetComponent<SpriteRenderer>();
		hoverSprite.enabled = false;

		flash = transform.Find("Flash");
		flashSprite = flash.GetComponent<SpriteRenderer>();
		flashSprite.color = Color.clear;

		target = transform.Find("Target");
		targetSprite = target.GetComponent<SpriteRenderer>();
		targetLabel = target.Find("Canvas").Find("Label").GetComponent<TextMeshProUGUI>();
		targetSprite.enabled = false;
		targetLabel.enabled = false;

		fog = transform.Find("Fog");
		fogSprite = fog.GetComponent<SpriteRenderer>();
		fogSprite.enabled = !visible;

		spellObject = transform.Find("Spell");
		spellSprite = spellObject.GetComponent<SpriteRenderer>();
		spellSprite.enabled = false;

		comboObject = transform.Find("Combo");
		comboSprite = comboObject.GetComponent<SpriteRenderer>();
	}

	public void OnPointerEnter (PointerEventData eventData)
	{
		// The highlight appears only while Game allows the player to act; CastSpell later reads
		// this flag.
		hoverSprite.enabled = game.allowedToAct;
		// Unrevealed tiles hide both terrain and building names behind "???", though the added
		// part still shows that a building exists.
		string text = visible ? type.label : "???";
		if (building != null)
		{
			text += ", " + (visible ? building.name : "???");
		}
		Tooltip.SetTip(coordinates.ToWorldFlat(game.hexSize) + drifter.Extensions.V2(100f, 30f), text);

		// A tile already holding a spell passes null as the cast position, and its spell goes to
		// HoverSpell instead.
		game.HoverCast(spell == null ? coordinates : null);
		game.HoverSpell(spell);

		if (type.inForest)
		{
			// Passing true makes forest tiles show their hearts even at full health while hovered.
			UpdateIcons(true);
		}
	}

	public void UpdateIcons (bool hover = false)
	{
		// Every call first destroys all existing blips, so repeated calls never stack duplicates.
		shieldBlips.ForEach(Destroy);
		shieldBlips.Clear();
		hpBlips.ForEach(Destroy);
		hpBlips.Clear();
		integrityBlips.ForEach(Destroy);
		integrityBlips.Clear();

		if (visible && building != null)
		{
			for (int i = 0; i < building.strength; i++)
			{
				GameObject obj = new GameObject(string.Format("axe{0}", i));
				SpriteRenderer spr = obj.AddComponent<SpriteRenderer>();
				spr.sprite = drifter.Extensions.Sprite("axeBlip");
				spr.sortingLayerName = "UI";
				spr.sortingOrder = -2;
				// Blips fill rows of three: the column offset is (i % 3 - 1) * 0.275 and each
				// further three drop 0.3, so i = 4 sits at (0, 0.175) from the tile.
				spr.transform.localPosition = transform.localPosition + drifter.Extensions.V3((-1 + i % 3) * 0.275f, 0.475f - 0.3f * (i / 3), 0f);
				obj.transform.parent = transform;
				obj.transform.localScale = drifter.Extensions.V3(1, 1);

				hpBlips.Add(obj);
			}

			for (int i = 0; i < building.integrity; i++)
			{
				GameObject obj = new GameObject(string.Format("integrity{0}", i));
				SpriteRenderer spr = obj.AddComponent<SpriteRenderer>();
				spr.sprite = drifter.Extensions.Sprite("integrityBlip");
				spr.sortingLayerName = "UI";
				spr.sortingOrder = -2;
				// Integrity rows start at -0.475 and step downward, below the tile.
				spr.transform.localPosition = transform.localPosition + drifter.Extensions.V3((-1 + i % 3) * 0.275f, -0.475f - 0.3f * (i / 3), 0f);
				obj.transform.parent = transform;
				obj.transform.localScale = drifter.Extensions.V3(1, 1);

				integrityBlips.Add(obj);
			}
		}

		if (type.inForest)
		{
			if (hp < maxHp || hover)
			{
				for (int i = 0; i < maxHp; i++)
				{
					// Each of maxHp hearts is full while hp > i; with hp 2 and maxHp 3, two full
					// hearts and one empty one are drawn.
					GameObject obj = new GameObject(string.Format("heart{0}", i));
					SpriteRenderer spr = obj.AddComponent<SpriteRenderer>();
					spr.sprite = drifter.Extensions.Sprite(
						hp > i
							? "heartBlip"
							: "heartBlipEmpty"
					);
					spr.sortingLayerName = "UI";
					spr.sortingOrder = -2;
					spr.transform.localPosition = transform.localPosition + drifter.Extensions.V3((-1 + i % 3) * 0.275f, 0.475f - 0.3f * (i / 3), 0f);
					obj.transform.parent = transform;
					obj.transform.localScale = drifter.Extensions.V3(1, 1);

					hpBlips.Add(obj);
				}
			}

			for (int i = 0; i < shields; i++)
			{
				GameObject obj = new GameObject(string.Format("shield{0}", i));
				SpriteRenderer spr = obj.AddComponent<SpriteRenderer>();
				spr.sprite = drifter.Extensions.Sprite("shieldBlip");
				spr.sortingLayerName = "UI";
				spr.sortingOrder = -2;
				spr.transform.localPosition = transform.localPosition + drifter.Extensions.V3((-1 + i % 3) * 0.275f, -0.475f - 0.3f * (i / 3), 0f);
				obj.transform.parent = transform;
				obj.transform.localScale = drifter.Extensions.V3(1, 1);

				shieldBlips.Add(obj);
			}
		}
	}

	public void OnPointerExit (PointerEventData eventData)
	{
		hoverSprite.enabled = false;

		// On a forest tile at full health, the hpBlips list exists only because of the hover, so it
		// is cleared when the pointer leaves. Elsewhere it holds a building's axes, which stay.
		if (type.inForest && hp >= maxHp)
		{
			hpBlips.ForEach(Destroy);
			hpBlips.Clear();
		}

		// A hidden tile keeps no blips after the pointer leaves, whatever the hover drew.
		if (!visible)
		{
			hpBlips.ForEach(Destroy);
			hpBlips.Clear();

			shieldBlips.ForEach(Destroy);
			shieldBlips.Clear();

			integrityBlips.ForEach(Destroy);
			integrityBlips.Clear();
		}
	}

	public void OnPointerClick (PointerEventData eventData)
	{
		game.Activate(this);
	}

	public void CastSpell (Game.Spell selectedSpell)
	{
		spellSprite.enabled = true;
		spellSprite.sprite = drifter.Extensions.Sprite(selectedSpell.sprite);
		// From() runs these tweens from 1.5 scale and yellow back to the current values, so the
		// icon pops in.
		spellObject.DOScale(1.5f, 0.25f).From().SetEase(Ease.InOutFlash);
		spellSprite.DOColor(Color.yellow, 0.25f).From().SetEase(Ease.InOutElastic);
		spell = selectedSpell;

		// An enabled hover highlight means the pointer is over this tile, so the hover preview is
		// refreshed with the new spell.
		if (hoverSprite.enabled)
		{
			game.HoverSpell(selectedSpell);
		}
	}

	public void Disenchant ()
	{
		spell = null;
		// Without From(), these tweens grow the icon and turn it yellow before it hides, the
		// reverse of the CastSpell pop.
		spellObject.DOScale(1.5f, 0.25f).SetEase(Ease.InOutFlash);
		spellSprite.DOColor(Color.yellow, 0.25f).SetEase(Ease.InOutElastic).OnComplete(() =>
		{
			spellSprite.enabled = false;
			// The hidden icon goes back to its usual size and colour for the next cast to pop from.
			spellObject.localScale = drifter.Extensions.V3(1, 1);
			spellSprite.color = Color.white;
		});

		mod = null;
		comboObject.DOScale(1.5f, 0.25f).SetEase(Ease.InOutFlash);
		comboSprite.DOColor(Color.yellow, 0.25f).SetEase(Ease.InOutElastic).OnComplete(() =>
		{
			comboSprite.enabled = false;
		});

		additionalSight.Clear();
	}

	public void SetTarget (int strength)
	{
		targetSprite.enabled = true;
		// A strength of zero or less shows the marker without a number.
		if (strength > 0)
		{
			targetLabel.enabled = true;
			targetLabel.text = strength.ToString();
		}
		else
		{
			targetLabel.enabled = false;
		}
	}

	public void ClearTarget ()
	{
		targetSprite.enabled = false;
		targetLabel.enabled = false;
	}

	public void Hide ()
	{
		visible = false;

		fogSprite.enabled = true;
		fogSprite.color = Color.clear;
		fogSprite.DOColor(Color.white, 1).SetEase(Ease.InSine);

		UpdateIcons(false);
	}

	public void Reinforce (int amount, float delay)
	{
		Sequence s = DOTween.Sequence();
		// A delay before the flash lets callers stagger this effect across tiles.
		s.PrependInterval(delay);
		s.Append(flashSprite.DOColor(drifter.Extensions.C(0.1f, 0.9f, 0.25f, 0.5f), 0.2f).SetEase(Ease.InSine));
		s.AppendCallback(
			() =>
			{
				// Applied at the flash's peak, after delay plus 0.2 s; shields 5 plus amount 3
				// gives 8, clamped to 6.
				shields += amount;
				if (shields > 6)
				{
					shields = 6;
				}
				UpdateIcons(false);
			}
		);
		s.Append(flashSprite.DOColor(Color.clear, 0.6f).SetEase(Ease.OutSine));
	}

	public Sequence Reveal (float delay, bool fast = false)
	{
		// visible flips at once, so tooltips name the tile while the fog is still fading.
		visible = true;

		Sequence s = DOTween.Sequence();
		s.Append(fogSprite.DOColor(Color.clear, fast ? 0.15f : 1).SetEase(Ease.InSine));
		// Prepending after the append still puts the delay before the fade, which lasts 0.15 s
		// when fast and 1 s otherwise.
		s.PrependInterval(delay);
		s.OnComplete(() =>
		{
			fogSprite.enabled = false;
			UpdateIcons(false);
		});
		return s;
	}

	public void SetBuilding (Game.Building building)
	{
		this.building = building;
		if (!visible)
		{
			// An unseen building tints the fog red and lowers its sorting order by one on every
			// call.
			fogSprite.DOColor(Color.red, 0.5f);
			fogSprite.sortingOrder--;
		}
		UpdateIcons(false);
	}

	public void ChangeSprite (string spriteName)
	{
		// Start does not look up sprite, so it must be assigned from outside before this is
		// called.
		sprite.sprite = drifter.Extensions.Sprite(spriteName);
	}
}
