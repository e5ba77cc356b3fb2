/*
 * Keeps one static tooltip label that any code can fill and place; calls made before Start runs do
 * nothing, because instance is still null.
 */
using UnityEngine;
using TMPro;

public class Tooltip : MonoBehaviour
{
	public static Tooltip instance;

	Transform box;
	TextMeshProUGUI label;

	public static void SetTip (Vector2 position, string label)
	{
		if (instance == null)
		{
			return;
		}
		instance.label.text = label;
		instance.box.position = position;
		instance.enabled = true;
	}

	public static void ClearTip ()
	{
		if (instance == null)
		{
			return;
		}
		instance.label.text = "";
		instance.enabled = false;
	}

	public void Start ()
	{
		instance = this;
		// SetTip moves this parent box, not the label itself.
		box = transform.parent;
		label = GetComponent<TextMeshProUGUI>();
		label.color = Color.white;
		label.outlineColor = Color.black;
		label.outlineWidth = 0.1f;
		enabled = false;
	}
}
