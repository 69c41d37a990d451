/*
 * Each frame tints a light between coolColor and fireColor by fireFactor and copies that color to
 * the emission of the child renderer's third material, whose emission keyword Start enables.
 */
using UnityEngine;

public class Stogie : MonoBehaviour {
    public Light fireLight;
    [Range(0,1)]
    public float fireFactor;
    public Color fireColor = Color.yellow;
    public Color coolColor = Color.gray;

    private Material fireMat;

    void Start() {
        fireMat = GetComponentInChildren<Renderer>().materials[2];
        fireMat.EnableKeyword("_EMISSION");
    }

    void Update() {
        fireLight.color = Color.Lerp(coolColor, fireColor, fireFactor);
        fireMat.SetColor("_EmissionColor", fireLight.color);
    }
}
