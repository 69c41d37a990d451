/*
 * On F, renders the assigned camera once into an offscreen texture and reads it back. Every pixel
 * matching the bottom-left pixel becomes transparent, and the result is written as a PNG named by
 * Screenshot.GetScreenshotFilename("Alpha_").
 */
using System;
using System.IO;
using UnityEngine;

public class AlphaScreenshot : MonoBehaviour
{
	private RenderTexture texture;

	public Camera camera;

	private void Start()
	{
		// Sized from the screen once at startup, so later resolution changes keep the old capture
		// size; 32 is the depth-buffer bit count.
		this.texture = new RenderTexture(Screen.width, Screen.height, 32);
		this.texture.anisoLevel = 8;
		this.texture.antiAliasing = 8;
	}

	private void Update()
	{
		if (this.camera && Input.GetKeyDown(KeyCode.F))
		{
			this.camera.targetTexture = this.texture;
			this.camera.Render();
			this.camera.targetTexture = null;
			Texture2D texture2D = new Texture2D(this.texture.width, this.texture.height, TextureFormat.ARGB32, false);
			Rect source = new Rect(0f, 0f, (float)this.texture.width, (float)this.texture.height);
			// ReadPixels copies from the active render texture, so this has to be set before the
			// read.
			RenderTexture.active = this.texture;
			texture2D.ReadPixels(source, 0, 0);
			Color32[] pixels = texture2D.GetPixels32();
			int num = 0;
			// Index 0 of GetPixels32 is the bottom-left pixel. Its colour is treated as
			// background, and every exact match anywhere in the image becomes default(Color32),
			// which is transparent black.
			Color32 color = pixels[num];
			while (num < pixels.Length)
			{
				if (pixels[num].Equals(color))
				{
					pixels[num] = default(Color32);
				}
				num++;
			}
			texture2D.SetPixels32(pixels);
			texture2D.Apply();
			RenderTexture.active = null;
			this.camera.targetTexture = null;
			byte[] bytes = texture2D.EncodeToPNG();
			string screenshotFilename = Screenshot.GetScreenshotFilename("Alpha_");
			File.WriteAllBytes(screenshotFilename, bytes);
			Debug.Log("Took alpha screenshot " + screenshotFilename);
			RenderTexture.active = null;
		}
	}
}
