/*
 * Shows log messages as on-screen text lines. Any thread can queue plain or exception messages.
 * Update drains both queues on the Unity thread, colours errors and warnings, and splits each
 * message into lines. The lines go into a ring of Text children that Update resizes to fit the
 * screen height. A dashed marker line always follows the newest entry, so readers can find where
 * the ring wraps.
 */
using Welremex;
using Welremex.Collections.Threadsafe;
using UnityEngine;
using UnityEngine.UI;

public class ServerLog : MonoBehaviour
{
	[SerializeField]
	private Font font;

	/// <summary>
	/// Static queues let callers on other threads log without touching Unity objects; only Update
	/// dequeues them.
	/// </summary>
	private static readonly ThreadedQueue<LogMessage> StringsToLog = new ThreadedQueue<LogMessage>(32);

	private static readonly ThreadedQueue<LogExceptionMessage> StringsToLogExceptions = new ThreadedQueue<LogExceptionMessage>(32);

	/// <summary>
	/// Ring cursor into LogChildren: the slot that the next line overwrites, which holds the dashed
	/// marker.
	/// </summary>
	private int nextLogIndex;

	/// <summary>
	/// Caches Screen.height minus 30 so the Text pool is only rebuilt when the window height
	/// changes.
	/// </summary>
	private int lastScreenHeight;

	private readonly System.Collections.Generic.List<Text> LogChildren = new System.Collections.Generic.List<Text>();

	private static string[] splits = new string[] { "\n" };

	public static void LogAsyncMessage(LogMessage message)
	{
		StringsToLog.Enqueue(message);
	}

	public static void LogAsyncExceptionMessage(LogExceptionMessage message)
	{
		StringsToLogExceptions.Enqueue(message);
	}

	public void Update()
	{
		if (lastScreenHeight != Screen.height - 30)
		{
			lastScreenHeight = Screen.height - 30;
			// One Text line per 14 pixels of usable height, e.g. a 730 pixel screen gives 700 / 14
			// = 50 lines.
			int lineCount = lastScreenHeight / 14;
			// Shrinking removes entries at the cursor and steps it back, wrapping to the end, so
			// the cursor stays a valid index after each removal.
			while (LogChildren.Count > lineCount)
			{
				Object.Destroy(LogChildren[nextLogIndex].gameObject);
				LogChildren.RemoveAt(nextLogIndex);
				nextLogIndex--;
				if (nextLogIndex < 0)
				{
					nextLogIndex = LogChildren.Count - 1;
				}
			}
			// Growing appends new Text objects at the end of the list, after the existing ring
			// contents.
			while (LogChildren.Count < lineCount)
			{
				GameObject gameObject = new GameObject();
				gameObject.transform.SetParent(base.transform);
				Text text = gameObject.AddComponent<Text>();
				text.verticalOverflow = VerticalWrapMode.Overflow;
				text.horizontalOverflow = HorizontalWrapMode.Overflow;
				text.raycastTarget = false;
				text.color = Color.white;
				text.font = font;
				LogChildren.Add(text);
			}
		}
		while (StringsToLog.Count > 0)
		{
			LogMessage logMessage = StringsToLog.Dequeue();
			string multiline = null;
			switch (logMessage.type)
			{
			case LogType.Error:
				multiline = string.Format("<color=#ff0000ff>{0}</color>", logMessage.payload);
				break;
			case LogType.Warning:
				multiline = string.Format("<color=#ff6347ff>{0}</color>", logMessage.payload);
				break;
			case LogType.Log:
				multiline = logMessage.payload;
				break;
			}
			AddText(multiline);
		}
		while (StringsToLogExceptions.Count > 0)
		{
			LogExceptionMessage logExceptionMessage = StringsToLogExceptions.Dequeue();
			AddText(string.Format("<color=#ff0000ff>{0}</color>\n{1}", logExceptionMessage.payload, logExceptionMessage.exception));
		}
	}

	private void AddText(string multiline)
	{
		if (multiline.Contains("\n"))
		{
			// Blank lines are dropped, and AddLine also skips empty strings, so empty lines never
			// use a ring slot.
			string[] lines = multiline.Split(splits, System.StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < lines.Length; i++)
			{
				AddLine(lines[i]);
			}
		}
		else
		{
			AddLine(multiline);
		}
	}

	/// <summary>
	/// Writes one line into the cursor slot, advances and wraps the cursor, then overwrites the
	/// next slot with the dashed marker.
	/// </summary>
	private void AddLine(string line)
	{
		if (!string.IsNullOrEmpty(line))
		{
			LogChildren[nextLogIndex].text = line;
			nextLogIndex++;
			if (nextLogIndex == LogChildren.Count)
			{
				nextLogIndex = 0;
			}
			LogChildren[nextLogIndex].text = "--------------";
		}
	}
}
