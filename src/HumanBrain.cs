/*
 * Drives a bot soldier by layering scored decisions on a StandardBrain. Start gathers the sibling
 * components and installs a Globals object on the brain. It then registers the movement actions
 * and creates one decision per name in `decisions` through reflection on the nested classes. When
 * Globals.Update runs, it picks the current enemy, flags, pickups, explosive and cover from the
 * brain's targets. Each decision's CalculatePriority builds a score from those fields, and its Do
 * steers through brain.Nav and writes aim and keys into controls. Update re-rolls the aim noise on
 * a timer, and the hit time recorded by OnHitImpacted feeds IsStuckAndNotLandingHits.
 */
using UnityEngine;
using UnityEngine.Events;
using System;
using Newtonsoft.Json;
using CodeStage.AntiCheat.ObscuredTypes;

[DisallowMultipleComponent]
public class HumanBrain : Modifiable {
	/// <summary>
	/// These defaults seed the per-instance aimDispersion and reactionTimeSecs, which are
	/// NonSerialized, so every bot starts from these values.
	/// </summary>
	public static readonly float AIMDISPERSION = 7.5f;
	public static readonly float REACTIONTIMESECS = .8f;
	[JsonProperty("Navigate")] public StandardNavigate navigate;
	[JsonProperty("Search")] public StandardBrain.Search search;
	/// <summary>
	/// Most decisions pass these action names to brain.Nav, so each one must match a name that
	/// Start registers with AddAction.
	/// </summary>
	[JsonProperty("NavActions")] public string[] navActions = new string[] { "KeepDistance", "AvoidObstacles" };
	/// <summary>
	/// Start resolves each name to the nested class "HumanBrain+Name". A nested decision class that
	/// is not listed here, or added in the data, is never created.
	/// </summary>
	[JsonProperty("Decisions")] public string[] decisions = new string[] { "CaptureBase", "EngageGun", "Danger", "GrabPowerup", "Cover", "ThrowGrenade" };
	/// <summary>
	/// Added to the held melee weapon's own distance in GetMeleeDistance.
	/// </summary>
	[JsonProperty("MeleeDistance")] public float meleeDistance;
	/// <summary>
	/// EngageBow and EngageGun pass this as the distance argument to brain.Nav.
	/// </summary>
	[JsonProperty("BowDistance")] public float bowDistance;
	/// <summary>
	/// Multiplies the unit direction in GetMeleeAim. Update re-rolls it within 1 ± aimVariance/2,
	/// which is 0 to 2 with the variance of 2.
	/// </summary>
	private float aimRange = 10.0f;
	private float aimVariance = 2.0f;
	private float aimRandomizeSecs = 1.0f;
	[NonSerialized] public float aimDispersion = AIMDISPERSION;
	[NonSerialized] public float reactionTimeSecs = REACTIONTIMESECS;
	/// <summary>
	/// Set by OnHitImpacted and reset by the Engage decisions' Start. It blocks aimRange re-rolls
	/// while hits keep landing and feeds IsStuckAndNotLandingHits.
	/// </summary>
	private float lastHitImpactedTime;
	private float lastHitCheckTime;
	/// <summary>
	/// An angle drawn in [-aimDispersion, aimDispersion] that rotates the direction in both
	/// GetGunAim and GetMeleeAim.
	/// </summary>
	private float randomAim;
	[NonSerialized] public GostekMelee gostekMelee;
	[NonSerialized] public GostekBot bot;
	[NonSerialized] public GostekGrenade gostekGrenade;
	[NonSerialized] public GostekWeapon gostekWeapon;
	[NonSerialized] public StandardBrain brain;
	[NonSerialized] public GostekMovement movement;
	[NonSerialized] public GostekPickup gostekPickup;
	[NonSerialized] public Collider2D col;
	[NonSerialized] public Available available;

	/// <summary>
	/// Base for every decision Start creates. It exposes the brain's Globals and the owning
	/// HumanBrain, and its (StandardBrain, HumanBrain) constructor shape is what
	/// Activator.CreateInstance calls.
	/// </summary>
	public class HumanDecision : StandardDecision {
		protected Globals globals;
		protected HumanBrain human;

		public HumanDecision (StandardBrain brain, HumanBrain human) : base(brain) {
			// The cast only yields a Globals because Start assigns brain.globals before it creates
			// any decision.
			this.globals = brain.globals as Globals;
			this.human = human;
		}

		/// <summary>
		/// On a failed navigation it also adds the target's object to brain.ignoreObjects, so
		/// calling it has a side effect and is not a pure check.
		/// </summary>
		public bool HasNavFailed (StandardBrain.Target t) {
			if (brain.nav.navFailed) {
				brain.ignoreObjects.Add(t.obj);
				return true;
			}
			return false;
		}
	}

	private void Start () {
		bot = GetComponent<GostekBot>();
		// GostekBot must sit on the same object and already hold its brain, because every later
		// step writes into that brain.
		brain = bot.brain;
		gostekMelee = GetComponent<GostekMelee>();
		gostekGrenade = GetComponent<GostekGrenade>();
		gostekWeapon = GetComponent<GostekWeapon>();
		movement = GetComponent<GostekMovement>();
		gostekPickup = GetComponent<GostekPickup>();
		col = GetComponent<Collider2D>();
		available = GameObject.FindObjectOfType<Available>();

		// This must come before the decisions are built, since each HumanDecision constructor
		// reads brain.globals.
		brain.globals = new Globals(brain, this);

		// Cover and Patrol use "Direct", and DestructMelee, EngageBow, EngageGun and EngageMelee
		// call DoAction("Jump"), so these names must stay registered.
		brain.AddAction("Direct", new CommonDecisions.Direct(brain));
		brain.AddAction("KeepDistance", new CommonDecisions.KeepDistance(brain));
		brain.AddAction("AvoidObstacles", new CommonDecisions.AvoidObstacles(brain));
		brain.AddAction("Jump", new CommonDecisions.Jump(brain));
		brain.AddAction("Climb", new CommonDecisions.Climb(brain));
		brain.AddAction("DropPlatform", new CommonDecisions.DropPlatform(brain));

		foreach (string decisionName in decisions) {
			// The "+" form names a nested type, and a name that is not assembly-qualified is
			// looked up in the calling assembly.
			Type type = Type.GetType("HumanBrain+" + decisionName);
			if (type == null) {
				Debug.LogWarning("Decision type not found " + decisionName);
				continue;
			}
			// The created type needs a constructor taking (StandardBrain, HumanBrain), or
			// CreateInstance throws. A type that is not a HumanDecision becomes null through the
			// as-cast.
			brain.AddDecision(decisionName, Activator.CreateInstance(type, new object[] { brain, this }) as HumanDecision);
		}

		// A navigate whose keepDistance is within 0.001 of zero counts as unconfigured and is
		// replaced wholesale, so its other serialized values are dropped too.
		if (navigate == null || navigate.keepDistance.AlmostEquals(0.0f, 0.001f)) {
			navigate = new StandardNavigate {
				keepDistance = 1.8f,
				fallDamageHeight = 5,
				avoidanceSizeMultiply = 1.8f
			};
		}

		// Setup runs after any replacement, so the instance that gets set up is the one the
		// decisions use.
		navigate.Setup(brain);

		if (search == null) {
			search = new StandardBrain.Search {
				range = 30.0f,
				distanceXModifier = 1.0f,
				distanceYModifier = 4.0f,
				visible = LayerMaskExtensions.NamesToMask(new string[] { "Items", "Gostek", "Bullets" }),
				blocksVisible = LayerMaskExtensions.NamesToMask(new string[] { "Ground" }),
				visibleTags = new string[] { "Player", "Explosive", "Powerup", "Cover", "Weapon" },
				knowsTags = new string[] { "Flag" },
			};
		}

		// Assigned after the defaulting above, so the brain never receives a null search.
		bot.brain.search = search;
		// Paired with the RemoveListener in OnDestroy.
		bot.hitImpacted.AddListener(OnHitImpacted);
	}
	private void OnDestroy () {
		// Start has not run when the soldier goes in the fixed step it became a bot's (a level
		// change clears the map with DestroyImmediate in the same step): nothing was added then.
		if (bot)
			bot.hitImpacted.RemoveListener(OnHitImpacted);
	}
	private void OnHitImpacted (ImpactData impact) {
		lastHitImpactedTime = Time.time;
	}
	private void Update () {
		// Copies the movement layer and the collider size every frame, so navigation always uses
		// the current bounds.
		navigate.collisionLayer = movement.collisionLayer;
		navigate.horizontalSize = col.bounds.size.x;
		navigate.verticalSize = col.bounds.size.y;

        // With aimRandomizeSecs 1, randomAim is re-rolled at most about once per second. aimRange
        // is only re-rolled if no hit has landed in the last second, so a range that is hitting is
        // kept.
        if (Time.time - lastHitCheckTime > aimRandomizeSecs) {
			lastHitCheckTime = Time.time;
			this.randomAim = UnityEngine.Random.Range(-aimDispersion, aimDispersion);
			if (Time.time - this.lastHitImpactedTime > this.aimRandomizeSecs) {
				this.aimRange = UnityEngine.Random.Range(1f - this.aimVariance * 0.5f, 1f + this.aimVariance * 0.5f);
			}
		}
	}

	/// <summary>
	/// Normalizes the offset to the target, rotates it by randomAim and restores its length. It
	/// then adds a small upward lift of 0.002·length·(2/muzzleVelocity), or 0.002·length with no
	/// gun. For example, length 10 and muzzle velocity 100 lift the aim by 0.0004.
	/// </summary>
	public Vector2 GetGunAim (Vector2 target) {
		Vector2 dir = target - brain.globals.pos;
		float length = Maths.Normalize(ref dir);
		dir = dir.Rotate(randomAim);

		Vector2 gunAim = brain.globals.pos + length * dir + 0.002f * Vector2.up 
			* length * (gostekWeapon.weapon != null ? (2.0f / gostekWeapon.weapon.muzzleVelocity.GetDecrypted()) : 1.0f);

		return LerpAim(gunAim);
	}

	/// <summary>
	/// The aim lands past the target by aimRange along the rotated direction. For a target 3 units
	/// to the right, aimRange 1.5 and randomAim 0, the aim is the target plus (1.5, 0).
	/// </summary>
	public Vector2 GetMeleeAim (Vector2 target) {
		Vector2 dir = (target - brain.globals.pos).normalized;
		dir.x *= aimRange;
		dir.y *= aimRange;

		dir = dir.Rotate(randomAim);

		return LerpAim(target + dir);
	}

	/// <summary>
	/// Every aim point in this class passes through here, so a change here reaches every decision's
	/// aim.
	/// </summary>
	public Vector2 LerpAim(Vector2 target) {
		return target;
	}

	public float GetMeleeDistance () {
		return meleeDistance + gostekMelee.melee.distance;
	}

	/// <summary>
	/// All three clocks must exceed secs: stuck time, time since the decision started and time
	/// since the last landed hit. On success the target's object is added to brain.ignoreObjects.
	/// </summary>
	public bool IsStuckAndNotLandingHits (float secs, float startTime, GameObject target) {
		if (brain.GetStuckInPlaceSecs() > secs && Time.time - startTime > secs && Time.time - lastHitImpactedTime > secs) {
			brain.ignoreObjects.Add(target);
			Global.DebugLog(base.gameObject.name + " ignoring target " + target.name);
			return true;
		}
		return false;
	}

	/// <summary>
	/// The first branch serves weapons with startUpSecs above 0: it aims at the exact enemy
	/// position with no visibility check and holds the trigger for automatic weapons. Otherwise the
	/// enemy must be alive in the scene and visible. Every path returns false.
	/// </summary>
	public bool ShootEnemy(HumanDecision decision) {
		if (brain.dontShoot) return false;

		Globals globals = brain.globals as Globals;

		if (globals.enemy != null && globals.myWeapon != null && globals.myWeapon.startUpSecs > 0) {
			globals.controls.input.aimWorld = globals.enemy.pos;
			Fire(globals.myWeapon.action == Weapon.ActionType.Automatic);
		} else if (globals.enemy != null && globals.enemy.obj && globals.enemy.visible && globals.myWeapon != null) {
			// Waits reactionTimeSecs after the decision started before the first shot.
			if (Time.time - decision.startTime < reactionTimeSecs) return false;
			// The sum is cycled through 2 seconds, and shots are skipped below the threshold. At
			// difficulty 1 the threshold is 1.17, so firing is allowed for about 0.83 s of each 2
			// s. At difficulty 5 or more the threshold is negative, so no shot is skipped.
			if (Mathf.Repeat(decision.startTime + Time.time, 2.0f) < (1.5f - (0.33f * Bots.instance.difficulty))) return false;
			globals.controls.input.aimWorld = GetGunAim(globals.enemy.pos);
			Fire(false);
		}

		return false;

	}

	/// <summary>
	/// holdTrigger presses Fire1 even when CanFire is false, which keeps an automatic weapon
	/// firing.
	/// </summary>
	private void Fire(bool holdTrigger) {
		Globals globals = brain.globals as Globals;
		if (globals.myWeapon) {
			if (holdTrigger || globals.myWeapon.CanFire()) {
				globals.controls.SetKey(InputCode.Fire1, true);
			}
		}
	}

	public Waypoint GetCurrentWaypoint () {
		return navigate.currentWaypoint;
	}

	public Waypoint GetTargetWaypoint () {
		return navigate.targetWaypoint;
	}

	//Brains
	public class CaptureBase : HumanDecision {
		public CaptureBase (StandardBrain brain, HumanBrain human) : base(brain, human) { }

		public override void Start () { base.Start(); }

		/// <summary>
		/// A flat 2.5 whenever an enemy flag is among the targets.
		/// </summary>
		public override float CalculatePriority () {
			float priority = 0.0f;
			if (globals.enemyFlag != null) {
				priority += 2.5f;
			}
			return priority;
		}

		public override bool Do () {
			base.Do();

			//Go for flag
			StandardBrain.Target t = globals.enemyFlag;
			if (t == null || !t.obj) return false;

			brain.Nav(human.navigate, t.pos, human.navActions, human.navigate.keepDistance, true);
			globals.controls.input.aimWorld = human.LerpAim(t.pos);
			human.ShootEnemy(this);

			// Gives up once the bot has been stuck for more than 6 seconds.
			if (brain.GetStuckInPlaceSecs() > 6.0f) return false;

			//Keep moving
			return true;
		}
	}

	public class GrabEnemyFlag : HumanDecision {
		public GrabEnemyFlag (StandardBrain brain, HumanBrain human) : base(brain, human) { }

		public override float CalculatePriority () {
			float priority = 0.0f;
			if (globals.enemyFlag != null) {
				priority += 3.5f;
				// The root comparison detects that this bot is carrying the flag.
				if (globals.enemyFlag.obj.GetComponentInChildren<Flag>().transform.root == human.bot.transform.root) {
					priority = 0.0f; //prevent other bots from taking it away
				}
			}
			return priority;
		}

		public override void Start () {
			base.Start();
		}

		public override bool Do () {
			base.Do();

			//Get the flag
			StandardBrain.Target t = globals.enemyFlag;
			if (t == null || !t.obj) return false;

			// Targets 30 or more units away horizontally are approached by the midpoint. For
			// example, from x 0 to a flag at x 40, the bot navigates toward x 20.
			Vector2 navTarget = t.distanceX < 30.0f ? t.pos : (human.navigate.sourcePos.AsVector2() + t.pos) / 2.0f;
			brain.Nav(human.navigate, navTarget, human.navActions, human.navigate.keepDistance, true);
			globals.controls.input.aimWorld = human.LerpAim(t.pos);
			human.ShootEnemy(this);

			if (brain.GetStuckInPlaceSecs() > 6.0f) return false;

			//Keep moving
			return true;
		}
	}

	public class ReturnTeamFlag : HumanDecision {
		public ReturnTeamFlag (StandardBrain brain, HumanBrain human) : base(brain, human) { }

		/// <summary>
		/// If the team flag is out of its base, the score is 4, plus 1 if nobody carries it, minus
		/// 1 if the enemy flag is also out, minus 1 if this bot holds it. If the team flag is home,
		/// the score is 1 if the enemy flag is carried, plus 4 if this bot carries it. Both flags
		/// must be seen, or the score is 0.
		/// </summary>
		public override float CalculatePriority () {
			float priority = 0.0f;
			if (globals.teamFlag != null && globals.teamFlag.obj != null) {
				if (globals.enemyFlag != null && globals.enemyFlag.obj != null) {
					Flag teamFlag = globals.teamFlag.obj.GetComponentInChildren<Flag>();
					Flag enemyFlag = globals.enemyFlag.obj.GetComponentInChildren<Flag>();

					if (!teamFlag.inbase) {
						priority += 4;
						if (!teamFlag.carried) {
							priority += 1;
						}
						if (!enemyFlag.inbase) {
							priority -= 1;
						}

						if (teamFlag.transform.root == human.bot.transform.root) {
							priority -= 1;
						}
					} else {
						if (enemyFlag.carried) {
							priority += 1;
						}
						if (enemyFlag.transform.root == human.bot.transform.root) {
							priority += 4;
						}
					}
				}
			}
			return priority;
		}

		public override void Start () {
			base.Start();
		}

		public override bool Do () {
			base.Do();

			//Return the flag
			StandardBrain.Target t = globals.teamFlag;
			if (t == null || !t.obj) return false;

			Vector2 navTarget = t.distanceX < 30.0f ? t.pos : (human.navigate.sourcePos.AsVector2() + t.pos) / 2.0f;
			brain.Nav(human.navigate, navTarget, human.navActions, human.navigate.keepDistance, true);
			globals.controls.input.aimWorld = human.LerpAim(t.pos);
			human.ShootEnemy(this);

			if (brain.GetStuckInPlaceSecs() > 6.0f) return false;

			//Keep moving
			return true;
		}
	}

	public class Cover : HumanDecision {
		private readonly float coverClose = 2.0f;
		private readonly string[] actions = new string[] { "Direct", "AvoidObstacles" };

		public Cover (StandardBrain brain, HumanBrain human) : base(brain, human) { }

		public override float CalculatePriority () {
			float priority = 0.0f;
			if (globals.enemy != null && globals.enemy.visible && globals.cover != null && globals.cover.visible) {
				// && binds tighter than ||, so the test is "both distances under 2" or "cover
				// between". For example, health 0.4 gives 2 + 5·0.6 = 5.
				if (globals.cover.distanceX < coverClose && globals.cover.distanceY < coverClose || IsCoverBetween()) {
					priority += 2.0f + (5.0f * (1.0f - globals.health));
				}

				// For a weapon with no start-up time, reloading adds 3 and the next rule takes 3,
				// netting 0; not reloading nets -3. Weapons with startUpSecs above 0 skip both
				// rules.
				if (globals.myWeapon != null && globals.myWeapon.IsReloading() && globals.myWeapon.startUpSecs <= 0) {
					priority += 3.0f;
				}

				if (globals.myWeapon != null && globals.myWeapon.startUpSecs <= 0) {
					priority -= 3.0f;
				}
			}

			return priority;
		}

		/// <summary>
		/// Compares x only: the cover must lie strictly between this bot and the enemy
		/// horizontally.
		/// </summary>
		private bool IsCoverBetween () {
			return
				(globals.pos.x < globals.cover.pos.x && globals.enemy.pos.x > globals.cover.pos.x) ||
				(globals.pos.x > globals.cover.pos.x && globals.enemy.pos.x < globals.cover.pos.x);
		}

		public override bool Do () {
			base.Do();

			StandardBrain.Target t = globals.cover;

			if (t == null || !t.obj || globals.enemy == null || !globals.enemy.obj || globals.enemyMovement == null) {
				return false;
			}

			float rightOfCover = 0.0f;
			if (globals.enemy != null) {
				// The sign puts the target 0.9 units on this bot's side of the cover, away from
				// the enemy. Mathf.Sign returns 1 for 0.
				rightOfCover = Mathf.Sign(globals.pos.x - globals.enemy.pos.x);
			}
			brain.Nav(human.navigate, globals.cover.pos + new Vector2(rightOfCover * 0.9f, 0.0f), actions, human.navigate.keepDistance, false);
			globals.controls.input.aimWorld = human.LerpAim(t.pos);

			if (globals.enemy.visible) {
				if (IsCoverBetween() && globals.isGrounded && globals.enemyWeapon.weapon != null && globals.enemyWeapon.weapon.IsReloading() == false) {
					if (globals.enemyMovement.v.crouch == false || globals.enemyWeapon.weapon.CanFire() == false) {
						// brain.nav.targetPos is only pinned to the current position on the frame
						// the crouch begins.
						if (globals.IsCrouching() == false) brain.nav.targetPos = globals.pos;
						controls.SetKey(InputCode.Crouch, true);
					}
				}
				// Fires back only at an enemy that is crouching and not moving.
				if (globals.enemyMovement.v.crouch && !globals.enemyMovement.v.move) {
					human.ShootEnemy(this);
				}
			}

			//Keep moving
			return true;
		}
	}

	public class Danger : HumanDecision {
		public Danger (StandardBrain brain, HumanBrain human) : base(brain, human) { }

		public override float CalculatePriority () {
			float priority = 0.0f;
			// A flat 10 whenever a visible explosive exists.
			if (globals.explosive != null && globals.explosive.visible) {
				priority += 10.0f;
			}
			return priority;
		}

		public override bool Do () {
			base.Do();

			//Avoid explosive
			StandardBrain.Target t = globals.explosive;
			if (t == null || !t.obj) return false;

			Vector2 dir = t.pos - globals.pos;
			// Globals only picks explosives that have an Explosion component, so this lookup finds
			// one. The 0.5 adds a margin beyond the blast radius.
			float explosiveRadius = t.obj.GetComponent<Explosion>().explosionRadius + 0.5f;

			if (dir.magnitude < explosiveRadius && globals.explosive.visible) {
				brain.Nav(human.navigate, t.pos, human.navActions, explosiveRadius, false);
				// globals.pos - dir is the target's position mirrored through this bot, so inside
				// the radius the bot aims away from the explosive.
				globals.controls.input.aimWorld = human.LerpAim(globals.pos - dir);
			} else {
				//Crouch if moving towards explosive
				if ((globals.body.velocity.x >= 0.0f && dir.x > 0) || (globals.body.velocity.x <= 0.0f && dir.x < 0)) {
					controls.SetKey(InputCode.Crouch, true);
				}
				globals.controls.input.aimWorld = human.LerpAim(t.pos);
				human.ShootEnemy(this);
			}

			//Keep moving
			return true;
		}
	}

	public class DestructMelee : HumanDecision {
		public DestructMelee (StandardBrain brain, HumanBrain human) : base(brain, human) { }

		public override void Start () {
			base.Start();
		}

		public override float CalculatePriority () {
			float priority = 0.0f;
			// The score is 1 for any seen construct, or 2 with any weapon held.
			if (globals.construct != null) {
				priority += 1.0f;
				if (globals.hasWeapon) {
					priority += 1.0f;
				}
			}
			return priority;
		}

		public override bool Do () {
			base.Do();

			//Hit the construct
			StandardBrain.Target t = globals.construct;
			if (t == null || !t.obj) return false;

			if (globals.construct == null) {
				return false;
			}

			brain.Nav(human.navigate, t.pos, human.navActions, human.navigate.keepDistance, true);
			globals.controls.input.aimWorld = human.GetMeleeAim(t.pos);

			float meleeDistance = human.GetMeleeDistance();

			// Swings only when the target is visible, no swing is in progress and the target is
			// horizontally in reach. The bot also presses Jump if the target is more than 1.2
			// above it.
			if (t.visible && !human.gostekMelee.IsHitting() && t.distanceX < meleeDistance) {
				controls.SetKey(InputCode.Fire1, true);
				if (t.distanceY > 1.2f && t.pos.y > globals.pos.y) controls.SetKey(InputCode.Jump, true);
			}

			if (t.distanceX < meleeDistance && t.distanceY > 1.2f && t.pos.y > globals.pos.y) {
				brain.DoAction("Jump");
			}

			// Returning false ends the decision once IsStuckAndNotLandingHits has given up on the
			// target.
			return !human.IsStuckAndNotLandingHits(5.0f, startTime, t.obj);
		}
	}

	public class EngageBow : HumanDecision {
		public EngageBow (StandardBrain brain, HumanBrain human) : base(brain, human) { }

		public override void Start () {
			base.Start();
			// Resetting the hit clock makes the no-hit window in IsStuckAndNotLandingHits count
			// from this decision's start.
			human.lastHitImpactedTime = Time.time;
		}

		public override float CalculatePriority () {
			float priority = 0.0f;
			// Up to 3 points: holding a bow, health at least 0.5, and the enemy being the last
			// hitter, each worth 1.
			if (globals.enemy != null) {
				if (globals.isWeaponBow) {
					priority += 1.0f;
				}

				if (globals.health >= 0.5f) {
					priority += 1.0f;
				}

				if (globals.enemy != null && globals.enemy.obj == brain.lastHitter) {
					priority += 1.0f;
				}
			}

			return priority;
		}

		public override bool Do () {
			base.Do();

			//Shoot the enemy
			StandardBrain.Target t = globals.enemy;
			if ((t == null) || (!t.obj) || (globals.myWeapon == null)) return false;

			brain.Nav(human.navigate, t.pos, human.navActions, human.bowDistance, true);
			globals.controls.input.aimWorld = human.GetMeleeAim(t.pos);

			// Holds Fire1 while the charge is below 0.9 or full. It releases only when the charge
			// is in [0.9, 1.0) or while reloading.
			float bowCharge = GostekBow.GetBowStrength(globals.myWeapon);
			if (!globals.myWeapon.IsReloading()) {
				if (bowCharge < 0.9f || bowCharge >= 1.0f) {
					controls.SetKey(InputCode.Fire1, true);
				} else {
					controls.SetKey(InputCode.Fire1, false);
				}
			} else {
				controls.SetKey(InputCode.Fire1, false);
			}
			
			if ((t.distanceX < 2.0f) && (t.distanceY > 1.2f) && (t.pos.y > globals.pos.y)) {
				brain.DoAction("Jump");
			}

			return !human.IsStuckAndNotLandingHits(5.0f, startTime, t.obj);
		}
	}

	public class EngageGun : HumanDecision {
		public EngageGun (StandardBrain brain, HumanBrain human) : base(brain, human) { }

		public override void Start () {
			base.Start();
			human.lastHitImpactedTime = Time.time;
		}

		public override float CalculatePriority () {
			float priority = 0.0f;
			// For example, a visible enemy that hit this bot last, with a non-bow weapon that is
			// not reloading, scores 1 + 2 + 1 = 4.
			if (globals.enemy != null && globals.myWeapon != null) {
				if (!globals.myWeapon.IsReloading() && globals.myWeapon && !globals.isWeaponBow) {
					priority += 1.0f;
				}

				if (globals.enemy.obj == brain.lastHitter) {
					priority += 2;
				}

				if (globals.enemy.visible) {
					priority += 1;
				}
			}

			return priority;
		}

		public override bool Do () {
			base.Do();

			//Shoot the enemy
			StandardBrain.Target t = globals.enemy;
			if ((t == null) || (!t.obj) || (globals.myWeapon == null)) return false;

			// The visibility flag is passed inverted as Nav's last argument, unlike the other
			// decisions, which pass a constant.
			brain.Nav(human.navigate, t.pos, human.navActions, human.bowDistance, !t.visible);
			globals.controls.input.aimWorld = t.pos;
			human.ShootEnemy(this);

			if ((t.distanceX < 2) && (t.distanceY > 1.2f) && (t.pos.y > globals.pos.y)) {
				brain.DoAction("Jump");
			}

			// Weapons with no start-up time release Crouch, so any crouch held from an earlier
			// decision is cleared.
			if (globals.myWeapon.startUpSecs <= 0) {
				controls.SetKey(InputCode.Crouch, false);
			}

			// Only an unseen target is checked for failed navigation, and that check adds the
			// target to brain.ignoreObjects.
			if (!t.visible && HasNavFailed(t)) {
				return false;
			}

			return !human.IsStuckAndNotLandingHits(5.0f, startTime, t.obj);
		}
	}

	public class EngageMelee : HumanDecision {
		public EngageMelee (StandardBrain brain, HumanBrain human) : base(brain, human) { }

		public override void Start () {
			base.Start();
			human.lastHitImpactedTime = Time.time;
		}

		public override float CalculatePriority () {
			float priority = 0.0f;
			// Up to 3 points: a melee weapon held, health at least 0.5, and the enemy being the
			// last hitter, each worth 1.
			if (globals.enemy != null) {
				if (globals.myMeleeWeapon != null) {
					priority += 1.0f;
				}

				if (globals.health >= 0.5f) {
					priority += 1.0f;
				}

				if (globals.enemy.obj == brain.lastHitter) {
					priority += 1.0f;
				}
			}

			return priority;
		}

		public override bool Do () {
			base.Do();

			//Hit the enemy
			StandardBrain.Target t = globals.enemy;
			if ((t == null) || (!t.obj)) return false;

			brain.Nav(human.navigate, t.pos, human.navActions, human.navigate.keepDistance, true);
			globals.controls.input.aimWorld = human.GetMeleeAim(t.pos);

			float meleeDistance = human.GetMeleeDistance();

			if (t.visible && !human.gostekMelee.IsHitting()) {
				// If the enemy's last swing was between 0.05 and 1.2 seconds ago and it is in
				// reach, the bot presses Jets instead of attacking. Otherwise it attacks only
				// while the enemy is not shielding.
				if (globals.enemyMelee && Maths.IsWithin(globals.enemyMelee.GetSecsSinceHitting(), shieldingResponseSecs, shieldingSecs) && (t.distanceX < meleeDistance)) {
					controls.SetKey(InputCode.Jets, true);
				} else if (t.distanceX < meleeDistance) {
					if (globals.enemyShield == null || globals.enemyShield.IsShielding() == false) {
						controls.SetKey(InputCode.Fire1, true);
					}
				}
			}

			if (t.distanceX < meleeDistance && t.distanceY > 1.2f && t.pos.y > globals.pos.y) {
				brain.DoAction("Jump");
			}

			return !human.IsStuckAndNotLandingHits(5.0f, startTime, t.obj);
		}

		/// <summary>
		/// Window in seconds since the enemy's swing in which EngageMelee reacts with Jets.
		/// </summary>
		private float shieldingSecs = 1.2f;
		private float shieldingResponseSecs = 0.05f;
	}

	/// <summary>
	/// Per-brain snapshot rebuilt by Update. Decisions read these fields in both CalculatePriority
	/// and Do.
	/// </summary>
	public class Globals : StandardGlobals {
		public HumanBrain human;
		public bool hasWeapon;
		public Weapon myWeapon;
		public MeleeWeapon myMeleeWeapon;
		public bool isWeaponBow;
		public int grenades;
		public StandardBrain.Target enemy;
		public Controls enemyControls;
		public GostekWeapon enemyWeapon;
		public GostekMelee enemyMelee;
		public GostekShield enemyShield;
		public GostekMovement enemyMovement;
		public StandardBrain.Target construct;
		public StandardBrain.Target pickupWeapon;
		public StandardBrain.Target enemyFlag;
		public StandardBrain.Target teamFlag;
		public StandardBrain.Target explosive;
		public StandardBrain.Target grenadespack;
		public StandardBrain.Target medkit;
		public StandardBrain.Target cover;

		public Globals (StandardBrain brain, HumanBrain human) : base(brain) {
			this.human = human;
		}

		public override void Update () {
			base.Update();

			// The targets are cleared each call, so a category nobody fills stays null instead of
			// holding last call's object.
			enemy = null;
			enemyControls = null;
			enemyMelee = null;
			enemyShield = null;
			construct = null;
			pickupWeapon = null;
			enemyFlag = null;
			teamFlag = null;
			explosive = null;
			medkit = null;
			grenadespack = null;
			cover = null;

			// React immediately to being hit
			if (brain.lastHitter && brain.lastHitter.GetComponent<Team>() && !brain.lastHitter.GetComponent<Team>().IsSameTeamAs(team)) {
				for (int i = 0; i < brain.targetsCount; i++) {
					StandardBrain.Target t = brain.targets[i];
					if (t.obj && t.obj == brain.lastHitter) {
						enemy = t;
						break;
					}
				}
			}

			// Each category takes the first matching target, so the order of brain.targets decides
			// ties. An enemy must be alive, have Controls, and have no Team or a different team.
			for (int i = 0; i < brain.targetsCount; i++) {
				StandardBrain.Target t = brain.targets[i];
				if (!t.obj) continue;

				if (enemy == null) {
					StandardObject so = t.obj.GetComponent<StandardObject>();
					if (so && so.Dead == false && t.obj.GetComponent<Controls>()) {
						Team team = t.obj.GetComponent<Team>();
						if (team == null || team.IsSameTeamAs(this.team) == false) {
							enemy = t;
						}
					}
				}
				if (construct == null && t.obj.GetComponent<ConstructBody>()) {
					construct = t;
				}
				// Only weapons without a parent transform count as pickups.
				if (pickupWeapon == null && t.obj.GetComponent<Weapon>() && !t.obj.transform.parent) {
					pickupWeapon = t;
				}
				if (enemyFlag == null && t.obj.GetComponent<Flag>() && t.obj.GetComponent<Flag>().Capturable) {
					Team team = t.obj.GetComponent<Team>();
					if (this.team.IsSameTeamAs(team) == false) {
						enemyFlag = t;
					}
				}
				if (teamFlag == null && t.obj.GetComponent<Flag>() && t.obj.GetComponent<Flag>().Capturable) {
					Team team = t.obj.GetComponent<Team>();
					if (this.team.IsSameTeamAs(team)) {
						teamFlag = t;
					}
				}
				if (explosive == null && t.obj.GetComponent<Explosion>()) {
					explosive = t;
				}
				if (medkit == null && t.obj.GetComponent<Medkit>()) {
					medkit = t;
				}
				if (grenadespack == null && t.obj.GetComponent<GrenadesPack>()) {
					grenadespack = t;
				}
				if (cover == null && t.obj.HasTag("Cover")) {
					cover = t;
				}
			}

			// Enemy components are looked up once per call, so decisions avoid repeated
			// GetComponent calls.
			if (enemy != null) {
				enemyControls = enemy.obj.GetComponent<Controls>();
				enemyMelee = enemy.obj.GetComponent<GostekMelee>();
				enemyShield = enemy.obj.GetComponent<GostekShield>();
				enemyWeapon = enemy.obj.GetComponent<GostekWeapon>();
				enemyMovement = enemy.obj.GetComponent<GostekMovement>();
			}

			ItemPickup itemPickup = controls.GetComponent<ItemPickup>();
			// The held weapon is the item tagged "Weapon". It yields a ranged Weapon, a
			// MeleeWeapon or neither, and isWeaponBow follows its action type.
			Item weaponOb = itemPickup.GetItemWithTag("Weapon");
			myWeapon = weaponOb ? weaponOb.GetComponent<Weapon>() : null;
			myMeleeWeapon = weaponOb ? weaponOb.GetComponent<MeleeWeapon>() : null;
			hasWeapon = myWeapon != null || myMeleeWeapon != null;
			isWeaponBow = myWeapon != null ? (myWeapon.action == Weapon.ActionType.Bow) : false;

			grenades = controls.GetComponent<GostekGrenade>().grenadesAmount;
		}
	}

	public class GrabPowerup : HumanDecision {
		public GrabPowerup (StandardBrain brain, HumanBrain human) : base(brain, human) { }

		/// <summary>
		/// The medkit scores 8·(1-health), for example 6 at health 0.25. A grenade pack adds 3 only
		/// with zero grenades.
		/// </summary>
		public override float CalculatePriority () {
			float priority = 0.0f;
			if (globals.medkit != null && globals.health < 1.0f) {
				priority += 8.0f * (1.0f - globals.health);
			}
			if (globals.grenadespack != null && globals.grenades == 0) {
				priority += 3.0f;
			}
			return priority;
		}

		public override bool Do () {
			base.Do();

			// Goes for the medkit while hurt and one is seen, otherwise for the grenade pack.
			StandardBrain.Target t = globals.medkit != null && globals.health < 1.0f ? globals.medkit : globals.grenadespack;
			if (t == null || !t.obj) return false;

			brain.Nav(human.navigate, t.pos, human.navActions, human.navigate.keepDistance, true);
			globals.controls.input.aimWorld = human.LerpAim(t.pos);
			human.ShootEnemy(this);

			//Keep moving
			return true;
		}
	}

	public class GrabWeapon : HumanDecision {
		public GrabWeapon (StandardBrain brain, HumanBrain human) : base(brain, human) { }

		public override void Start () {
			base.Start();
		}

		public override float CalculatePriority () {
			float priority = 0.0f;
			// Scores 4.5 only when the seen weapon is not available as secondary and the bot
			// either has no weapon or holds one that is. A missing Available component gives 0.
			if (globals.pickupWeapon != null && (globals.pickupWeapon.obj != null) && (human.available != null) && !human.available.IsSecondaryWeaponAvailable(globals.pickupWeapon.obj.name)) {
				if (globals.myWeapon == null || human.available.IsSecondaryWeaponAvailable(globals.myWeapon.name)) {
					priority += 4.5f;
				}
			}
			return priority;
		}

		public override bool Do () {
			base.Do();

			StandardBrain.Target t = globals.pickupWeapon;
			if (t == null || !t.obj) return false;

			brain.Nav(human.navigate, t.pos, human.navActions, human.navigate.keepDistance, true);
			globals.controls.input.aimWorld = t.pos;

			if (human.gostekPickup.stayingOnItem == globals.pickupWeapon.obj) {
				// Clears all other input first, so Drop is the only key pressed while the bot
				// stands on the weapon.
				globals.controls.ClearInput();
				globals.controls.SetKey(InputCode.Drop, true);
			} else {
				human.ShootEnemy(this);
			}

			return true;
		}
	}

	public class Patrol : HumanDecision {
		private float direction = 0;
		private string[] actions = new string[] { "Direct", "AvoidObstacles" };

		public Patrol (StandardBrain brain, HumanBrain human) : base(brain, human) { }

		public override void Start () {
			base.Start();
			this.direction = 0.0f;
		}

		public override float CalculatePriority () {
			// Always scores 0, so Patrol can only run if nothing else scores above it.
			return 0;
		}

		public override bool Do () {
			base.Do();

			// Heads 10 units toward the local player's side along x. With no local player, it does
			// nothing and still returns true.
			Controls player = Players.instance.GetLocalPlayerControlled();
			if (player) {
				direction = (player.transform.position.x > globals.pos.x) ? 1 : -1;
			} else {
				return true;
			}

			Vector2 target = globals.pos + new Vector2(direction * 10.0f, 0.0f);
			brain.Nav(human.navigate, target, actions, human.navigate.keepDistance, false);
			globals.controls.input.aimWorld = target;
			human.ShootEnemy(this);

			return true;
		}
	}

	public class ThrowGrenade : HumanDecision {
		private float time;
		private readonly float aboveDistance = 25.0f;

		public ThrowGrenade (StandardBrain brain, HumanBrain human) : base(brain, human) { }

		public override void Start () {
			base.Start();
			time = Time.time;
		}

		public override float CalculatePriority () {
			float priority = 0.0f;

			// Adds 10 while a throw is in progress.
			if (human.gostekGrenade.IsThrowingGrenade()) {
				priority += 10.0f;
			}

			// The enemy must be 9 to 16 units away horizontally, and below this bot or within 6
			// vertically. For example, cover within 5 units plus an unseen enemy scores 3.5. Any
			// score above 1 is then zeroed if the point 25 units above the enemy cannot be seen.
			if (globals.enemy != null && globals.grenades > 0 && globals.explosive == null &&
				globals.enemy.distanceX > 9.0f && globals.enemy.distanceX < 16.0f
			) {
				if (globals.enemy.pos.y < globals.pos.y || globals.enemy.distanceY < 6.0f) {
					if (globals.cover != null) {
						if (globals.cover.distanceX < 5.0f) {
							priority += 2.0f;
						}
					}

					if (!globals.enemy.visible) {
						priority += 1.5f;
					}

					if (globals.myWeapon != null) {
						if (globals.myWeapon.IsReloading()) {
							priority += 1.5f;
						}
					}

					if (priority > 1.0f) {
						if (!BotUtils.IsPointVisible(globals.pos, globals.enemy.pos + Vector2.up * aboveDistance,
								(int)brain.nav.collisionLayer, Mathf.Infinity, brain.globals.controls.gameObject)) {
							priority = 0.0f;
						}
					}
				}
			}

			return priority;
		}

		public override bool Do () {
			base.Do();

			StandardBrain.Target t = globals.enemy;
			if (t == null || !t.obj) return false;

			// Aims 25 units above the enemy, for an arcing throw.
			controls.input.aimWorld = t.pos + Vector2.up * aboveDistance;

			//Throw grenade
			float timeSinceReleased = Time.time - time;
			// Holds Item for 0.7 s from Start and crouches after 0.1 s. After 0.5 s, if the high
			// point is blocked, it lowers the aim to 12.5 units above the enemy.
			if (timeSinceReleased < 0.7f) {
				controls.SetKey(InputCode.Item, true);
				if (Time.time - time > 0.1f) {
					controls.SetKey(InputCode.Crouch, true);
				}
				if (timeSinceReleased > 0.5f && !BotUtils.IsPointVisible(globals.pos, t.pos + Vector2.up * aboveDistance,
						(int)brain.nav.collisionLayer, Mathf.Infinity, brain.globals.controls.gameObject)) {
					controls.input.aimWorld = t.pos + Vector2.up * aboveDistance * 0.5f;
				}
			}

			//Go behind cover
			if (globals.enemy != null && globals.cover != null) {
				float rightOfCover = Mathf.Sign(globals.pos.x - globals.enemy.pos.x);
				// Retreats to the side of cover away from the enemy, using navigate.actions rather
				// than navActions.
				brain.Nav(human.navigate, globals.cover.pos + new Vector2(rightOfCover * 0.9f, 0.0f),
					human.navigate.actions, human.navigate.keepDistance, false);
			}

			//Keep moving
			return true;
		}
	}
}
