/*
 * Connects input settings to the settings holder. The "Prefs" entry is stored in the client file
 * and handed to the rebinding data store. The "Input" entry copies its window, label and click
 * callback from the inspector-set inputManager. That callback toggles the ControlMapper UI. In
 * Awake, the callback is assigned before Create, so the copy carries it.
 */
using Rewired.Data;
using Rewired.UI.ControlMapper;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Newtonsoft.Json;

public class InputSettings : ClientSettingsComponent
{
    [HideInInspector]
    [JsonProperty("Prefs")]
    public FilePrefs prefs;

    [JsonProperty("Input")]
    public ExternalSetting input;
    public ExternalSetting inputManager;
    [HideInInspector]
    public RewiredInputDataStore userData;
    ControlMapper mapper;


    void Awake()
    {
        mapper = FindObjectOfType<ControlMapper>();
        if (mapper)
        {
            // The mapper's canvas starts hidden, and OnClick later toggles the mapper.
            mapper.GetComponentInChildren<Canvas>().gameObject.SetActive(false);
        }

        inputManager.onClick = OnClick;
        Create();
        // Prefs must be assigned before Load so the store reads through them.
        userData.prefs = prefs;
        userData.Load();
    }

    void OnDestroy()
    {
    }

    public override void Create()
    {
        input.window = inputManager.window;
        input.buttonText = inputManager.buttonText;
        input.onClick = inputManager.onClick;
    }

    public override void Apply()
    {
        // Runs the copy again, so that after a load input keeps the inspector window and callback.
        // It also passes the loaded prefs to the store again.
        Create();
        userData.prefs = prefs;
    }

    void OnClick()
    {
        var controlMapper = FindObjectOfType<ControlMapper>();
        if (controlMapper)
        {
            controlMapper.Toggle();
        }
    }
}
