/*
 * Shows a chat icon above a character and lets its local owner pick one by Alt plus a key or from
 * the radial emotes menu. A pick goes to the server, which accepts it only from the character's
 * owner and sends it on with the sender's id. Each client then shows the icon on the character
 * whose owner matches that id. The first reserved.Length icons are kept out of the menu and key
 * mapping, stay up far longer than others and block new picks while shown. Update hides ordinary
 * icons after showTime and keeps the icon from mirroring with the character.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using UberAudio;

[DisallowMultipleComponent]
public class PlayerEmoticon : MonoBehaviour
{
	public Sprite[] icons;
	/// <summary>
	/// Icon indices shown almost indefinitely that also block new picks while up.
	/// </summary>
	public int[] reserved;

	public float showTime = 2.5f;
	SpriteRenderer render;
	Controls controls;
	float lastShowTime;
	int currentEmoticonIndex;
	GostekAnimation gostekAnim;
	EmoticonSettings emoticonSettings;
	StandardObject standard;
	GostekMenu gostekMenu;
	RadialMenu menu;
	FloodDetector sendCount;

	void Start()
	{
		render = GetComponent<SpriteRenderer>();
		standard = GetComponentInParent<StandardObject>();
		gostekAnim = standard.GetComponent<GostekAnimation>();
		controls = standard.GetComponent<Controls>();
		gostekMenu = standard.GetComponent<GostekMenu>();
		gostekMenu.onEmotesMenuShow.AddListener(OnEmotesMenuShow);

		emoticonSettings = EmoticonSettings.instance;
		sendCount = new FloodDetector();

		currentEmoticonIndex = -1;

		GameClient.instance.Messaged.AddListener(OnMessageFromServer);
		GameServer.instance.Messaged.AddListener(OnMessageFromClient);
	}
	
	void OnDestroy()
	{
		if (GameClient.instance)
		{
			GameClient.instance.Messaged.RemoveListener(OnMessageFromServer);
		}
		if (GameServer.instance)
		{
			GameServer.instance.Messaged.RemoveListener(OnMessageFromClient);
		}

		if (gostekMenu)
		{
			gostekMenu.onEmotesMenuShow.RemoveListener(OnEmotesMenuShow);
		}
	}

	void Update()
	{			
		if (!render || Global.NoHUD || HUD.disableHUD)
        {
            return;
        }

		// fade out
		if (render.enabled)
		{
			if (Time.time - lastShowTime > showTime)
			{
				HideEmoticon();
			}

			// fix stretching
			Vector2 localScale = transform.localScale;
			// The icon's x scale takes the root's sign, so when the root is flipped the two signs
			// cancel and the icon still reads the right way.
			localScale.x = Mathf.Abs(localScale.x) * Mathf.Sign(transform.root.localScale.x);
			transform.localScale = localScale;
		}

		// Input is read only for the local, living character, when no reserved icon is up and no
		// UI is active.
		if (!controls.IsLocal() || standard.Dead || IsCurrentReservered() || Helper.IsUIActive())
		{
			return;
		}

		// primary + secondary modifier key
		if (Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.LeftAlt))
		{
			foreach (KeyValuePair<KeyCode, int> keyAndIndex in emoticonSettings.keysForEmoticons)
			{
				if (Input.GetKeyDown(keyAndIndex.Key))
				{
					// Negative mapped values are clamped to 0 before the reserved icons are
					// skipped.
					SendEmoticon(GetModified(Mathf.Max(0, keyAndIndex.Value)));
				}
			}
		}
	}

	public bool IsShowing()
	{
		return render && render.enabled;
	}

	public bool IsCurrentReservered()
	{
		return IsShowing() && reserved.Contains(currentEmoticonIndex);
	}

	/**
	 * Index + modifiers
	 */
	int GetModified(int index)
	{
		index += reserved.Length;
		
		if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.LeftCommand))
		{
			// With 2 reserved icons, key value 3 gives 5, or 28 with Ctrl or Command held.
			return index + 23;
		}
		else
		{
			return index;
		}
	}

	void SendEmoticon(int index)
	{
		// Indices past the icon list, e.g. a Ctrl pick beyond it, are dropped silently.
		if (index < 0 || index >= icons.Length)
		{
			return;
		}

		if (sendCount.IsFlooding(1, 0.1f))
		{
			Debug.Log("too much emoting");
			return;
		}

		// Nothing is shown locally here; the icon appears when the server's message comes back.
		if (Players.instance.GetLocalPlayer())
		{
			Pump.temp.Clear();
			Pump.temp.WriteInt(index);
			GameClient.instance.Send(Net.Events.Emoticon, Pump.temp.Pack(), Net.SendFlags.Reliable);
		}
	}
	
	public void ShowEmoticon(int index)
	{
		if (!render || index < 0 || index >= icons.Length || Global.NoHUD || HUD.disableHUD)
		{
			return;
		}

		currentEmoticonIndex = index;
		render.sprite = icons[index];
		render.enabled = true;
		// A reserved icon gets a show time 1000 s ahead, so the timeout in Update only fires after
		// 1000 s plus showTime.
		lastShowTime = reserved.Contains(index) ? Time.time + 1000f : Time.time;

		Gesture("Pointing");
	}

	void Gesture(string name)
	{
		gostekAnim.PlayGesture(name, true, 2);
	}

	public void HideEmoticon()
	{			
		if (render)
		{
			render.enabled = false;
		}
	}

	public bool IsEmoticon(int index)
	{
		return IsShowing() && currentEmoticonIndex == index;
	}

	void OnEmotesMenuShow(RadialMenu menu)
	{
		this.menu = menu;
		menu.itemScale = 3;
		// The menu lists only the icons after the reserved ones, so menu slot n maps to
		// icons[reserved.Length + n] in ClickEmoticon.
		for (int a = reserved.Length; a < icons.Length; a++)
		{
			menu.Add2DIcon("", icons[a], gameObject, "ClickEmoticon");
		}
	}

	/// <summary>
	/// The radial menu is given this method by the string name "ClickEmoticon", so the name must
	/// stay as written.
	/// </summary>
	[Beebyte.Obfuscator.SkipRename]
	void ClickEmoticon()
	{
		if (gostekMenu == null || controls == null)
		{
			return;
		}

        int index = reserved.Length + menu.lastClickedTarget;

		SendEmoticon(index);
		AudioManager.Instance.Play("Click");
	}

	void OnMessageFromServer(Net.Events eventCode, byte[] data)
	{
		if (eventCode == Net.Events.Emoticon)
		{
			// The shared buffer is read in the order OnMessageFromClient wrote it: sender id as
			// ushort, then index as int.
			Pump.temp.Unpack(data, data.Length);
			ushort senderId = Pump.temp.ReadUShort();
			int index = Pump.temp.ReadInt();

			// Every PlayerEmoticon gets every emoticon message; only the one whose owner sent it
			// shows the icon.
			if (senderId == controls.ownerId)
			{
				ShowEmoticon(index);
			}
		}
	}

	void OnMessageFromClient(Net.Events eventCode, byte[] data, ushort senderId)
	{
		if (eventCode == Net.Events.Emoticon)
		{
			// The server relays only picks sent by the owner of this character, adding the sender
			// id ahead of the index.
			if (senderId == controls.ownerId)
			{
				Pump.temp.Unpack(data, data.Length);
				int index = Pump.temp.ReadInt();

				Pump.temp.Clear();
				Pump.temp.WriteUShort(senderId);
				Pump.temp.WriteInt(index);
				GameServer.instance.Send(Net.Events.Emoticon, Pump.temp.Pack(), Net.SendFlags.Reliable | Net.SendFlags.Self);
			}
		}
	}
}
