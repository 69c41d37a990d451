/*
 * Runs one capturable base in a two-team mode: while a match is in progress it counts living
 * players of each team near its flag, builds or drains a capture timer, and on the server flips
 * ownership through RPC_Capture once the timer reaches timeToCapture. Only the team's frontmost
 * flag can be captured, and capturing also depends on the lockdown and offside settings on the
 * match's CaptureTheBases. Timer, owner and flag identity reach other peers through SendPump and
 * ReceivePump, whose field order must match. The flag object is spawned by Master_CreateFlag and
 * bound by InitLooseFlag. Without a Match or a CaptureTheBases, the component disables itself.
 */
using System;
using Newtonsoft.Json;
using ZionBandwidthOptimizer.BitPacking;
using ZionBandwidthOptimizer.Compression;
using UberAudio;
using UnityEngine;
using UnityEngine.Events;
public class BaseCapture : PumpObject
{
	[ReadOnly]
	public float captureTime;

	public GameObject animate;

	private Vector3 animateStartPos;

	public Vector3 animateEndPos;

	[ReadOnly]
	public int attackers;

	[ReadOnly]
	public int defenders;

	[ReadOnly]
	public bool capturable;

	[ReadOnly]
	public float capturePercent;

	private int fixedStepCount;

	[NonSerialized]
	public Flag flag;

	private Team team;

	private Match match;

	private Respawn[] respawns;

	private Flag[] flags;

	private Indicator indicator;

	private CaptureTheBases bases;

	private float lastSentCaptureTime;

	private byte lastSentTeam;

	private float lastTimeSent;

	[JsonProperty("TimeToCapture")]
	[CustomRange(0.1f, 10f, 0.1f, 60f)]
	public float timeToCapture = 3f;

	[JsonProperty("CapturersMultiplier")]
	[CustomRange(1f, 2f, 1f, 10f)]
	public float capturersMultiplier = 1.25f;

	public string flagPrefab = "Flag";

	protected override void Awake()
	{
		base.Awake();
		team = GetComponent<Team>();
		team.applyToChildren = true;
		flag = GetComponentInChildren<Flag>();
		respawns = GetComponentsInChildren<Respawn>();
		if (animate)
		{
			// The resting local position is kept so the progress animation can lerp from it and be
			// reset to it.
			animateStartPos = animate.transform.localPosition;
		}
	}

	protected override void Start()
	{
		base.Start();
		indicator = GetComponentInChildren<Indicator>();
		if (indicator)
		{
			indicator.gameObject.SetActive(false);
		}
		CheckMatch();
	}

	private void Disable()
	{
		enabled = false;
		if (indicator)
		{
			indicator.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Finds the Match once and keeps it. If the Match or its CaptureTheBases is absent, the
	/// component is turned off.
	/// </summary>
	private void CheckMatch()
	{
		if (match == null)
		{
			match = UnityEngine.Object.FindObjectOfType<Match>();
			if (!match)
			{
				Disable();
				return;
			}
			bases = match.GetComponent<CaptureTheBases>();
			if (bases == null)
			{
				Disable();
				return;
			}
		}
	}

	private void FixedUpdate()
	{
		if (GamesCycle.ChangingLevel || flag == null)
		{
			return;
		}
		CheckMatch();
		if (match == null || bases == null)
		{
			return;
		}
		// Outside the match the flag is forced capturable and safe. The guard means the reset runs
		// only when one of them was cleared, and the animation is only reset when an indicator
		// exists.
		if (match.state != MatchState.InProgress)
		{
			if (!flag.Capturable || !flag.safe)
			{
				flag.Capturable = true;
				flag.safe = true;
				if (indicator)
				{
					flag.gameObject.RemoveTag(ScreenIcons.ALERT_TAG);
					indicator.gameObject.SetActive(false);
					if (animate)
					{
						animate.transform.localPosition = animateStartPos;
					}
				}
			}
			return;
		}
		fixedStepCount++;
		// The player scan runs on every tenth step, offset by the network id so bases spread their
		// overlap queries: with Id 3 it runs at steps 7, 17, 27. Between scans the last counts
		// stay in effect.
		if ((fixedStepCount + net.Id) % 10 == 0)
		{
			attackers = (defenders = 0);
			capturable = (flag.Capturable = IsCapturable());
			if (capturable)
			{
				int hitCount = Physics2D.OverlapCircleNonAlloc(flag.transform.position, flag.baseRadius, PhysUtils.colliders);
				for (int i = 0; i < hitCount; i++)
				{
					GameObject hitObject = PhysUtils.colliders[i].gameObject;
					// Only living objects tagged Player count. Same team number means defender,
					// anything else means attacker.
					if (hitObject.HasTag("Player") && !hitObject.GetComponent<StandardObject>().Dead)
					{
						if (IsFriendly(hitObject))
						{
							defenders++;
						}
						else
						{
							attackers++;
						}
					}
				}
			}
		}
		float fixedUnscaledDeltaTime = Time.fixedUnscaledDeltaTime;
		// A flag that isn't frontmost holds no progress and no counts.
		if (!flag.Capturable)
		{
			captureTime = 0f;
			defenders = (attackers = 0);
		}
		// Attackers present, or more than one second of progress, mark the base under threat: the
		// flag is unsafe, it is tagged for the alert icon, and every child respawn is switched
		// off.
		if (attackers > 0 || captureTime > 1f)
		{
			flag.safe = false;
			flag.gameObject.AddTag(ScreenIcons.ALERT_TAG);
			foreach (Respawn respawn in respawns)
			{
				respawn.enabled = false;
			}
		}
		else
		{
			flag.safe = true;
			flag.gameObject.RemoveTag(ScreenIcons.ALERT_TAG);
			foreach (Respawn respawn2 in respawns)
			{
				respawn2.enabled = true;
			}
		}
		if (attackers > 0 && defenders == 0 && AllowCapturing())
		{
			// Progress grows with attacker count only while no defender is present. With 2
			// attackers and the default multiplier of 1.25, it grows by 2.5 per second, so the
			// default 3 seconds is reached in 1.2 s.
			captureTime += fixedUnscaledDeltaTime * (capturersMultiplier * attackers);
			if (captureTime >= timeToCapture)
			{
				captureTime = timeToCapture;
				// Only the server triggers the capture. Clients stay clamped at timeToCapture
				// until the RPC or the next pump arrives.
				if (Net.IsServer)
				{
					// Flips 0 to 1 and 1 to 0.
					int teamNumber = (team.Number + 1) % 2;
					NetworkRPC.Call(this, "RPC_Capture", teamNumber);
					captureTime = 0f;
				}
			}
		}
		if (attackers == 0)
		{
			// With no attackers, progress drains at multiplier × (defenders + 1): 1.25/s alone,
			// 2.5/s with one defender. With attackers and defenders both present, the timer holds.
			captureTime -= fixedUnscaledDeltaTime * (capturersMultiplier * (defenders + 1));
			if (captureTime < 0f)
			{
				captureTime = 0f;
			}
		}
		if (animate)
		{
			animate.transform.localPosition = Vector3.Lerp(animateStartPos, animateEndPos, captureTime / timeToCapture);
		}
	}

	[PunRPC]
	private void RPC_Capture(int teamNumber)
	{
		// The team is set before scoring, so "friendly" below means the new owners. Swapping the
		// counts keeps the capturers counted as defenders until the next scan.
		Debug.Log("RPC_Capture " + team.Number + " " + teamNumber + " flag " + net.Id);
		team.Number = teamNumber;
		captureTime = 0f;
		int oldDefenders = defenders;
		defenders = attackers;
		attackers = oldDefenders;
		if (Net.IsServer)
		{
			// The server awards 10 score to each new-owner player within twice the flag radius.
			int hitCount = Physics2D.OverlapCircleNonAlloc(flag.transform.position, flag.baseRadius * 2f, PhysUtils.colliders);
			for (int i = 0; i < hitCount; i++)
			{
				GameObject hitObject = PhysUtils.colliders[i].gameObject;
				if (hitObject.HasTag("Player") && IsFriendly(hitObject))
				{
					Controls playerControls = hitObject.GetComponent<Controls>();
					if (playerControls && playerControls.player)
					{
						playerControls.player.props["score"] = (int)playerControls.player.props["score"] + 10;
					}
				}
			}
		}
		Player localPlayer = Players.instance.GetLocalPlayer();
		if (localPlayer)
		{
			bool isLocalTeam = (int)localPlayer.props["team"] == teamNumber;
			if (HUD.instance && Players.instance.teams)
			{
				HUD.instance.Notify(isLocalTeam ? "Base Captured!" : "Base Lost", Players.instance.teams.teams[teamNumber].color, 0f);
			}
			AudioManager.Instance.Play(isLocalTeam ? "Flag:Returned" : "Flag:Grabbed", null, true);
		}
		EventAggregator.Publish(EventAggregator.Events.BASE_STATE_CHANGED, new BaseGameEvent(gameObject));
	}

	private bool IsFriendly(GameObject go)
	{
		return team.Number == go.GetComponent<Team>().Number;
	}

	/// <summary>
	/// Returns whether this base's flag is its team's frontmost one: the greatest x for team 0, the
	/// smallest x for team 1. The flag list is found once and reused, and destroyed entries are
	/// skipped. For any other team number nothing is picked.
	/// </summary>
	public bool IsCapturable()
	{
		if (flags == null)
		{
			flags = UnityEngine.Object.FindObjectsOfType<Flag>();
		}
		if (flags == null)
		{
			return false;
		}
		Flag frontmost = null;
		float frontmostX = ((team.Number == 0) ? float.NegativeInfinity : float.PositiveInfinity);
		foreach (Flag candidate in flags)
		{
			if (!candidate || team.Number != candidate.GetComponent<Team>().Number)
			{
				continue;
			}
			if (team.Number == 0)
			{
				if (candidate.transform.position.x > frontmostX)
				{
					frontmostX = candidate.transform.position.x;
					frontmost = candidate;
				}
			}
			else if (team.Number == 1 && candidate.transform.position.x < frontmostX)
			{
				frontmostX = candidate.transform.position.x;
				frontmost = candidate;
			}
		}
		return frontmost == this.flag;
	}

	public bool IsSafe()
	{
		// A base counts as safe whenever no match is in progress.
		if (match == null || match.state != MatchState.InProgress)
		{
			return true;
		}
		return flag.safe;
	}

	public bool AllowCapturing()
	{
		// Capturing needs either lockdowns allowed or every other flag safe, plus the opposing
		// team not offside. Team numbers other than 0 and 1 give false.
		return (bases.allowLockdowns || bases.AreFlagsSafeBesides(flag)) && ((flag.team.Number == 0 && !bases.team1Offside) || (flag.team.Number == 1 && !bases.team0Offside));
	}

	private void SetIndicator()
	{
		if (indicator == null)
		{
			return;
		}
		bool hasControlled = Players.instance.GetLocalPlayerControlled() != null;
		indicator.gameObject.SetActive(hasControlled);
		if (hasControlled)
		{
			bool isOwnBase = (int)Players.instance.GetLocalPlayer().props["team"] == team.Number;
			Vector3 eulerAngles = indicator.rotation.eulerAngles;
			// The indicator is only kept at -90 degrees, which happens when this base is
			// capturable and is either an enemy base or an own base under threat. Any other angle
			// hides it.
			eulerAngles.z = ((capturable && (!isOwnBase || !IsSafe())) ? (-90) : 0);
			if (!eulerAngles.z.AlmostEquals(-90f, 0.001f))
			{
				indicator.gameObject.SetActive(false);
				return;
			}
			indicator.sprite.flipX = transform.localScale.x < 0f;
			if (team.Number != 0 && eulerAngles.z > -90f)
			{
				indicator.sprite.flipX = !indicator.sprite.flipX;
			}
			Quaternion rotation = indicator.rotation;
			rotation.eulerAngles = eulerAngles;
			indicator.rotation = rotation;
		}
	}

	public override bool SendPump(BitPacker packer)
	{
		// Sending is skipped while the timer is within 0.1 of the last sent value, the owner is
		// unchanged and less than 1.5 s have passed. A changed state, or at least one packet every
		// 1.5 s, goes out.
		if (lastSentCaptureTime.AlmostEquals(captureTime, 0.1f) && lastSentTeam == team.Number && Time.time - lastTimeSent < 1.5f)
		{
			return false;
		}
		packer.WriteFloat(ref captureTime, packer.floats["pos"]);
		packer.WriteByte((byte)team.Number);
		// ushort.MaxValue encodes "no flag", and ReceivePump destroys the local flag on it.
		packer.WriteUShort(flag ? flag.GetComponent<NetworkObject>().Id : ushort.MaxValue);
		lastSentCaptureTime = captureTime;
		lastSentTeam = (byte)team.Number;
		lastTimeSent = Time.time;
		return true;
	}

	public override void ReceivePump(BitPacker packer)
	{
		// Reads in the same order SendPump writes: timer, team byte, flag id.
		captureTime = packer.ReadFloat(packer.floats["pos"]);
		team.Number = packer.ReadByte();
		ushort id = packer.ReadUShort();
		switch (id)
		{
		// An id of 0 leaves the current flag untouched.
		case 0:
			break;
		case ushort.MaxValue:
			DestroyFlag();
			break;
		default:
		{
			// The flag is only rebound when the id names a different object.
			if (flag != null && flag.GetComponent<NetworkObject>().Id == id)
			{
				break;
			}
			GameObject gameObjectFromId = NetworkObject.GetGameObjectFromId(id);
			if (gameObjectFromId)
			{
				Flag newFlag = gameObjectFromId.GetComponent<Flag>();
				if (newFlag == null)
				{
					Debug.LogWarning("Flag component not found for base");
				}
				else
				{
					InitLooseFlag(newFlag);
				}
			}
			else
			{
				Debug.LogWarning("Flag not found for base");
			}
			break;
		}
		}
	}

	public void InitLooseFlag(Flag newFlag)
	{
		// Any previous flag is destroyed first, and the new one is moved to the base and given the
		// base's team.
		DestroyFlag();
		newFlag.transform.position = transform.position;
		newFlag.Capturable = true;
		newFlag.baseCapture = this;
		newFlag.GetComponent<Team>().Number = team.Number;
		flag = newFlag;
		Debug.Log("New flag at position " + newFlag.transform.position + " team " + team.Number);
	}

	public void DestroyFlag()
	{
		if (flag)
		{
			UnityEngine.Object.Destroy(flag.gameObject);
			flag = null;
		}
	}

	public void Master_CreateFlag()
	{
		if (Net.IsServer)
		{
			DestroyFlag();
			// Server only: spawns the flag prefab at the base, and the preSendInit callback binds
			// it through InitLooseFlag.
			Prefabs.instance.Master_InstantiateOnNetwork(new InstantiateParams
			{
				prefabName = flagPrefab,
				pos = transform.position,
				preSendInit = delegate(GameObject go)
				{
					InitLooseFlag(go.GetComponent<Flag>());
				}
			});
		}
	}
}
