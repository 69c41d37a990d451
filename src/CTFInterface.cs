/*
 * Drives a capture-the-flag HUD showing, per team, a flag icon with its shadow and a score text.
 * Start tints them with the colors from the root's Teams component, and Update refreshes
 * visibility, score text, flag sprites and colors every frame. A team shows flagIcon only while
 * its Flag is found and reports inbase, otherwise flagGoneIcon.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class CTFInterface : MonoBehaviour {

    [Serializable]
    public struct TeamInterface {
        public Image icon;
        public Image shadow;
        public Text score;
        [HideInInspector]
        public Flag flag;
    }
    
    /// <summary>
    /// Indexed by team number; it must hold at least as many entries as Teams has teams, or the
    /// loops go out of range.
    /// </summary>
    public TeamInterface[] teamInterfaces;
    public Sprite flagIcon;
    public Sprite flagGoneIcon;

    private Teams teams;
    private Match match;

    void Start () {
        teams = transform.root.GetComponent<Teams>();
        if(teams) {
            for(int i = 0; i < teams.teams.Count; i++) {
                // The score text's own alpha is kept and given to the icon too, so only the hue
                // comes from the team color.
                float alpha = teamInterfaces[i].score.color.a;
                Color col = teams.teams[i].color;
                Text score = teamInterfaces[i].score;
                Image icon = teamInterfaces[i].icon;
                Color newColor = new Color(col.r, col.g, col.b, alpha);
                icon.color = newColor;
                score.color = newColor;
            }
        }
        match = transform.root.GetComponent<Match>();
    }

	void Update () {
        if(teams == null || !EventAggregator.publish || GamesCycle.ChangingLevel) {
            return;
        }
        if(Global.NoHUD || HUD.disableHUD) {
            for(int i = 0; i < teams.teams.Count; i++) {
                TeamInterface O = teamInterfaces[i];
                O.icon.enabled = O.shadow.enabled = O.score.enabled = false;
            }
            return;
        }
        for(int i = 0; i < teams.teams.Count; i++) {
            TeamInterface I = teamInterfaces[i];
            TeamData t = teams.teams[i];
            I.icon.enabled = I.shadow.enabled = I.score.enabled = true;
            I.score.text = "" + t.score;
            // Only the last team's score gets the limit appended, e.g. "3" followed by the limit
            // text in silver.
            if(i == teams.teams.Count - 1) {
                I.score.text += "<color=silver> " + match.GetScoreLimitText() + "</color>";
            }
            if(I.flag == null) {
                I.flag = GetFlag(i);
            }
            if(I.flag == null || !I.flag.inbase) {
                I.icon.sprite = I.shadow.sprite = flagGoneIcon;
            } else {
                I.icon.sprite = I.shadow.sprite = flagIcon;
            }
            float alpha = I.score.color.a;
            Text score = I.score;
            Image icon = I.icon;
            Color col = new Color(t.color.r, t.color.g, t.color.b, alpha);
            icon.color = col;
            score.color = col;
        }
    }

    Flag GetFlag(int team) {
        Flag[] flags = FindObjectsOfType<Flag>();
        foreach(Flag f in flags) {
            if(f.team.Number == team) {
                return f;
            }
        }
        // No Flag with this team number exists, so the component turns itself off and Update stops
        // running.
        enabled = false;
        return null;
    }
}
