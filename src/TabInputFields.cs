/*
 * Moves UI focus with Tab to the selectable below and with Shift+Tab to the one above, wrapping to
 * the far end when no neighbor exists. It acts only while something is already selected.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TabInputFields : MonoBehaviour {

	EventSystem system;

	void Start () {
		system = EventSystem.current;
	}
	

	void Update () {

		if (system.currentSelectedGameObject == null)
			return;

		if ( Input.GetKeyDown(KeyCode.Tab) ) 
		{
			Selectable current = null;

				current = system.currentSelectedGameObject.GetComponent<Selectable>();

			if (current != null) 
			{
				bool up = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
				Selectable next = up ? current.FindSelectableOnUp() : current.FindSelectableOnDown();
				
				// Wrapping walks in the opposite direction until no neighbor remains, so Tab on
				// the last field goes back to the first.
				if (next == null) 
				{
					next = current;
					Selectable found;
					if (up)
						while ((found = next.FindSelectableOnDown()) != null)
							next = found;
					else
						while ((found = next.FindSelectableOnUp()) != null)
							next = found;
				} 
				
				InputField inputfield = next.GetComponent<InputField>();
				if (inputfield != null) inputfield.OnPointerClick( new PointerEventData(system) );  //if it's an input field, also set the text caret
				
				system.SetSelectedGameObject(next.gameObject);
			}
			
		}
	}
}
