/*
 * Drives a bot's controls on the server on each physics step. The previous input is saved and the
 * input is cleared, then the brain runs, then a stuck check may override horizontal movement,
 * crouch or jump before the controls' late variables are updated. Impact events from the Impact
 * component are passed to the brain from Start until the object is destroyed. About every two
 * seconds the stuck check samples the bot's position and counts, per direction and for jumping,
 * the samples in which it moved less than the distance still left to the nav target. A debug
 * overlay lists the brain's valid decisions when the mouse is near the bot.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using DarkRift;
using GraphicDNA;
using MEC;
using Newtonsoft.Json;
using System;
using UberAudio;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

using Debug = UnityEngine.Debug;
using Input = UnityEngine.Input;
using KeyCode = UnityEngine.KeyCode;
using Random = UnityEngine.Random;


[DisallowMultipleComponent]
public class GostekBot : Modifiable {
	//-----------------------------------------------------------------------------
	[NonSerialized] public ImpactEvent hitImpacted;
	private Controls controls;
	private Impact impact;

	[Serializable]
	public struct Stuck {
		public float goingLeft, goingRight, jumping;
		public Vector2 lastPos;
	}
	/// <summary>
	/// Each counter grows by one for every sample with poor progress and shrinks by 0.5 for every
	/// sample with good progress; lastPos holds the position from the previous sample.
	/// </summary>
	public Stuck stuck;
	private int stuckInverval;

	//-----------------------------------------------------------------------------
	public StandardBrain brain = new StandardBrain();

	//-----------------------------------------------------------------------------
	private void Awake() {
		controls = this.GetComponent<Controls>();
		impact = this.GetComponent<Impact>();
		hitImpacted = new ImpactEvent();
	}

	//-----------------------------------------------------------------------------
	private void Start() {
		brain.Init(this.gameObject);
		impact.Impacted.AddListener(OnImpact);
	}

	//-----------------------------------------------------------------------------
	private void OnDestroy() {
		impact.Impacted.RemoveListener(OnImpact);
	}
	
	//-----------------------------------------------------------------------------
	private void FixedUpdate() {
		// Only the server drives bots; elsewhere this step does nothing.
		if (!Net.IsServer) return;
		// Input is saved and then cleared before the brain runs, so each step starts from empty
		// input while the last step's input stays in prevInput.
		controls.prevInput.Clone(controls.input);
		controls.ClearInput();

		brain.Update();
		FindStuck();

		controls.UpdateLateVars();
	}

	//-----------------------------------------------------------------------------
	private void OnImpact(ImpactData data) {
		brain.OnImpact(data);
	}

	//-----------------------------------------------------------------------------
	private void FindStuck() {
		stuckInverval++;
		// A sample is taken every RoundToInt(2 / fixedDeltaTime) steps, which is about two
		// seconds; with a 0.02 s step that is every 100 steps.
		if (stuckInverval % Mathf.RoundToInt(1f / Time.fixedDeltaTime * 2f) == 0) {
			Vector2 pos = transform.position.AsVector2();
			float distance = (brain.nav.targetPos.AsVector2() - pos).magnitude;
			// Progress counts as poor when the distance moved since the last sample is smaller
			// than the distance still left to the target.
			if ((stuck.lastPos - pos).magnitude < distance) {
				if (controls.input.h < 0) stuck.goingLeft++; else
				if (controls.input.h > 0) stuck.goingRight++;
				if (controls.IsPressed(InputCode.Jump)) stuck.jumping++;
			} else {
				float decay = 0.5f;
				if (stuck.goingLeft >= decay)  stuck.goingLeft-=decay;
				if (stuck.goingRight >= decay) stuck.goingRight-=decay;
				if (stuck.jumping >= decay)    stuck.jumping-=decay;
			}
			stuck.lastPos = pos;
		}

		// These checks run on every step, not only on sample steps, so an override keeps replacing
		// the brain's input until the counters change. With 5.5, a counter at 6 (under 6.05) makes
		// the bot crouch, and at 7 (over 6.5) reverses its direction. At exactly 6.5 neither rule
		// applies.
		var threshold = 5.5f;
		// If the bot is stuck both ways, horizontal movement is cancelled.
		if (stuck.goingRight >= threshold && stuck.goingLeft >= threshold) {
			controls.input.h = 0;	
		} else if (stuck.goingLeft >= threshold) {
			if (stuck.goingLeft > threshold + 1) controls.input.h = 1; else
			if (stuck.goingLeft < 1.1f * threshold) controls.SetKey(InputCode.Crouch, true);
		} else if (stuck.goingRight >= threshold) {
			if (stuck.goingRight > threshold + 1) controls.input.h = -1; else
			if (stuck.goingRight < 1.1f * threshold) controls.SetKey(InputCode.Crouch, true);
		}

		// Jump is released once the jump counter reaches the threshold.
		if (stuck.jumping >= threshold) controls.SetKey(InputCode.Jump, false);

		// A counter above 7.15, such as 7.5, is cleared after that step's override, which lets the
		// brain's own input through again.
		if (stuck.goingLeft > 1.3f * threshold) stuck.goingLeft = 0;
		if (stuck.goingRight > 1.3f * threshold) stuck.goingRight = 0;
		if (stuck.jumping > 1.3f * threshold) stuck.jumping = 0;
	}

	//-----------------------------------------------------------------------------
	private void OnGUI() {
		if (!Global.BotDebug) return;
		GameObject hud = HUD.instance ? HUD.instance.gameObject : null;
        // Without a HUD, any earlier debug drawing is cleared.
        if (Global.NoHUD || hud == null) {
        	Drawing2D.ClearViewport();
			return;
        }

		// Only a bot within three world units of the mouse shows its overlay.
		if ((Helper.GetMousePosWorld() - transform.position.AsVector2()).magnitude < 3) {
			brain.nav.DrawDebug(hud.GetComponent<RectTransform>());
	        Rect rect = new Rect(Input.mousePosition, new Vector2(150, 20));
	        GUI.color = Color.red;
	        // Valid decisions are listed at the mouse position, one per 20-pixel row; the first is
	        // drawn red and the rest white.
	        foreach (var deci in brain.list) {
	        	if (deci.IsValid()) {
		            GUI.TextArea(rect, deci.Priority + " " + deci.name);
		            rect.y += 20;
		            GUI.color = Color.white;
		        }
	        }
		}
	}
}
