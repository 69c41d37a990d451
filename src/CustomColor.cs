using UnityEngine;

/// <summary>
/// A named colour slot of a model ("skin", "hair", "jets" …) with the material that shows it.
/// </summary>
[System.Serializable]
public class CustomColor {
    public string name;
    public Color color = Color.white;
    public Material material;
}
