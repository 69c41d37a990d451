/*
 * Client settings component that holds 2D physics parameters as obscured values under JSON names.
 * Modifiers can overwrite these fields by those names, and Apply then writes them into Unity's
 * global Physics2D settings. Apply also copies the same gravity into 3D Physics.gravity.
 */
using Newtonsoft.Json;
using UnityEngine;
using CodeStage.AntiCheat.ObscuredTypes;

public class Physics2DSettings : ClientSettingsComponent
{
    [JsonProperty("Gravity")]
    public ObscuredVector2 gravity = new Vector2(0, -25);

    [JsonProperty("VelocityIterations")]
    public ObscuredInt velocityIterations = 8;
    [JsonProperty("PositionIterations")]
    public ObscuredInt positionIterations = 3;

    [JsonProperty("VelocityThreshold")]
    public ObscuredFloat velocityThreshold = 1f;
    [JsonProperty("MaxLinearCorrection")]
    public ObscuredFloat maxLinearCorrection = 0.2f;
    [JsonProperty("MaxAngularCorrection")]
    public ObscuredFloat maxAngularCorrection = 8.0f;

    [JsonProperty("MaxTranslationSpeed")]
    public ObscuredFloat maxTranslationSpeed = 100.0f;
    [JsonProperty("MaxRotationSpeed")]
    public ObscuredFloat maxRotationSpeed = 360.0f;
    
    /// <summary>
    /// Nothing is created here; all of the work happens in Apply.
    /// </summary>
    public override void Create()
    {
    }

    /// <summary>
    /// ObjectSettings calls this after a modifier changes the fields, so the new values reach the
    /// engine without a reload.
    /// </summary>
    public override void Apply()
    {
        Physics2D.gravity = gravity;
        Physics2D.velocityIterations = velocityIterations;
        Physics2D.positionIterations = positionIterations;
        Physics2D.velocityThreshold = velocityThreshold;
        Physics2D.maxLinearCorrection = maxLinearCorrection;
        Physics2D.maxAngularCorrection = maxAngularCorrection;
        Physics2D.maxTranslationSpeed = maxTranslationSpeed;
        Physics2D.maxRotationSpeed = maxRotationSpeed;
        // The 2D vector is widened to 3D with a zero z component.
        Physics.gravity = gravity;
    }
}
