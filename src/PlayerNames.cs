/*
 * Keeps one floating name label per assigned player and shows it only while the mouse is near it.
 * Assign events create a label from the prefab and unassign events destroy it. Each frame Update
 * moves the label over the player's character with a distance-based lag and toggles it by mouse
 * distance. For the local player or a teammate it also shows the character's health bar. The
 * component is disabled on a dedicated server.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/**
 * Player stuff
 */
public class PlayerNames : MonoBehaviour
{
	public float nameMouseDistance = 2f;
    public float nameLag = 0.1f;
	public bool clampToEdges = true;
	public bool showHealth = true;

	public class PlayerName
	{
		public RectTransform rect;
		public Text text;
		public Player player;
		public Vector3 lagPos;
	}
	
	RectTransform canvasRect;
	public RectTransform namesRoot;
	public GameObject playerNamePrefab;

	public Vector3 nameOffset;
	List<PlayerName> playerNames;

	// about player
	void Awake()
	{
		canvasRect = transform.root.GetComponent<RectTransform>();
		namesRoot.gameObject.SetActive(true);
		// Clears any labels already under namesRoot so only ones created by assign events remain.
		foreach (Transform child in namesRoot)
		{
			Destroy(child.gameObject);
		}
		playerNames = new List<PlayerName>();
		
		if (!Net.IsDedicated)
		{
			EventAggregator.AddListener(EventAggregator.Events.Assign, OnPlayerAssigned);
			EventAggregator.AddListener(EventAggregator.Events.Unassign, OnPlayerUnassigned);
		}
		else
		{
			this.enabled = false;
		}
	}
	
	void OnDestroy()
	{
		if (!Net.IsDedicated)
		{
			EventAggregator.RemoveListener(EventAggregator.Events.Assign, OnPlayerAssigned);
			EventAggregator.RemoveListener(EventAggregator.Events.Unassign, OnPlayerUnassigned);
		}
	}
	
	// update on/off and lerping
	void Update()
	{
		foreach (PlayerName playerName in playerNames)
		{
			if (playerName.player && playerName.player.controlled && !Global.NoHUD && !HUD.disableHUD)
			{
				Controls controls = playerName.player.controlled;
				// The raw target is set first and then replaced by lagPos pulled toward it by
				// nameLag·0.01·distance, capped at 1: at 0.1 and 50 units away it moves 5%, and
				// 1000 or more units away it snaps. lagPos starts at zero, so a new label glides
				// in from the canvas origin.
				playerName.rect.localPosition = Helper.WorldToCanvasPosition(controls.transform.position + nameOffset, canvasRect);
				playerName.text.text = playerName.player.nick;
				
				// raw pos
				playerName.lagPos = Vector3.Lerp(playerName.lagPos, playerName.rect.localPosition, Mathf.Min(1,
					nameLag * 0.01f * (playerName.lagPos - playerName.rect.localPosition).magnitude));
				playerName.rect.localPosition = playerName.lagPos;
				
				Helper.RectTransformToScreenSpace(playerName.text.rectTransform);

				// The label's position is compared with the mouse position; outside
				// nameMouseDistance the label is hidden.
				if (((playerName.rect.position - Input.mousePosition)).magnitude < nameMouseDistance)
				{
					playerName.rect.gameObject.SetActive(true);

					// Health is shown for the local player's own name or anyone on its team, with
					// both team props read as ints.
					bool showHealthThisPlayer = Players.instance.GetLocalPlayer() != null && (Players.instance.GetLocalPlayer() == playerName.player ||
						Players.instance.teams.IsSameTeamAs((int)playerName.player.props["team"], (int)Players.instance.GetLocalPlayer().props["team"]));

					if (showHealth && showHealthThisPlayer)
					{
						HealthBar bar = controls.GetComponentInChildren<HealthBar>();
						if (bar)
						{
							bar.Show(0, true);
						}
					}
				}
				else
				{
					playerName.rect.gameObject.SetActive(false);
				}
			}
			else
			{
				playerName.rect.gameObject.SetActive(false);
			}
		}
	}

	void OnPlayerAssigned(IGameEvent e)
	{
		if (this == null)
		{
			return;
		}

        GlobalAssignPlayerEvent a = e as GlobalAssignPlayerEvent;

		PlayerName c = new PlayerName();
		GameObject obj = Instantiate(playerNamePrefab, namesRoot);
		c.text = obj.GetComponent<Text>();
		c.rect = obj.GetComponent<RectTransform>();
		c.player = a.Player;
		// Labels start inactive; Update turns them on when hovered.
		obj.SetActive(false);
		playerNames.Add(c);
	}
	
	void OnPlayerUnassigned(IGameEvent e)
	{
		if (this == null)
		{
			return;
		}

        GlobalAssignPlayerEvent a = e as GlobalAssignPlayerEvent;
		foreach (PlayerName c in playerNames)
		{
			if (c.player == a.Player)
			{
				Destroy(c.text.gameObject);
				playerNames.Remove(c);
				// The break is needed because removing from the list inside foreach would throw on
				// the next step; only the first match is removed.
				break;
			}
		}
	}
}
