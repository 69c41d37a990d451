/*
 * Recolors sprites through a 256×1 lookup texture in which each palette entry's red channel picks
 * the texels that hold its replacement color. CustomSprite builds that texture in
 * CreateSwapTexture. It reuses any collection in SwapTextureCache whose palette matches within
 * 0.05, and otherwise builds a new texture and caches it with a cloned palette. Each render it
 * pushes its color, gloss, normal map and swap texture through a MaterialPropertyBlock instead of
 * editing the shared material.
 */
using UnityEngine;

[System.Serializable]
public struct Swap
{
	public Color color;
	public Color replacement;
	
	public byte GetColorId()
	{
        // Only the red channel counts; a red of 0.2 gives 255 × 0.2 = 51.
        return (byte)Mathf.RoundToInt(255 * color.r);
    }
}

[System.Serializable]
public class SwapCollection
{
	[SerializeField]
	public Swap[] palette;

	[HideInInspector]
	public Texture2D texture;

    public SwapCollection()
    {
        texture = null;
    }
}

public static class SwapTextureCache
{
	public static Texture2D emptySwapTexture;
	public static System.Collections.Generic.List<SwapCollection> collections;

	public static SwapCollection GetCollection(SwapCollection orig)
	{
		// The list is created before the edit-mode return so that CreateSwapTexture can still add
		// to it afterwards.
		if(collections == null)
		{
			collections = new System.Collections.Generic.List<SwapCollection>();
		}

		// Outside play mode in the editor no match is ever returned, so each sprite builds its own
		// texture.
		if(Application.isEditor && Application.isPlaying == false)
		return null;

		bool similar = false;
		foreach(SwapCollection c in collections)
		{
			if(c.palette.Length == orig.palette.Length)
			{
				similar = true;
				for(int i = 0; i < c.palette.Length; i++)
				{
					if(c.palette[i].color.IsEqual(orig.palette[i].color, 0.05f) == false ||
						c.palette[i].replacement.IsEqual(orig.palette[i].replacement, 0.05f) == false)
					{
						similar = false;
						break;
					}
				}
				if(similar)
				{
					return c;
				}
			}
		}
		return null;
	}
	
	public static void CreateEmptySwapTexture()
	{
		emptySwapTexture = new Texture2D(256, 1, TextureFormat.ARGB32, false);
		emptySwapTexture.filterMode = FilterMode.Point;
		Color32[] data = emptySwapTexture.GetPixels32();
		for(int i = 0; i < data.Length; i++)
		{
			data[i] = new Color32(0, 0, 0, 0);
		}
		emptySwapTexture.SetPixels32(data);
		emptySwapTexture.Apply();
	}

	public static void Cleanup()
	{
		if(collections != null)
		{
			collections.Clear();
		}
	}
}

[ExecuteInEditMode]
[DisallowMultipleComponent]
public class CustomSprite : MonoBehaviour
{
	private Renderer render;

	[Space(10)]
	public Color Color = new Color(1, 1, 1, 1);
	[Range(0, 1)]
	public float Specular = 0.5f;
	public Color SpecularColor = new Color(0, 0, 0, 0);

	public Texture2D normalMap;

	[SerializeField]
	public SwapCollection swap;

	private MaterialPropertyBlock props;

	void Awake()
	{
		render = GetComponent<Renderer>();

		if(SwapTextureCache.emptySwapTexture == null)
		{
			SwapTextureCache.CreateEmptySwapTexture();
		}
		CreateSwapTexture();
	}

	void OnWillRenderObject()
	{
		if(render)
		{
			if(props == null)
			{
				props = new MaterialPropertyBlock();
			}

			// Reading the block first keeps properties that were set on this renderer elsewhere.
			render.GetPropertyBlock(props);

			props.SetColor("_Color", Color);
			if(normalMap)
			{
				props.SetTexture("_BumpMap", normalMap);
			}
			if(swap.texture)
			{
				props.SetTexture("_SwapTex", swap.texture);
			}
			props.SetFloat("_Glossiness", Specular);
			props.SetColor("_SpecularColor", SpecularColor);

			render.SetPropertyBlock(props);
		}
    }

	public void CreateSwapTexture()
	{
		if (swap.palette == null || swap.palette.Length == 0)
		{
			swap.texture = SwapTextureCache.emptySwapTexture;
			return;
		}

		SwapCollection coll = SwapTextureCache.GetCollection(swap);
		if(coll != null)
		{
			swap.texture = coll.texture;
			return;
		}else{
			swap.texture = new Texture2D(256, 1, TextureFormat.ARGB32, false);
			swap.texture.filterMode = FilterMode.Point;
			Color32[] data = swap.texture.GetPixels32();
	
			for (int j = 0; j < data.Length; j++)
			{
				data[j] = new Color32(0, 0, 0, 0);
			}
			// A red of 0.2 gives id 51, so texels 50, 51 and 52 get the replacement. The id checks
			// keep ids 0 and 255 inside the 256 texels, and later entries overwrite any overlap.
			foreach (Swap sw in swap.palette)
			{
				byte id = sw.GetColorId();
				if(id > 0)
					data[(sw.GetColorId() - 1)] = sw.replacement;
				data[sw.GetColorId()] = sw.replacement;
				if(id < 255)
					data[(sw.GetColorId() + 1)] = sw.replacement;
			}
			swap.texture.SetPixels32(data);
			swap.texture.Apply();

			coll = new SwapCollection();
			coll.palette = new Swap[swap.palette.Length];
			coll.texture = swap.texture;
			// The clone keeps the cached key from following later edits to swap.palette, such as
			// those made by SetColor.
			coll.palette = (Swap[])swap.palette.Clone();
			SwapTextureCache.collections.Add(coll);
		}
	}

	public void SetColor(Color color)
	{
        if (swap.palette == null || swap.palette.Length == 0)
            return;

        // Only the first entry changes; the rebuild then reuses a cached match or registers a new
        // one.
        swap.palette[0].replacement = color;
        CreateSwapTexture();
    }

    void OnValidate()
	{
		if(Application.isEditor == false || Application.isPlaying)
			return;
		
		// Clearing first forces a rebuild after every Inspector edit in edit mode.
		swap.texture = null;
        CreateSwapTexture();
	}
}
