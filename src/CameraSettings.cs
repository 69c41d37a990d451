/*
 * Holds camera tuning values that Newtonsoft.Json reads and writes under the fixed names in the
 * JsonProperty attributes. Apply copies every one of them onto GameCamera.instance. Create leaves
 * all fields alone, so the initializers here are the defaults whenever nothing else sets them.
 * Apply does nothing while no camera instance exists, so it has to run again once the camera is up
 * for the values to take effect.
 */
using UnityEngine;
using Newtonsoft.Json;

public class CameraSettings : ClientSettingsComponent
{
    /// <summary>
    /// Saved settings are matched by these JSON names, not by the field names, so changing a string
    /// here stops older saved values from loading into that field.
    /// </summary>
    [JsonProperty("SmoothMovement")]
    public bool smoothMovement = true;
    [JsonProperty("GlobalShakeScale"), CustomRange(0, 0.1f, 0, 1)]
    public float globalShakeScale = 0.05f;
    [JsonProperty("FollowLerp"), CustomRange(0, 1, 0, 1)]
    public float followLerp = 0.5f;
    [JsonProperty("AimScreenPercent"), CustomRange(0, 2, 0, 2)]
    public float aimScreenPercent = 1.5f;
    [JsonProperty("AimScreenScale")]
    public Vector2 aimScreenScale = Vector2.one;

    [JsonProperty("PositionOffset")]
    public Vector3 positionOffset;
    [JsonProperty("RotationOffset")]
    public Vector3 rotationOffset;

    /// <summary>
    /// Apply copies the three field-of-view values without checking their order; the defaults keep
    /// min 0.1 at or below default 2 at or below max 9.
    /// </summary>
    [JsonProperty("DefaultPlayFieldOfView"), CustomRange(1, 10, 1, 16)]
    public float defaultPlayFieldOfView = 2;
    [JsonProperty("MinPlayFieldOfView"), CustomRange(0.1f, 10, 0.1f, 16)]
    public float minPlayFieldOfView = 0.1f;
    [JsonProperty("MaxPlayFieldOfView"), CustomRange(1, 9, 1, 16)]
    public float maxPlayFieldOfView = 9;
    [JsonProperty("FOVAddBasedOnDistanceFactor"), CustomRange(0, 1, 0, 2)]
    public float FOVAddBasedOnDistanceFactor = 1;
    [JsonProperty("FOVChangeSpeedFactor"), CustomRange(0, 1, 0, 1)]
    public float FOVChangeSpeedFactor = 0.3f;
    [JsonProperty("HeightRotationFactor"), CustomRange(0, 1, 0, 1)]
    public float heightRotationFactor = 0.05f;
    [JsonProperty("HeightRotationHeight"), CustomRange(0, 1, 0, 1)]
    public float heightRotationHeight = 0;

    /// <summary>
    /// Each side flag is copied to the camera on its own, so one edge can be switched off while the
    /// others stay on.
    /// </summary>
    [JsonProperty("KeepInBoundsLeft")]
    public bool keepInBoundsLeft = true;
    [JsonProperty("KeepInBoundsRight")]
    public bool keepInBoundsRight = true;
    [JsonProperty("KeepInBoundsTop")]
    public bool keepInBoundsTop = true;
    [JsonProperty("KeepInBoundsBottom")]
    public bool keepInBoundsBottom = true;

    [JsonProperty("SpectatorLerp"), CustomRange(0, 1, 0, 1)]
    public float spectatorLerp = 0.02f;
    [JsonProperty("SpectatorFieldOfView"), CustomRange(1, 20, 1, 40)]
    public float spectatorFieldOfView = 17f;
    [JsonProperty("SpectatorRotateFactor"), CustomRange(0, 1, 0, 1)]
    public float spectatorRotateFactor = 0.13f;

    /// <summary>
    /// Nothing to build here: the field initializers already supply every default.
    /// </summary>
    public override void Create()
    {
        
    }
    
    public override void Apply()
    {
        GameCamera camera = GameCamera.instance;

        if (camera)
        {
            camera.smoothMovement = smoothMovement;
            camera.globalShakeScale = globalShakeScale;
            camera.followLerp = followLerp;
            camera.aimScreenPercent = aimScreenPercent;
            camera.aimScreenScale = aimScreenScale;
            
            camera.positionOffset = positionOffset;
            camera.rotationOffset = rotationOffset;

            camera.defaultPlayFieldOfView = defaultPlayFieldOfView;
            camera.minPlayFieldOfView = minPlayFieldOfView;
            camera.maxPlayFieldOfView = maxPlayFieldOfView;
            camera.FOVAddBasedOnDistanceFactor = FOVAddBasedOnDistanceFactor;
            camera.FOVChangeSpeedFactor = FOVChangeSpeedFactor;
            camera.heightRotationFactor = heightRotationFactor;
            camera.heightRotationHeight = heightRotationHeight;
            
            camera.keepInBoundsLeft = keepInBoundsLeft;
            camera.keepInBoundsRight = keepInBoundsRight;
            camera.keepInBoundsTop = keepInBoundsTop;
            camera.keepInBoundsBottom = keepInBoundsBottom;

            camera.spectatorLerp = spectatorLerp;
            // The spectator field of view is written to both the working value and the user value,
            // so applying settings replaces whatever the user value held before.
            camera.spectatorFieldOfView = camera.userSpectatorFieldOfView = spectatorFieldOfView;
            camera.spectatorRotateFactor = spectatorRotateFactor;
        }
    }
}
