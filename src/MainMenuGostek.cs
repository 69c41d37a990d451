/*
 * Shows the player's character in the menu with the saved model and part colours, and turns it to
 * follow the mouse. Each frame the rotation is rebuilt from scratch, so nothing accumulates
 * between frames.
 */
using Beebyte.Obfuscator;
using UnityEngine;
using UnityEngine.Experimental.PlayerLoop;

public class MainMenuGostek : MonoBehaviour
{
    public GostekAppearance gostek;
    public Vector2 scaleMouseRotation;
    public Vector2 offsetMouseRotation;

    private void Start()
    {
        // The model and parts are activated before colouring, so the colours apply to the chosen
        // head and body.
        gostek.ActivateModel(MainMenuPlayer.PlayerModel, MainMenuPlayer.PlayerHead, MainMenuPlayer.PlayerBody);

        gostek.SetColor("skin", MainMenuPlayer.SkinColor, false);
        gostek.SetColor("hair", MainMenuPlayer.HairColor, false);
        gostek.SetColor("hat", MainMenuPlayer.HatColor, false);
        gostek.SetColor("chest", MainMenuPlayer.ChestColor, false);
        gostek.SetColor("pelvis", MainMenuPlayer.PelvisColor, false);
        gostek.SetColor("upperarm", MainMenuPlayer.UpperarmColor, false);
        gostek.SetColor("forearm", MainMenuPlayer.ForearmColor, false);
        gostek.SetColor("thigh", MainMenuPlayer.ThighColor, false);
        gostek.SetColor("calf", MainMenuPlayer.CalfColor, false);
        gostek.SetColor("foot", MainMenuPlayer.FootColor, false);
        gostek.SetColor("jets", MainMenuPlayer.JetsColor, false);
    }

    private void Update()
    {
        if (gostek)
        {
            var rot = gostek.transform.localRotation;
            
            // Mouse Y drives pitch and mouse X drives yaw, each scaled and offset, and there is no
            // roll. For example, with offset (0, 180), scale (0.01, 0.02) and the mouse at (500,
            // 300), pitch is 0 + 300·0.01 = 3° and yaw is 180 + 500·0.02 = 190°.
            rot = Quaternion.Euler(
                offsetMouseRotation.x + Input.mousePosition.y * scaleMouseRotation.x,
                offsetMouseRotation.y + Input.mousePosition.x * scaleMouseRotation.y,
                0f
            );

            gostek.transform.localRotation = rot;
        }
    }
}
