/*
 * Registers itself in Game's button list and, whenever its toggle changes, sends this button's
 * hotkey to Game.SelectSpell.
 */
using UnityEngine;
using UnityEngine.UI;
using drifter;

public class SpellButton : MonoBehaviour
{
	public string hotkey = "q";

	Toggle toggle;
	bool selected;

	Image icon;

	public void Start ()
	{
		Game.spellButtons.Add(this);

		toggle = transform.GetComponent<Toggle>();
		icon = transform.Find("Image").GetComponent<Image>();
		toggle.onValueChanged.AddListener
		(
			selected =>
			{
				this.selected = selected;
				// The hotkey is sent whether the toggle turned on or off.
				Game.SelectSpell(hotkey);
			}
		);
	}

	public void Select ()
	{
		if (toggle != null)
		{
			toggle.Select();
		}
	}
}
