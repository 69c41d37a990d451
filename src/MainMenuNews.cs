/*
 * Runs the news screen. It shows a version label, downloads a text feed into a scrollable list
 * where lines can carry link and colour tags, and opens community and support pages from buttons.
 * Feed entries store their URL in the toggle's object name, and NewsClick reads it back from the
 * selected object.
 */
using Beebyte.Obfuscator;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MainMenuNews : MonoBehaviour
{
    public string discordLink = "https://discord.gg/example";
    public string newsletterLink = "https://newsletter.example/signup";
    public string twitterLink = "https://twitter.com/example?ref_src=twsrc%5Etfw";
    public string patronLink = "https://www.patreon.com/example";
    public string youtubeLink = "https://www.youtube.com/user/example";
    public string supportLink = "https://support.example/en/contact";
    public string steamLink = "https://store.steampowered.com/app/STEAM_APP_ID";
    public string newsLink = "https://game.example/news.txt";
    public string termsLink = "https://game.example/terms.txt";
    public string versionLink = "https://game.example/changelog.txt";
    public ScrollableList news;
    public Text versionText;

    private void Start()
    {
        // The label is "v", the version, a dot and one suffix, checked in order: editor, test,
        // demo, alpha. For example, version 1.2 in a demo build reads "v1.2.DEMO".
        versionText.text = "v" + SystemFunctions.GetVersion() + ".";
        if (Application.isEditor)
        {
            versionText.text += "EDITOR";
        }
        else if (Global.Test)
        {
            versionText.text += "TEST";
        }
        else if (Global.Demo)
        {
            versionText.text += "DEMO";
        }
        else
        {
            versionText.text += "ALPHA";
        }

        // An empty feed link hides the list. A missing Update object just leaves it unfilled.
        if (!string.IsNullOrEmpty(newsLink))
        {
            var update = FindObjectOfType<Update>();

            if (update)
            {
                update.GetTextFromWWW(newsLink, OnNews);
            }
        }
        else
        {
            news.gameObject.SetActive(false);
        }
    }

    private void OnNews(string text)
    {
        news.gameObject.SetActive(true);

        news.Clear();
        // Entries are split on the platform's newline string, and empty lines are dropped.
        foreach (var entry in text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
        {
            var line = entry;
            // The value between "<link=" and ">" is taken and that whole tag is removed, and the
            // same is then done for the colour tag. For example, "<link=X><color=#ff0000>Patch
            // out" yields link X, colour #ff0000 and the text "Patch out".
            var link = Helper.BetweenStrings(line, "<link=", ">");
            line = line.Replace("<link=" + link + ">", "");

            var color = Helper.BetweenStrings(line, "<color=", ">");
            line = line.Replace("<color=" + color + ">", "");

            var button = news.Add(line);
            var caption = button.GetComponentInChildren<TMP_Text>();
            // The list is cleared first, so a count of 1 here means the first entry, which is
            // shown in upper case as a heading.
            if (news.Count() == 1)
            {
                caption.fontStyle = FontStyles.UpperCase;
            }
            else
            {
                caption.fontStyle = FontStyles.Normal;
            }					

            var toggle = button.GetComponentInChildren<Toggle>();
            if (!string.IsNullOrEmpty(link))
            {
                toggle.interactable = true;
                toggle.onValueChanged.AddListener(NewsClick);
                // The link is stored as the object name because NewsClick opens the selected
                // object's name as a URL.
                toggle.name = link;
            }
            else
            {
                toggle.interactable = false; // set again for visual feedback 
            }

            if (!string.IsNullOrEmpty(color))
            {
                // An unparseable colour leaves the caption's default colour unchanged.
                if (ColorUtility.TryParseHtmlString(color, out Color c))
                {
                    caption.color = c;
                }
            }
        }
    }

    private void NewsClick(bool toggle)
    {
        // The click is resolved through the event system's current selection, not through the
        // toggle value.
        if (EventSystem.current && EventSystem.current.currentSelectedGameObject)
        {
            Helper.OpenURL(EventSystem.current.currentSelectedGameObject.name);
        }
    }

    [SkipRename]
    public void DiscordClick()
    {
        Helper.OpenURL(discordLink);
    }

    [SkipRename]
    public void NewsletterClick()
    {
        Helper.OpenURL(newsletterLink);
    }

    [SkipRename]
    public void TwitterClick()
    {
        Helper.OpenURL(twitterLink);
    }

    [SkipRename]
    public void PatronClick()
    {
        Helper.OpenURL(patronLink);
    }

    [SkipRename]
    public void YoutubeClick()
    {
        Helper.OpenURL(youtubeLink);
    }

    [SkipRename]
    public void SteamClick()
    {
        // Steam builds open the store through the Steam manager. Other builds open steamLink in a
        // browser.
        if (Global.Steam)
        {
            Steam.instance.mgr.OpenStore();
        }
        else
        { 
            Helper.OpenURL(steamLink);
        }
    }

    [SkipRename]
    public void SupportClick()
    {
        Helper.OpenURL(supportLink);
    }

    [SkipRename]
    public void VersionClick()
    {
        Helper.OpenURL(versionLink);
    }

    [SkipRename]
    public void TermsClick()
    {
        Helper.OpenURL(termsLink);
    }

    [SkipRename]
    public void OnMainMenuScreenShow()
    {
        // Each time this screen opens, hover indicators are turned off on every HoverButton in the
        // scene.
        var buttons = FindObjectsOfType<HoverButton>();
        foreach (var b in buttons)
        {
            b.SetIndicator(false);
        }
    }
}
