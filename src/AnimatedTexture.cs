using UnityEngine;

/// <summary>
/// AnimatedTexture
/// 
/// Unity shader helper script
/// Animates a texture based using the shader property _MainTex
/// </summary>
public class AnimatedTexture :
	MonoBehaviour
{
	#region VARIABLES ---------------------------------------------------------------------------------------------

	// The speed (frames per second) of the animation
	public float fps = 30.0f;
	// The texture frames to swap between
	public Texture2D[] frames;

	// Index of the frame currently shown
	private int frameIndex;
	// Renderer whose material is animated
	private MeshRenderer rendererMy;

	#endregion VARIABLES ------------------------------------------------------------------------------------------
	#region METHODS -----------------------------------------------------------------------------------------------

	/// <summary>
	/// Shows the first frame at once, then repeats every 1/fps seconds; at 30 fps that is about
	/// 0.033 s. fps must be non-zero and frames non-empty.
	/// </summary>
	void Start(
		)
	{
		// Retrieve render reference
		rendererMy = GetComponent<MeshRenderer>();
		// Start animation
		NextFrame();
		// Set animation update method
		InvokeRepeating("NextFrame", 1 / fps, 1 / fps);
	}

	void NextFrame(
		)
	{
		// Update animation frame
		rendererMy.sharedMaterial.SetTexture("_MainTex", frames[frameIndex]);
		// Wraps the index; with 4 frames it runs 0,1,2,3,0.
		frameIndex = (frameIndex + 1) % frames.Length;
	}

	#endregion METHODS --------------------------------------------------------------------------------------------
}
