/*
 * Holds client preferences serialized to JSON under fixed keys, and Apply pushes the audio ones to
 * the engine. A static instance is set only when this is the sole GameSettings present, and
 * cleared on destroy.
 */
using DarkRift;
using DarkRift.Client;

using Newtonsoft.Json;
using UberAudio;
using UnityEngine.Networking;
using Rewired;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class GameSettings : ClientSettingsComponent
{

    public static GameSettings instance = null;

    [JsonProperty ("FamilyFilter")]
    public bool FamilyFilter = true;

    [JsonProperty ("SoundsVolume")]
    [CustomRange(0f, 1f, 0f, 1f)]
    public float SoundsVolume = 0.5f;

    [JsonProperty ("MusicVolume")]
    [CustomRange(0f, 1f, 0f, 1f)]
    public float MusicVolume = 0.8f;


    [JsonProperty ("MenuMusic")]
    public bool MenuMusic = true;

    [JsonProperty ("SniperLine")]
    public bool SniperLine = true;

    [JsonProperty ("HitMarks")]
    public bool HitMarks = true;

    [JsonProperty("ShowHitBoxes")]
    public bool ShowHitBoxes = false;

    [JsonProperty ("ForceBackgroundColor")]
    public Color ForceBackgroundColor = new Color(0f, 0f, 0f, 1f);

    [JsonProperty ("UseForcedBackground")]
    public bool UseForcedBackground = false;

    public override void Create()
    {
        // Don't need to do anything..
    }



    public override void Apply()
    {
        // AudioListener.volume is the global master volume, so this also scales music.
        AudioListener.volume = SoundsVolume;


        // The music emitter may be absent, so it is checked first.
        if (AudioManager.Instance.MusicEmitter)
            AudioManager.Instance.MusicEmitter.SetVolume (MusicVolume);

        // Only stops music in the main menu scene; turning MenuMusic back on does not restart it
        // here.
        if (Map.GetSceneName() == Global.MainMenuScene && !MenuMusic)
            AudioManager.Instance.StopAllMusic ();
    }


    void Awake(){
        // With two or more copies present, this object does not assign instance.
        if (FindObjectsOfType<GameSettings>().Length == 1) instance = this;
    }

    void OnDestroy(){
        // Stops a destroyed duplicate from clearing another object's reference.
        if (instance == this) instance = null;
    }
}
