/*
 * Repositions and rescales the object when the map is generated, so that it fits the map's width,
 * which doubles when the map is mirrored. When no mirror flag is set, Center-aligned objects are
 * centred horizontally. Objects set to scaleToFitHorizontally are stretched across the map, and
 * TopCenter ones are pinned to its top edge. Objects containing the middle monument are shifted by
 * its offset.
 */
using UnityEngine;

// Makes map objects adjust to any mirror/non-mirror setting.
public class MapAlign : MonoBehaviour
{
	public bool mirrorSelf; // for background
	public bool mirrorChildren; // for sky, clouds
	public bool mirrorIfOutOfBounds; // children that are not in bounds would shift
	public bool mirrorZ; // tries to mirror depth as well
	public bool mirrorRegardlessOfMapSettings;
	public bool scaleToFitHorizontally;
	public Bounds bounds;
	public float fitScale = 1f;
	public SpriteAlignment alignment = SpriteAlignment.Custom;
	public Color boundsColor = Color.magenta;

	private Map map;

	private void Awake()
	{
		this.map = this.GetComponentInParent<Map>();
		this.map.OnGenerated.AddListener(this.OnMapGenerated);
	}

	public void OnMapGenerated()
	{
		if (!this.mirrorSelf && !this.mirrorChildren && !this.mirrorIfOutOfBounds) {
			if (this.alignment == SpriteAlignment.Center) {
				var pos = this.transform.position;
				// The mirrored map spans twice the width, so with a width of 40 the centre is 40
				// when mirrored and 20 otherwise.
				pos.x = this.map.mirror ? this.map.bounds.size.x : this.map.bounds.size.x / 2f;
				this.transform.position = pos;
			}
		}
		if (this.scaleToFitHorizontally) {
			this.ScaleToMap(this.transform);
			if (this.alignment == SpriteAlignment.TopCenter) {
				var pos = this.transform.position;
				pos.y = this.map.bounds.center.y + (this.map.bounds.extents.y);
				this.transform.position = pos;
			}
		}
		// The offset is added to the current position, not assigned, each time this runs.
		if (this.map.middleMonument && this.transform.FindDeepChild(this.map.middleMonument.name)) {
			var pos = this.transform.position;
			pos += this.map.middleMonumentOffset;
			this.transform.position = pos;
		}
	}

	private void ScaleToMap(Transform t)
	{
		if (t) {
			var scale = t.localScale;
			// For example, with width 40, fitScale 1 and mirroring on, the x scale becomes 80.
			scale.x = this.map.bounds.size.x * this.fitScale * (this.map.mirror ? 2f : 1f);
			t.localScale = scale;
			var pos = t.position;
			pos.x = this.map.mirror ? this.map.bounds.center.x + this.map.bounds.extents.x : this.map.bounds.center.x;
			t.position = pos;
		}
	}

	private void OnDrawGizmos()
	{
		// Draws this object's own bounds field in the editor.
		Map.DrawBounds(this.transform, this.bounds, this.boundsColor);
	}
}
