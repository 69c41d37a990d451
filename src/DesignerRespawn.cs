/*
 * Switches the level designer between editing and playtesting with the local player. Awake fills
 * the shared static RespawningCommon.setup and subscribes to the global death event. Play spawns
 * the player or brings it back inside the map, then hands the view to a game camera. Stop clears
 * any pending spawn and gives control back to the designer camera and transform gizmo. Deaths
 * during play go through the standard respawn logic.
 */
using System;
using UnityEngine;

public class DesignerRespawn : Modifiable {
	Respawning respawning;
	public GameObject camPrefab;
	DesignerCamera designerCam;
	RuntimeGizmos.TransformGizmo transformGizmo;

	void Awake() {
		respawning = GetComponent<Respawning>();
		// Respawn positions come from respawn objects in the map. RespawningCommon reads the
		// shared setup below, and its 0.1 second respawn time keeps playtest deaths quick.
		respawning.defaultRespawnChooser = RespawningCommon.GetRespawnObjectRespawn;
		RespawningCommon.setup = new RespawningCommon.Setup() {
			respawning = respawning,
			teams = GetComponent<Teams>(),
			showWeaponry = false,
			GetRespawnTime = () => 0.1f
		};
		// OnDestroy removes this listener; without that the aggregator would keep calling a
		// destroyed component.
		EventAggregator.AddListener(EventAggregator.Events.GlobalDie, OnDied);
	}

	void Start() {
		designerCam = Camera.main.GetComponentInChildren<DesignerCamera>();
		transformGizmo = Camera.main.GetComponentInChildren<RuntimeGizmos.TransformGizmo>();
	}

	void OnDestroy() {
		EventAggregator.RemoveListener(EventAggregator.Events.GlobalDie, OnDied);
	}

	public void Play() {
		Player player = Players.instance.GetLocalPlayer();
		if (player) {
			// Points the shared setup at the Respawning found in the scene at play time, replacing
			// the one stored in Awake.
			RespawningCommon.setup.respawning = FindObjectOfType<Respawning>();
			if (player.controlled == null) {
				// With no character yet, one is spawned after 0.1 seconds. An existing character
				// outside the map bounds is moved to a respawn point instead.
				RespawningCommon.SpawnPlayer(player, 0.1f);
			}
			else if (!Map.instance.bounds.Contains(player.controlled.transform.position)) {
				//move to spawn point if outside of map bounds
				player.controlled.transform.position = RespawningCommon.GetRespawnObjectRespawn("Soldier", player, 0);
			}
		}

		SetCamera(true);
	}

	public void Stop() {
		Player player = Players.instance.GetLocalPlayer();
		if (player) {
			player.waitingForSpawn = false;
		}

		SetCamera(false);
	}

	void SetCamera(bool on) {
		if (designerCam == null) {
			designerCam = Camera.main.GetComponentInChildren<DesignerCamera>();
		}

		if (transformGizmo == null) {
			transformGizmo = Camera.main.GetComponentInChildren<RuntimeGizmos.TransformGizmo>();
		}

		// The designer camera and gizmo are on exactly when play is off, so editing input does not
		// act on the scene during a playtest.
		transformGizmo.enabled = !on;
		designerCam.enabled = !on;

		GameCamera cam = Camera.main.GetComponentInChildren<GameCamera>();
		if (on) {
			if (cam == null) {
				// A game camera is created only if none exists, parented to the main camera. Its
				// root is then placed at the character's x and y and pulled back along z by
				// listenerDistance.
				cam = Instantiate(camPrefab, Camera.main.transform).GetComponent<GameCamera>();
				FindObjectOfType<CameraSettings>().Apply();

				Player player = Players.instance.GetLocalPlayer();
				if (player && player.controlled) {
					cam.Target = player.controlled;
					cam.transform.root.position = new Vector3(player.controlled.transform.position.x,
						player.controlled.transform.position.y, -cam.listenerDistance);
					cam.cam.fieldOfView = cam.defaultPlayFieldOfView;
				}
			}
		}
		else {
			if (cam) {
				Destroy(cam.gameObject);
			}
		}
	}


	void OnDied(IGameEvent e) {
		// `this == null` uses Unity's destroyed-object check, since the global event can arrive
		// after this component is gone.
		if (this == null || !gameObject.activeInHierarchy) {
			return;
		}

		// Only deaths of objects whose Controls are bound to a player are handled.
		Controls controls = e.Sender.GetComponent<Controls>();
		if (!controls || controls.player == null) {
			return;
		}

		RespawningCommon.StandardOnDied(controls.player);
	}
}
