/*
 * Pans this object against mouse motion while the right or middle button is held, and switches to
 * fullscreen at the current resolution on start.
 */
using UnityEngine;

public class Scroller : MonoBehaviour
{
	Vector2 lastMousePos;
	float scrollSpeed = 1/32f;

	void Start ()
	{
		Screen.SetResolution(Screen.width, Screen.height, true);
	}

	void Update()
	{
		Vector2 mousePos = drifter.Extensions.V2(Input.mousePosition.x, Input.mousePosition.y);
		if (Input.GetMouseButton(1) || Input.GetMouseButton(2))
		{
			transform.Translate(-(mousePos - lastMousePos) * scrollSpeed);
		}
		// Stored every frame, so each drag step uses only one frame's mouse delta.
		lastMousePos = mousePos;
	}
}
