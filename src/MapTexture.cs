/*
 * Pushes color, metallic, gloss, offset and a scale into its renderer's MaterialPropertyBlock each
 * render. scaleType chooses how the object's local scale folds into that scale.
 */
using UnityEngine;

[ExecuteInEditMode]
[DisallowMultipleComponent]
public class MapTexture : MonoBehaviour
{
	[Range(0, 3)]
	public float overallScale = 1.0f;
	public Vector2 scale = new Vector2(1.0f, 1.0f);
	public Vector2 offset = new Vector2(0.0f, 0.0f);
	[Space(10)]
	public Color Color = new Color(1, 1, 1, 1);
	[Range(0, 1)]
	public float Specular;
	[Range(0, 1)]
	public float Smoothness;

	public ScaleType scaleType;

	public enum ScaleType
	{
		None,
		JustScale,
		TransformIndependent,
		TransformDependent
	}

	private Renderer render;

	private Vector2 tempScale;
	private Vector2 tempOffset;

	private MaterialPropertyBlock props;

	void Start()
	{
		render = GetComponent<Renderer>();
	}

	void OnWillRenderObject()
	{
		if(render)
		{
			if(props == null)
			{
				props = new MaterialPropertyBlock();
			}

			render.GetPropertyBlock(props);

			props.SetColor("_Color", Color);
			// Specular feeds _Metallic and Smoothness feeds _Glossiness.
			props.SetFloat("_Metallic", Specular);
			props.SetFloat("_Glossiness", Smoothness);

			props.SetFloat("_OffsetX", offset.x);
			props.SetFloat("_OffsetY", offset.y);

			if(scaleType != ScaleType.None)
			{
				tempScale = scale * overallScale;

				if(scaleType == ScaleType.TransformIndependent)
				{
					// With scale (1,1), overallScale 1 and localScale (6,3), the result is (2,1).
					tempScale.x *= transform.localScale.x / 3.0f;
					tempScale.y *= transform.localScale.y / 3.0f;
				}else if(scaleType == ScaleType.TransformDependent)
				{
					// This step is skipped near zero scale to avoid huge divisions. The axes are
					// crossed, so localScale (2,4) turns (1,1) into (25,50).
					if(transform.localScale.sqrMagnitude > 0.01f)
					{
						tempScale.x /= transform.localScale.y / 100.0f;
						tempScale.y /= transform.localScale.x / 100.0f;
					}
				}
			}

			// With None, tempScale is not recomputed and keeps its last value.
			props.SetFloat("_ScaleX", tempScale.x);
			props.SetFloat("_ScaleY", tempScale.y);
			
			render.SetPropertyBlock(props);
		}
    }
}
