// Stand-in for TextMeshPro: a label that keeps its text and looks. No font is drawn here.
using UnityEngine;

namespace TMPro
{
	public class TextMeshProUGUI : Behaviour
	{
		public const float lineHeight = 36;

		public string text;
		public Color color = Color.white;
		public int maxVisibleCharacters = 99999;
		public Color outlineColor;
		public float outlineWidth;

		public float preferredHeight => (text ?? "").Split('\n').Length * lineHeight;
		public RectTransform rectTransform => (RectTransform)transform;
	}
}
