using UnityEngine;

/// <summary>
/// Holds references only; Start just locates the auth component.
/// </summary>
public class MainMenuStartFromParam : MonoBehaviour
{
	private MainMenuAuth mainMenuAuth;

	public MainMenuStart mainMenuStart;

	private void Start()
	{
		mainMenuAuth = UnityEngine.Object.FindObjectOfType<MainMenuAuth>();
	}
}
