/*
 * Unity component holding one Sprite, serialized and editable in the Inspector.
 */
using UnityEngine;

public class ItemIcon : MonoBehaviour
{
	public Sprite icon;
}
