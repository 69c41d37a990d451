/*
 * Swaps the shader of every child mesh for a progress shader. Each frame, it feeds that shader the
 * progress value and the screen x positions of two points, 1.25 left and 0.5 right of the object.
 * DisableShaders puts previousShader back on the child meshes.
 */
using UnityEngine;

public class ProgressRender : MonoBehaviour
{
	public float progress;
	public Shader progressShader;

	MeshRenderer[] renderers;
	Bounds bounds;
	Shader previousShader;

	void Start()
	{
		EnableShaders();
	}

	void Update()
	{
		Camera cam = GameCamera.instance.cam;
		var cb = transform.position + new Vector3(-1.25f, 0, 0);
		var ce = transform.position + new Vector3(+0.5f, 0, 0);
		Vector3 begin = cam.WorldToScreenPoint(cb);
		Vector3 end = cam.WorldToScreenPoint(ce);
		foreach (MeshRenderer r in renderers)
		{
			// Unity's r.material gives each renderer its own material instance, so these values do
			// not touch the shared material.
			r.material.SetFloat("_Progress", progress);
			r.material.SetFloat("_Begin", begin.x);
			r.material.SetFloat("_End", end.x);
		}
	}

	public void EnableShaders()
	{
		renderers = GetComponentsInChildren<MeshRenderer>();
		if (progressShader)
		{
			foreach (MeshRenderer r in renderers)
			{
				previousShader = r.material.shader;
				r.material.shader = progressShader;
			}
		}
		bounds = Helper.GetRenderBounds(this.gameObject);
	}

	public void DisableShaders()
	{
		renderers = GetComponentsInChildren<MeshRenderer>();
		if (progressShader)
		{
			foreach (MeshRenderer r in renderers)
			{
				r.material.shader = previousShader;
			}
		}
	}
}
