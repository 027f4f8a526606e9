using System.Collections.Generic;
using General.Networking;
using UnityEngine;
using UnityEngine.UI;
using Welremex;

namespace ColonySurvival.Client.UI.Ingame
{
	/// <summary>
	/// The chat: its lines stay on screen (and go to the log); as a popup ("ChatBox") it is the text line the player types in.
	/// A typed line is a client chat command (Chat.TryIfCommand) or goes to the server (ServerMessageType.Chat, a string);
	/// the server's lines arrive as ClientMessageType.Chat: the ChatSenderType (byte), then the text.
	/// </summary>
	public class ChatBox : Popup
	{
		const int MaxLines = 50;

		static readonly List<string> lines = new List<string>();
		static bool linesChanged;
		static bool isTyping;

		[SerializeField]
		Text chatText;
		[SerializeField]
		InputField inputField;

		int closedFrame = int.MinValue;

		/// <summary>
		/// Whether the player types in the chat (the other keys are off then).
		/// </summary>
		public static bool IsTyping
		{
			get
			{
				return isTyping;
			}
		}

		/// <summary>
		/// Whether the text line closed this frame or the last: the Escape that closed it opens no menu.
		/// </summary>
		public bool ClosedRecently
		{
			get
			{
				return UnityEngine.Time.frameCount <= closedFrame + 1;
			}
		}

		public override bool IsActive
		{
			get
			{
				return isTyping;
			}
		}

		public static void AddText(string text)
		{
			Log.Write("[Chat] {0}", text);
			lines.Add(text);
			if (lines.Count > MaxLines)
			{
				lines.RemoveAt(0);
			}
			linesChanged = true;
		}

		/// <summary>
		/// ClientMessageType.Chat: a line from the server.
		/// </summary>
		public static void Receive(ByteReader data)
		{
			data.ReadU8(); // who said it (ChatSenderType); the line names the player already
			AddText(data.ReadString(false));
		}

		/// <summary>
		/// Runs a typed line as a client chat command, or says it (the server runs its own commands).
		/// </summary>
		public static void Send(string text)
		{
			if (global::Chat.Chat.TryIfCommand(text))
			{
				return;
			}
			using (ByteBuilder builder = ByteBuilder.Get())
			{
				builder.Write(ServerMessageType.Chat);
				builder.Write(text);
				ClientWrapper.Send(builder.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
			}
		}

		public override string GetPopupIdentifier()
		{
			return "ChatBox";
		}

		/// <summary>
		/// Opens or closes the text line; the lines stay.
		/// </summary>
		public override bool TrySetPopupState(bool state)
		{
			if (state == isTyping)
			{
				return true;
			}
			isTyping = state;
			inputField.gameObject.SetActive(state);
			if (state)
			{
				inputField.text = string.Empty;
				inputField.ActivateInputField();
			}
			else
			{
				inputField.DeactivateInputField();
				closedFrame = UnityEngine.Time.frameCount;
			}
			return true;
		}

		void Awake()
		{
			linesChanged = true;
			inputField.onEndEdit.AddListener(OnEndEdit);
			inputField.gameObject.SetActive(isTyping);
		}

		void OnDestroy()
		{
			isTyping = false;
		}

		void Update()
		{
			if (linesChanged)
			{
				linesChanged = false;
				chatText.text = string.Join("\n", lines);
			}
		}

		/// <summary>
		/// The text line is done: Enter says it, Escape drops it; either closes it.
		/// </summary>
		void OnEndEdit(string text)
		{
			if (!isTyping)
			{
				return;
			}
			text = text.Trim();
			if (text.Length > 0 && !Input.GetKeyDown(KeyCode.Escape))
			{
				Send(text);
			}
			Scenes.Ingame.FirstPerson.ManagementObject.ClosePopup();
		}
	}
}
