/*
 * Steers a bot along a waypoint graph. The goal is the waypoint nearest wayPos, a path of
 * connections is searched from the waypoint nearest the bot, and each connection's waypoint
 * becomes targetPos with the current waypoint as sourcePos. Setup must run before Update. Update
 * re-plans at most every pathInterval seconds, advances an incremental search a few steps per
 * frame, and checks progress every fourth frame. Team games search with teampath, switching to
 * path after a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using GraphicDNA;

public class StandardNavigate : Navigate {
	/// <summary>
	/// Seconds between re-plan checks. After a failed search lastPathTime is set 3 s ahead, so the
	/// next check waits 5.5 s.
	/// </summary>
	readonly float pathInterval = 2.5f;
	List<Waypoint.Connection> connections;
	int currentAction;
	float connectionTime;
	float lastPathTime;
	WaypointManager waypointMgr;
	StandardBrain brain;
	BotPath path;
	TeamBotPath teampath;
	IShortestPath<Waypoint, Waypoint.Connection> currentPather;
	bool useTeams;

	Collider2D col;

	public StandardNavigate() { }

	public StandardNavigate(float keepDistance, float fallDamageHeight, float horizontalSize, float verticalSize, float avoidanceSizeMultiply, LayerMask collisionLayer) {
		this.targetPos = Vector2.zero;
		this.actions = null;
		this.useWaypoints = false;

		this.keepDistance = keepDistance;
		this.fallDamageHeight = fallDamageHeight;
		this.horizontalSize = horizontalSize;
		this.verticalSize = verticalSize;
		this.avoidanceSizeMultiply = avoidanceSizeMultiply;
		this.collisionLayer = collisionLayer;
	}

	public void Setup(StandardBrain brain) {
		this.waypointMgr = WaypointManager.instance;
		this.brain = brain;
		path = new BotPath();
		teampath = new TeamBotPath();
		path.barriers = teampath.barriers = Map.instance.GetComponent<MapBarriers>();
		col = brain.gameObject.GetComponent<Collider2D>();
		useTeams = Players.instance.teams && Players.instance.teams.IsTeamsGame();
		if (useTeams) {
			currentPather = teampath;
		} else {
			currentPather = path;
		}
	}

	public override void Update() {
		base.Update();

		// Without a failure, a re-plan also needs the collider centre to be more than one unit
		// from wayPos.
		if (Time.time - lastPathTime > pathInterval) {
			bool moved = true;
			if (!navFailed) {
				Vector3 diff = col.bounds.center - wayPos;
				moved = diff.magnitude > 1;
			}
			if (moved) {
				Waypoint closestWaypoint = waypointMgr.FindClosestWaypoint(wayPos);
				// A search starts only when the goal changed or the last one failed. The start
				// waypoint is re-found only after a failure or with no search running, so a
				// running search keeps its start.
				if (closestWaypoint != targetWaypoint || navFailed) {
					lastPathTime = Time.time;
					if (navFailed || search == null) currentWaypoint = waypointMgr.FindClosestWaypoint(col.bounds.center, true);
					targetWaypoint = closestWaypoint;
					// PathToTargetAsync always returns false, so a frame that starts a search ends
					// here without stepping it.
					if (!PathToTargetAsync(targetWaypoint)) return;
				}
			}
		}
		SearchStep();
		if (!navFailed) {
			// opt counts frames without failure; CheckPassed runs on every fourth of them.
			opt++;
			if (opt % 4 == 0)
				CheckPassed();
			SetWaypointConnection();
		}
	}

	public override void DrawDebug(RectTransform rectTrans) {
		base.DrawDebug(rectTrans);

		Vector2 A = Drawing2D.WorldToCanvas(brain.nav.sourcePos, rectTrans);
		Vector2 B = Drawing2D.WorldToCanvas(brain.nav.targetPos, rectTrans);
		Drawing2D.DrawDashedArrow(A, B, new Color(0.2f, 0.6f, 1f), 3, 2, 0.2f, 3);

		if (connections != null && connections.Count > 0) {
			for (int i = 0; i < connections.Count - 1; i++) {
				Drawing2D.DrawLine(Drawing2D.WorldToCanvas(connections[i].waypoint.transform.position, rectTrans),
								   Drawing2D.WorldToCanvas(connections[i + 1].waypoint.transform.position, rectTrans),
								   new Color(.5f, 1, connections[i] == currentConnection ? 1 : 0.2f));
			}
		}
	}

	void SetWaypointConnection() {
		if (currentWaypoint != null && currentConnection != null && currentConnection.waypoint != null) {
			targetPos = currentConnection.waypoint.transform.position;
			sourcePos = currentWaypoint.transform.position;
			keepDistance = 0;
		}
	}

	/// <summary>
	/// Reaching the next waypoint is judged two ways. With its ground point out of sight within
	/// half the camera width, the collider's half-height circle must overlap the waypoint radius;
	/// in sight, the bot must move past it along the direction from the current waypoint. A missing
	/// or destroyed waypoint, a waypoint with no connections, or a connection held longer than its
	/// timeoutSecs cancels navigation. The timed-out connection becomes the only entry in
	/// teampath.ignoreConnections.
	/// </summary>
	void CheckPassed() {
		if (currentWaypoint != null && currentConnection != null && connections != null) {
			Vector2 pos = col.bounds.center;
			bool passed = false;
			if (currentConnection.waypoint) {
				seesTarget = BotUtils.IsPointVisible(pos, currentConnection.waypoint.GetGroundPos() + new Vector2(0, 0.5f),
													 (int)Map.instance.groundLayer, 0.5f * GameCamera.worldScreenWidth, col.gameObject);

				if (!seesTarget) {
					passed = Maths.CirclesCollide(pos, currentConnection.waypoint.transform.position, col.bounds.extents.y,
													currentConnection.waypoint.radius);
				} else {
					passed = BotUtils.HasMovedPassedPoint(pos, currentConnection.waypoint.transform.position,
														  currentConnection.waypoint.transform.position - currentWaypoint.transform.position);
				}
			} else {
				Cancel();
			}
			if (passed) {
				currentWaypoint = currentConnection.waypoint;
				if (currentWaypoint.connections != null && currentWaypoint.connections.Count > 0) {
					currentAction++;
					// Needs actions set and the index still inside connections; otherwise the
					// current connection becomes null until a re-plan.
					if (actions != null && currentAction < connections.Count) {
						SetConnection(connections[currentAction]);
					} else {
						SetConnection(null);
					}
				} else {
					Cancel();
				}
			}
			if (currentConnection != null && Time.time - connectionTime > currentConnection.timeoutSecs) {
				teampath.ignoreConnections.Clear();
				teampath.ignoreConnections.Add(currentConnection);
				Cancel();
			}
		}
	}

	/// <summary>
	/// Solves the whole path in one call. It returns true whenever t is set and the bot isn't
	/// already at targetWaypoint, even when no path was found. Team 0 searches with direction 1,
	/// other teams with -1.
	/// </summary>
	public bool PathToTarget(Waypoint t) {
		if (t == null) return false;
		if (currentWaypoint == targetWaypoint) return false;

		navFailed = false;
		teampath.direction = col.GetComponent<Team>().Number == 0 ? 1 : -1;

		ShortestPathGraphSearch<Waypoint, Waypoint.Connection> search = new ShortestPathGraphSearch<Waypoint, Waypoint.Connection>(currentPather);
		searchStart = currentWaypoint;
		searchEnd = targetWaypoint;
		connections    = search.GetShortestPath( searchStart, searchEnd );
		if (connections == null) {
			navFailed      = true;
			currentPather = path;
			lastPathTime = Time.time + 3;
		} else if (connections.Count > 0) {
			currentAction = 0;
			SetConnection(connections[currentAction]);
			if (useTeams) {
				currentPather = teampath;
			} else {
				currentPather = path;
			}
		}
		return true;
	}

	ShortestPathGraphSearch<Waypoint, Waypoint.Connection> search;
	Waypoint searchStart;
	Waypoint searchEnd;
	int opt;

	public bool PathToTargetAsync(Waypoint t) {
		if (t == null) return false;
		if (currentWaypoint == targetWaypoint) return false;
		// A search survives only while its start and end match the current and target waypoints.
		if (currentWaypoint != searchStart || searchEnd != targetWaypoint) search = null;

		if (search == null) {
			navFailed = false;
			teampath.direction = col.GetComponent<Team>().Number == 0 ? 1 : -1;

			search = new ShortestPathGraphSearch<Waypoint, Waypoint.Connection>(currentPather);
			searchStart = currentWaypoint;
			searchEnd = targetWaypoint;
			search.InitGetShortestPath(searchStart, searchEnd);
		}
		return false;
	}

	/// <summary>
	/// Four steps per call. Failure switches to path and delays re-planning. Success installs the
	/// path from its first connection, though an empty path leaves the current connection as it
	/// was.
	/// </summary>
	void SearchStep() {
		if (search != null && !search.solutionNotFound && search.solution == null) {
			search.AsyncSteps(4);
			if (search.solutionNotFound) {
				navFailed = true;
				currentPather = path;
				lastPathTime = Time.time + 3;
				search = null;
			}else if (search.solution != null) {
				connections = search.solution;
				search = null;
				if (connections.Count > 0) {
					currentAction = 0;
					SetConnection(connections[currentAction]);
					if (useTeams) {
						currentPather = teampath;
					} else {
						currentPather = path;
					}
				}
			}
		}
	}

	/// <summary>
	/// Restarts the timeout clock. A non-null connection needs connections set, since the whole
	/// path is drawn for 5 s with the current segment in another colour.
	/// </summary>
	void SetConnection(Waypoint.Connection newConnection) {
		connectionTime = Time.time;
		currentConnection = newConnection;
		if (currentConnection != null) {
			for (int i = 0; i < connections.Count - 1; i++) {
				Waypoint.Connection A = connections[i];
				Waypoint.Connection B = connections[i + 1];
				Debug.DrawLine(A.waypoint.transform.position + new Vector3(0, 0.2f),
							   B.waypoint.transform.position + new Vector3(0, 0.2f),
							   new Color(1, 1, 0.5f, 1), 5);
				if (A == currentConnection)
					Debug.DrawLine(A.waypoint.transform.position + new Vector3(0, 0.2f),
								   B.waypoint.transform.position + new Vector3(0, 0.2f),
								   new Color(1, 0.5f, 1), 5);
			}
		}
	}

	/// <summary>
	/// Leaves lastPathTime and navFailed alone. With targetWaypoint null, the next re-plan check
	/// that runs sees a new goal and, with no search left, re-finds the start waypoint.
	/// </summary>
	void Cancel() {
		currentWaypoint  = null;
		currentConnection = null;
		targetWaypoint   = null;
		search = null;
	}
}
