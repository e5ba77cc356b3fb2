// Stand-in for Unity's UI module: the controls that src/ and the host use. Button and Toggle take
// clicks through IPointerClickHandler.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class Image : Behaviour
	{
		public Sprite sprite;
		public Color color = Color.white;
		public RectTransform rectTransform => (RectTransform)transform;
	}

	public class Button : MonoBehaviour, IPointerClickHandler
	{
		public UnityEvent onClick = new UnityEvent();
		public Image image => GetComponent<Image>();

		public void OnPointerClick (PointerEventData eventData) => onClick.Invoke();
	}

	public class ToggleGroup : MonoBehaviour
	{
		internal readonly List<Toggle> toggles = new List<Toggle>();
	}

	public class Toggle : MonoBehaviour, IPointerClickHandler
	{
		public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();
		/// <summary>Set by Select; it does not switch the toggle.</summary>
		public bool selected;
		ToggleGroup toggleGroup;
		bool on;

		public ToggleGroup group
		{
			get => toggleGroup;
			set
			{
				toggleGroup = value;
				value.toggles.Add(this);
			}
		}

		/// <summary>
		/// The group keeps one toggle on: the one that is on goes off only when another comes on.
		/// Those that go off report it before the new one reports that it is on.
		/// </summary>
		public bool isOn
		{
			get => on;
			set
			{
				if (value == on || !value && group != null)
				{
					return;
				}
				on = value;
				if (on && group != null)
				{
					foreach (var other in group.toggles.Where(t => t != this && t.on))
					{
						other.on = false;
						other.onValueChanged.Invoke(false);
					}
				}
				onValueChanged.Invoke(on);
			}
		}

		public void OnPointerClick (PointerEventData eventData) => isOn = !isOn;
		public void Select () => selected = true;
	}
}
