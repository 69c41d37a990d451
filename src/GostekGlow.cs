/*
 * Pulses a glow colour on the gostek model's renderers. Once a player is assigned and the model
 * has loaded, every child renderer that has a ColorMaterial is collected. Each frame the current
 * colour eases toward a target that flips between GlowColor and black, and the result is written
 * to each renderer's _GlowColor through one shared property block.
 */
using UnityEngine;
using System.Collections.Generic;

public class GostekGlow : MonoBehaviour {
	public Renderer[] Renderers { get; private set; }

	public Color GlowColor;
	public float LerpFactor = 10;
	public Material glowMaterial;

	private Color currentColor;
	public Color CurrentColor { get { return currentColor; } }

	private Color _targetColor;

	private Controls controls;
	List<ColorMaterial> materials = new List<ColorMaterial>();
	MaterialPropertyBlock props = new MaterialPropertyBlock();

	private void Awake() {
		_targetColor = GlowColor;
		controls = GetComponent<Controls>();
		controls.Assigned.AddListener(OnPlayerAssigned);
	}

	private void OnPlayerAssigned(Player player) {
		GostekAppearance appearance = gameObject.GetComponentInChildren<GostekAppearance>();
		if (appearance) {
			appearance.OnModelLoaded.AddListener(OnModelLoaded);
		}
	}

	private void OnModelLoaded(GameObject m) {
		GostekAppearance app = m.transform.root.GetComponent<GostekAppearance>();

		materials.Clear();

		Renderers = app.transform.GetComponentsInChildren<Renderer>();
		foreach (Renderer r in Renderers) {
			ColorMaterial mat = r.GetComponent<ColorMaterial>();
			if (mat) {
				materials.Add(mat);
			}
		}
	}

	public void SetGlowForDuration(Color color, float duration) {
		GlowColor = color;
		// A delayed StopGlow call sets GlowColor back to black after duration seconds.
		Invoke("StopGlow", duration);
	}

	private void StopGlow() {
		GlowColor = Color.black;
	}

	private void Update() {
		// Each frame the colour closes a fraction deltaTime × LerpFactor of the gap, about a sixth
		// at 60 fps with the default of 10.
		SetColor(Color.Lerp(currentColor, _targetColor, Time.deltaTime * LerpFactor));

		// Coming within 0.02 of black sets the target to GlowColor, and reaching GlowColor sets it
		// back to black, which makes the pulse; with no player the target stays black.
		if (currentColor.IsEqualRGB(_targetColor, 0.02f)) {
			_targetColor = GlowColor;
		}

		if (currentColor.IsEqualRGB(GlowColor, 0.02f)) {
			_targetColor = Color.black;
		}

		if (controls.player == null) {
			_targetColor = Color.black;
		}
	}

	private void SetColor(Color color) {
		// Unchanged colours are skipped, so the property blocks are not rewritten once the colour
		// has settled.
		if (currentColor == color) return;
		currentColor = color;
		foreach (ColorMaterial mat in materials) {
			mat.render.GetPropertyBlock(props);
			props.SetColor("_GlowColor", color);
			mat.render.SetPropertyBlock(props);
		}
	}
}
