/*
 * Declares one JSON-named field of each kind a rule set may use, from plain int, float, string and
 * color to anti-cheat obscured int, float and vector types, each with a set default; shouldnt is
 * the one public field without a JsonProperty name.
 */
using System;
using CodeStage.AntiCheat.ObscuredTypes;
using Newtonsoft.Json;
using UnityEngine;
using Rewired;

public class TestRulesBase : Modifiable {
    [JsonProperty("Integer")]
    public int integer = 5;
    [JsonProperty("Float")]
    public float floatTest = 5f;
    [JsonProperty("String")]
    public string stringTest = "Hallelujaj";

    public string shouldnt = "shouldnt be here";

    [JsonProperty("ColorRed")]
    public Color colorRed = Color.red;
    [JsonProperty("ObscuredInt123")]
    public ObscuredInt obscuredIntTest = 123;
    [JsonProperty("ObscuredFloat1dot23")]
    public ObscuredFloat obscuredFloatTest = 1.23f;
    [JsonProperty("ObscuredVector2Test23")]
    public ObscuredVector2 ObscuredVector2Test = new ObscuredVector2(0.1f, -0.2f);
}
