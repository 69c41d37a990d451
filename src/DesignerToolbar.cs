/*
 * Runs the designer toolbar. Each button either toggles one of three panels or picks the active
 * DesignerControl style. The play button starts or stops a playtest through DesignerRespawn. Every
 * button closes all panels first, so at most one is open. Update recolours the buttons each frame
 * from the panel and control state, so the highlight follows that state rather than the last
 * click.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class DesignerToolbar : MonoBehaviour
{
    public Button fileButton;
    public Button generatorButton;
    public Button terrainButton;
    public Button tilesButton;
    public Button prefabsButton;
    public Button playButton;

    public GameObject filePanel;
    public GameObject inspectorPanel;
    public GameObject prefabsPanel;

    DesignerRespawn respawn;

    void Start()
    {
        TurnOffPanels();
        fileButton.onClick.AddListener(OnFileButtonClick);
        generatorButton.onClick.AddListener(OnGeneratorButtonClick);
        terrainButton.onClick.AddListener(OnTerrainButtonClick);
        tilesButton.onClick.AddListener(OnTilesButtonClick);
        prefabsButton.onClick.AddListener(OnPrefabsButtonClick);
        playButton.onClick.AddListener(OnPlayButtonClick);

        // Looked up once; the play button relies on a DesignerRespawn existing in the scene.
        respawn = FindObjectOfType<DesignerRespawn>();
    }

    void TurnOffPanels()
    {
        filePanel.SetActive(false);
        inspectorPanel.SetActive(false);
        prefabsPanel.SetActive(false);
    }

    void OnFileButtonClick()
    {
        // Reading activeSelf before TurnOffPanels lets a second click close the panel instead of
        // reopening it.
        bool active = filePanel.activeSelf;
        TurnOffPanels();
        filePanel.SetActive(!active);
        // With the file or generator panel, no editing tool stays active, so terrain and tile
        // tools ignore the mouse.
        DesignerControl.instance.control = DesignerControl.ControlStyle.None;
    }

    void OnGeneratorButtonClick()
    {
        bool active = inspectorPanel.activeSelf;
        TurnOffPanels();
        inspectorPanel.SetActive(!active);
        DesignerControl.instance.control = DesignerControl.ControlStyle.None;
    }

    void OnPrefabsButtonClick()
    {
        bool active = prefabsPanel.activeSelf;
        TurnOffPanels();
        prefabsPanel.SetActive(!active);
        // The prefabs panel toggles like the others but selects the Prefabs tool even when
        // closing.
        DesignerControl.instance.control = DesignerControl.ControlStyle.Prefabs;
    }

    void OnTerrainButtonClick()
    {
        TurnOffPanels();
        DesignerControl.instance.control = DesignerControl.ControlStyle.Terrain;
    }

    void OnTilesButtonClick()
    {
        TurnOffPanels();
        DesignerControl.instance.control = DesignerControl.ControlStyle.Tiles;
    }

    void OnPlayButtonClick()
    {
        TurnOffPanels();
        DesignerControl.instance.control = DesignerControl.ControlStyle.Play;

        //instance is set once a real-time camera gets enabled
        if(GameCamera.instance)
        {
            // A live game camera means a playtest is running, so the same button stops it;
            // otherwise it starts one.
            respawn.Stop();
        }
        else
        {
            respawn.Play();
        }

        // Clearing the UI selection keeps the play button from holding keyboard focus.
        EventSystem.current.SetSelectedGameObject(null);
    }

    void Update()
    {
        // All buttons are reset first, then at most one is highlighted. An open panel wins over
        // the control style, and Play or None highlights nothing.
        SetButtonSelected(fileButton, false);
        SetButtonSelected(generatorButton, false);
        SetButtonSelected(terrainButton, false);
        SetButtonSelected(tilesButton, false);
        SetButtonSelected(prefabsButton, false);

        DesignerControl.ControlStyle control = DesignerControl.instance.control;

        if (filePanel.activeSelf)
        {
            SetButtonSelected(fileButton, true);
        }
        else if (inspectorPanel.activeSelf)
        {
            SetButtonSelected(generatorButton, true);
        }
        else
        {
            if (control == DesignerControl.ControlStyle.Prefabs)
            {
                SetButtonSelected(prefabsButton, true);
            }
            else if (control == DesignerControl.ControlStyle.Terrain)
            {
                SetButtonSelected(terrainButton, true);
            }
            else if (control == DesignerControl.ControlStyle.Tiles)
            {
                SetButtonSelected(tilesButton, true);
            }
        }
    }

    public static void SetButtonSelected(Button button, bool selected)
    {
        // The selected button takes the selected colour and the rest take the pressed colour from
        // each button's ColorBlock; targetGraphic must be set.
        button.targetGraphic.color = selected ? button.colors.selectedColor : button.colors.pressedColor;
    }
}
