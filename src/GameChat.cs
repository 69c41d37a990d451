/*
 * Runs the in-game chat panel, from key handling and local display to relaying chat over the
 * network. A line typed on the client goes through flood and string checks and is sent as a Chat
 * event. The server stamps each message with the sender id and sends it to every client, itself
 * included, and each client then adds it to the panel in OnMessageFromServer. ChatStart and
 * ChatEnd events take the same route and toggle a chat emoticon on the sender's controlled object.
 * Every packet is built in or read from the shared Pump.temp buffer, so each write starts with
 * Clear and each read follows its Unpack at once. The panel slides toward chatTargetYPos, which is
 * eased a little each Update.
 */
using System;
using System.Collections.Generic;
using UberAudio;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class GameChat : MonoBehaviour
{
	/// <summary>
	/// Sets the static instance only when exactly one GameChat exists, and subscribes to both
	/// client and server message events, which OnDestroy removes again.
	/// </summary>
	private void Awake()
	{
		bool isOnlyChat = UnityEngine.Object.FindObjectsOfType<GameChat>().Length == 1;
		if (isOnlyChat)
		{
			GameChat.instance = this;
		}
		this.mainChat.SetAsFirstSibling();
		this.eventSystem = UnityEngine.Object.FindObjectOfType<EventSystem>();
		this.vertical = this.mainChat.GetComponentInChildren<VerticalLayoutGroup>();
		// Runs before the localhost check, so the panel starts closed and unfocused; the chat is
		// then shown only when not on localhost.
		this.DeselectChat();
		bool notLocalhost = !Net.IsLocalhost;
		if (notLocalhost)
		{
			this.mainChat.gameObject.SetActive(true);
			this.input.gameObject.SetActive(true);
			this.input.transform.FindDeepChild("Placeholder").GetComponent<Text>().text = string.Format("[{0}] for chat", InputHelper.GetActionKey("Chat"));
		}
		this.chatCount = new FloodDetector();
		this.familyFilter = UnityEngine.Object.FindObjectOfType<FamilyFriendly>();
		GameClient.instance.Messaged.AddListener(this.OnMessageFromServer);
		GameServer.instance.Messaged.AddListener(this.OnMessageFromClient);
	}

	private void Start()
	{
		this.Init();
	}

	/// <summary>
	/// Caches the row height from the chatItem template and the resting panel offset. For example,
	/// a 400-high panel at 0.75 rests at 300. The template is hidden so that only the copies made
	/// in AddChat appear. Setting lastScreenHeight here also marks the component as initialised for
	/// AddChat.
	/// </summary>
	private void Init()
	{
		this.chatHeight = this.chatItem.GetComponent<RectTransform>().sizeDelta.y;
		this.chatItem.SetActive(false);
		this.lastScreenHeight = Screen.height;
		this.chatPositionY = this.mainChat.rect.height * this.chatPositionYPercent;
	}

	private void OnDestroy()
	{
		GameClient.instance.Messaged.RemoveListener(this.OnMessageFromServer);
		GameServer.instance.Messaged.RemoveListener(this.OnMessageFromClient);
	}

	private void Update()
	{
		// Hidden chat is pushed to 2.5 times the panel height, the same target Hide uses, which
		// places it off screen. The other input handling is skipped.
		bool chatHidden = Global.NoHUD || GameChat.disableChat || Net.IsDedicated;
		if (chatHidden)
		{
			this.chatTargetYPos = 2.5f * this.mainChat.rect.height;
			this.SmoothChatResize();
		}
		else
		{
			// Keys are handled only while the input field has focus and no popup is open.
			bool inputSelected = this.eventSystem.currentSelectedGameObject == this.input.gameObject && !Popup.instance.IsOpen();
			if (inputSelected)
			{
				// Keeps a draft of the typed text, so that DeselectChat can put it back into the
				// field when the chat closes.
				bool keepTyped = !Input.GetKeyDown(KeyCode.Escape) && this.input.text.Length > 0;
				if (keepTyped)
				{
					this.typedChat = this.input.text;
				}
				bool enterPressed = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
				if (enterPressed)
				{
					this.SendChat(this.input.text);
					// Both the field and the draft are cleared before DeselectChat, so the field
					// ends up empty and hidden rather than restored.
					this.typedChat = (this.input.text = "");
					this.DeselectChat();
				}
				// Escape closes the chat only after Popup.doubleKeyDelay has passed since the
				// menu's last recorded Escape. Storing the time here gives GameMenu the same guard
				// against the same key press.
				bool escapePressed = Input.GetKeyDown(KeyCode.Escape) && Time.time > GameMenu.instance.lastEscTime + Popup.doubleKeyDelay;
				if (escapePressed)
				{
					this.DeselectChat();
					GameMenu.instance.lastEscTime = Time.time;
				}
				// Up arrow recalls the last submitted line, including one that flood detection
				// refused to send.
				if (Input.GetKeyDown(KeyCode.UpArrow))
				{
					this.input.text = this.lastSentChat;
					this.input.caretPosition = this.lastSentChat.Length;
				}
			}
			else
			{
				// If focus left the field some other way, such as a click elsewhere, the open
				// state is brought back in line.
				if (this.chatOpen)
				{
					this.DeselectChat();
				}
				// Ctrl held with the chat key, or an open game menu, does not open the chat.
				bool openRequested = !GameMenu.instance.IsVisible() && InputHelper.GetButtonDown("Chat") && !Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl);
				if (openRequested)
				{
					this.SelectChat();
				}
				// lastChatTime is refreshed on each new line, open and close, so the panel slides
				// away chatHideSecs after the last of these.
				bool idleTooLong = Time.time - this.lastChatTime > this.chatHideSecs;
				if (idleTooLong)
				{
					this.Hide();
				}
			}
			bool screenResized = this.lastScreenHeight != Screen.height;
			if (screenResized)
			{
				this.lastScreenHeight = Screen.height;
				this.chatPositionY = this.mainChat.rect.height * this.chatPositionYPercent;
			}
			// Pads the layout so that rows sit at the bottom of the panel. With a height of 400
			// and 5 rows of 30, the top padding is 250.
			this.vertical.padding.top = Mathf.RoundToInt(this.mainChat.rect.height - (float)this.chats.Count * this.chatHeight);
			this.SmoothChatResize();
		}
	}

	public void Hide()
	{
		this.chatTargetYPos = this.mainChat.rect.height * 2.5f;
	}

	/// <summary>
	/// lastSentChat is stored before any check, and empty text after validation is dropped without
	/// sending. The server adds the sender id, so the packet carries only the string.
	/// </summary>
	public void SendChat(string text)
	{
		this.lastSentChat = text;
		bool isAbuse = this.AbuseDetection(text);
		if (!isAbuse)
		{
			text = this.ValidateChatString(text);
			bool hasText = text.Length > 0;
			if (hasText)
			{
				Pump.temp.Clear();
				Pump.temp.WriteStringUTF8(text);
				GameClient.instance.Send(Net.Events.Chat, Pump.temp.Pack(), Net.SendFlags.Reliable);
			}
		}
	}

	/// <summary>
	/// Falls back to the Unity log when no chat instance exists, for example before Awake has run.
	/// </summary>
	public static void ChatOrLog(string text)
	{
		bool hasInstance = GameChat.instance;
		if (hasInstance)
		{
			GameChat.instance.AddChat(text, Color.white, null);
		}
		else
		{
			Debug.Log(text);
		}
	}

	public static void ChatOrLog(string text, Color color, Player player = null)
	{
		bool hasInstance = GameChat.instance;
		if (hasInstance)
		{
			GameChat.instance.AddChat(text, color, player);
		}
		else
		{
			Debug.Log(text);
		}
	}

	/// <summary>
	/// Cleans the text and family-filters it only for remote players. It then builds a UI row from
	/// the chatItem template and records the row newest-first in chats. Lines that come out empty
	/// after cleaning are dropped entirely, with no sound and no row.
	/// </summary>
	public void AddChat(string text, Color color, Player player = null)
	{
		text = this.ValidateChatString(text);
		bool fromRemotePlayer = player && !player.IsLocal();
		if (fromRemotePlayer)
		{
			text = this.familyFilter.ToFamilyFriendlyString(text, "*");
		}
		bool isEmpty = text.Length == 0;
		if (!isEmpty)
		{
			bool hasPlayer = player;
			if (hasPlayer)
			{
				// The nick is wrapped in a rich-text color tag after ValidateChatString has
				// stripped tags from the message, so only this markup survives.
				text = "<color=#" + ColorUtility.ToHtmlStringRGB(this.GetPlayerColor(player)) + ">[" + player.nick + "]</color> " + text;
			}
			else
			{
				// Lines with no player take Global.MasterMessageColor, whatever color the caller
				// passed.
				color = Global.MasterMessageColor;
			}
			GameObject line = UnityEngine.Object.Instantiate<GameObject>(this.chatItem.gameObject, this.chatContent, false);
			Text label = line.GetComponentInChildren<Text>();
			label.text = text;
			label.color = color;
			// Widens the row to 5% beyond the text's preferred width.
			line.GetComponent<RectTransform>().sizeDelta = new Vector2(label.preferredWidth * 1.05f, line.GetComponent<RectTransform>().sizeDelta.y);
			line.SetActive(true);
			this.chats.Insert(0, new GameChat.Chat
			{
				text = text,
				color = color,
				player = player,
				chatItem = line
			});
			// Caps the rows at the number that fit the screen height. At 1080 and 30 per row, the
			// 37th line removes the oldest row, which is at the end of the list. Only one row is
			// removed per call.
			bool tooManyChats = (float)this.chats.Count > (float)Screen.height / this.chatHeight;
			if (tooManyChats)
			{
				UnityEngine.Object.Destroy(this.chats[this.chats.Count - 1].chatItem);
				this.chats.RemoveAt(this.chats.Count - 1);
			}
			AudioManager.Instance.Play("Chat", null, true);
			this.lastChatTime = Time.time;
			// A line that arrives before Start has run triggers Init here, because
			// lastScreenHeight is still zero.
			bool needsInit = this.lastScreenHeight == 0;
			if (needsInit)
			{
				this.Init();
			}
			// When the chat is closed, a new line slides the panel back to its resting offset.
			// When it is open, the panel stays at 0.
			bool isClosed = !this.chatOpen;
			if (isClosed)
			{
				this.chatTargetYPos = this.chatPositionY;
			}
		}
	}

	/// <summary>
	/// Truncates to the input field's character limit, then strips HTML tags and trims. This
	/// clean-up runs on both sent and displayed text.
	/// </summary>
	public string ValidateChatString(string str)
	{
		bool tooLong = str.Length > this.input.characterLimit;
		if (tooLong)
		{
			str = str.Substring(0, this.input.characterLimit);
		}
		return Helper.StripHtmlTags(str).Trim();
	}

	private void SelectChat()
	{
		this.chatOpen = true;
		this.mainChat.gameObject.SetActive(true);
		this.input.gameObject.SetActive(true);
		this.input.placeholder.GetComponent<Text>().text = "";
		this.SetChatAlphaColor(this.enterTextAlphaColor);
		this.eventSystem.SetSelectedGameObject(this.input.gameObject);
		this.input.caretBlinkRate = 3f;
		this.input.caretWidth = 2;
		this.Init();
		this.chatTargetYPos = 0f;
		this.lastChatTime = Time.time;
		int caret;
		// Puts the caret and an empty selection at the position before the last character of any
		// restored draft.
		this.input.selectionAnchorPosition = (caret = (this.input.caretPosition = this.input.text.Length - 1));
		this.input.selectionFocusPosition = caret;
		// Moving the panel to the last sibling draws it above its siblings while typing.
		// DeselectChat moves it back to the first sibling.
		this.mainChat.SetAsLastSibling();
		bool hasLocalPlayer = Players.instance.GetLocalPlayer();
		if (hasLocalPlayer)
		{
			GameClient.instance.Send(Net.Events.ChatStart, null, Net.SendFlags.Reliable);
		}
	}

	private void DeselectChat()
	{
		this.chatOpen = false;
		// Clearing the selection is skipped while the EventSystem is already changing selection,
		// which is the case when this runs from the field's deselect callback.
		bool notSelecting = !this.eventSystem.alreadySelecting;
		if (notSelecting)
		{
			this.eventSystem.SetSelectedGameObject(null);
		}
		this.SetChatAlphaColor(this.alphaColor);
		this.input.caretWidth = 0;
		this.chatTargetYPos = this.chatPositionY;
		// Restores the draft and keeps the field visible only if the draft is non-empty.
		this.input.text = this.typedChat;
		this.input.gameObject.SetActive(this.typedChat.Length > 0);
		this.lastChatTime = Time.time;
		this.mainChat.SetAsFirstSibling();
		bool hasLocalPlayer = Players.instance.GetLocalPlayer();
		if (hasLocalPlayer)
		{
			GameClient.instance.Send(Net.Events.ChatEnd, null, Net.SendFlags.Reliable);
		}
	}

	/// <summary>
	/// Applies the alpha to the input's background Image and uses the same color as the field's
	/// normal tint.
	/// </summary>
	private void SetChatAlphaColor(float alpha)
	{
		Color color = this.input.transform.parent.GetComponent<Image>().color;
		color.a = alpha;
		this.input.transform.parent.GetComponent<Image>().color = color;
		ColorBlock colors = this.input.colors;
		colors.normalColor = color;
		this.input.colors = colors;
	}

	public void OnDeselectInput()
	{
		this.DeselectChat();
	}

	/// <summary>
	/// Moves the panel by the resizeSpeed fraction of the remaining distance on each call. At 0.5,
	/// going from 0 to 300 gives 150, then 225, then 262.5.
	/// </summary>
	private void SmoothChatResize()
	{
		Vector3 anchoredPosition = this.mainChat.anchoredPosition;
		anchoredPosition.y = Mathf.Lerp(anchoredPosition.y, this.chatTargetYPos, this.resizeSpeed);
		this.mainChat.anchoredPosition = anchoredPosition;
	}

	public bool IsTyping()
	{
		return this.input.isFocused;
	}

	public Color GetPlayerColor(Player player)
	{
		bool isRemote = !player.IsLocal();
		Color result;
		if (isRemote)
		{
			result = this.defaultPlayerNameColor;
		}
		else
		{
			result = this.localPlayerNameColor;
		}
		return result;
	}

	/// <summary>
	/// Returns true when FloodDetector reports more than allowed within the window. The refusal
	/// appears only locally, as a red system line.
	/// </summary>
	private bool AbuseDetection(string text)
	{
		bool flooding = this.chatCount.IsFlooding(this.maxChatsInFloodSecs, this.floodSecs);
		bool result;
		if (flooding)
		{
			this.AddChat("Chat not sent - you're sending too frequently", Color.red, null);
			result = true;
		}
		else
		{
			result = false;
		}
		return result;
	}

	private void SetPlayersEmoticon(Player player, bool on)
	{
		bool noPlayer = !player;
		if (!noPlayer)
		{
			Controls controlled = player.controlled;
			bool hasControlled = controlled;
			if (hasControlled)
			{
				PlayerEmoticon emoticon = controlled.GetComponentInChildren<PlayerEmoticon>();
				bool hasEmoticon = emoticon;
				if (hasEmoticon)
				{
					if (on)
					{
						emoticon.ShowEmoticon(this.chatEmoticonIndex);
					}
					else
					{
						emoticon.HideEmoticon();
					}
				}
			}
		}
	}

	private void SyncChat(string text, ushort senderId)
	{
		this.AddChat(text, this.defaultChatColor, Players.instance.GetPlayerByID(senderId));
	}

	/// <summary>
	/// Server-only send. Net.All broadcasts and any other id targets a single client.
	/// </summary>
	public void ServerChat(string chat, ushort toclient = Net.All)
	{
		Pump.temp.Clear();
		Pump.temp.WriteStringUTF8(chat);
		// ushort.MaxValue is written in the sender-id slot. If no player resolves from it, AddChat
		// treats the line as a master message.
		Pump.temp.WriteUShort(ushort.MaxValue);
		bool toSingleClient = toclient != Net.All;
		if (toSingleClient)
		{
			GameServer.instance.Send(Net.Events.Chat, Pump.temp.Pack(), toclient, Net.SendFlags.Reliable);
		}
		else
		{
			GameServer.instance.Send(Net.Events.Chat, Pump.temp.Pack(), Net.SendFlags.Reliable);
		}
	}

	private void OnMessageFromServer(Net.Events eventCode, byte[] data)
	{
		bool isChat = eventCode == Net.Events.Chat;
		if (isChat)
		{
			// A Chat payload is a UTF-8 string followed by a ushort sender id. C# evaluates
			// arguments left to right, so the reads happen in that order.
			Pump.temp.Unpack(data, data.Length);
			this.SyncChat(Pump.temp.ReadStringUTF8(), Pump.temp.ReadUShort());
		}
		else
		{
			bool isChatStart = eventCode == Net.Events.ChatStart;
			if (isChatStart)
			{
				Pump.temp.Unpack(data, data.Length);
				this.SetPlayersEmoticon(Players.instance.GetPlayerByID(Pump.temp.ReadUShort()), true);
			}
			else
			{
				bool isChatEnd = eventCode == Net.Events.ChatEnd;
				if (isChatEnd)
				{
					Pump.temp.Unpack(data, data.Length);
					this.SetPlayersEmoticon(Players.instance.GetPlayerByID(Pump.temp.ReadUShort()), false);
				}
			}
		}
	}

	/// <summary>
	/// The server relays chat and typing state with the sender id added, using the Self flag so
	/// that the host's own client also receives it.
	/// </summary>
	private void OnMessageFromClient(Net.Events eventCode, byte[] data, ushort senderId)
	{
		bool isChat = eventCode == Net.Events.Chat;
		if (isChat)
		{
			Pump.temp.Unpack(data, data.Length);
			string text = Pump.temp.ReadStringUTF8();
			Player playerByID = Players.instance.GetPlayerByID(senderId);
			Debug.Log(string.Concat(new string[]
			{
				"[",
				playerByID ? playerByID.nick : "",
				"] ",
				text
			}));
			Pump.temp.Clear();
			Pump.temp.WriteStringUTF8(text);
			Pump.temp.WriteUShort(senderId);
			// Only the string is read from the client. The id comes from the transport's senderId,
			// not from anything the client wrote.
			GameServer.instance.Send(Net.Events.Chat, Pump.temp.Pack(), Net.SendFlags.Reliable | Net.SendFlags.Self);
		}
		else
		{
			bool isChatStart = eventCode == Net.Events.ChatStart;
			if (isChatStart)
			{
				// The server shows the emoticon itself and also relays the event to clients.
				this.SetPlayersEmoticon(Players.instance.GetPlayerByID(senderId), true);
				Pump.temp.Clear();
				Pump.temp.WriteUShort(senderId);
				GameServer.instance.Send(Net.Events.ChatStart, Pump.temp.Pack(), Net.SendFlags.Reliable | Net.SendFlags.Self);
			}
			else
			{
				bool isChatEnd = eventCode == Net.Events.ChatEnd;
				if (isChatEnd)
				{
					this.SetPlayersEmoticon(Players.instance.GetPlayerByID(senderId), false);
					Pump.temp.Clear();
					Pump.temp.WriteUShort(senderId);
					GameServer.instance.Send(Net.Events.ChatEnd, Pump.temp.Pack(), Net.SendFlags.Reliable | Net.SendFlags.Self);
				}
			}
		}
	}

	/// <summary>
	/// Assigned only in Awake and only when a single GameChat exists.
	/// </summary>
	public static GameChat instance;

	public float alphaColor = 0.25f;

	public float enterTextAlphaColor = 0.75f;

	public float resizeSpeed = 0.5f;

	/// <summary>
	/// Resting Y offset of the panel, recomputed from the percent on Init and whenever the screen
	/// height changes.
	/// </summary>
	private float chatPositionY;

	public float chatPositionYPercent = 0.75f;

	[Space(10f)]
	public float chatHideSecs = 8f;

	[Space(10f)]
	public InputField input;

	public RectTransform mainChat;

	public RectTransform chatContent;

	public GameObject chatItem;

	[Space(10f)]
	public Color defaultChatColor = Color.white;

	public Color localPlayerNameColor = Color.white;

	public Color defaultPlayerNameColor = Color.white;

	public int chatEmoticonIndex = 19;

	/// <summary>
	/// Newest-first list of displayed rows. Its count drives the layout padding and the row cap.
	/// </summary>
	private List<GameChat.Chat> chats = new List<GameChat.Chat>();

	private List<GameObject> chatItems = new List<GameObject>();

	private VerticalLayoutGroup vertical;

	private float chatHeight;

	public int maxChatsInFloodSecs = 2;

	public float floodSecs = 3f;

	private float lastChatTime;

	private string lastSentChat = "";

	private int lastScreenHeight;

	private float chatTargetYPos;

	private bool chatOpen;

	private EventSystem eventSystem;

	/// <summary>
	/// Unsent text, kept across open and close of the chat.
	/// </summary>
	private string typedChat = "";

	private FloodDetector chatCount;

	private FamilyFriendly familyFilter;

	/// <summary>
	/// Set from outside, this hides the chat the same way as NoHUD.
	/// </summary>
	public static bool disableChat;

	/// <summary>
	/// One displayed chat line and the UI object that shows it, which is destroyed when the row is
	/// trimmed.
	/// </summary>
	private struct Chat
	{
		public string text;

		public Color color;

		public Player player;

		public GameObject chatItem;
	}
}
