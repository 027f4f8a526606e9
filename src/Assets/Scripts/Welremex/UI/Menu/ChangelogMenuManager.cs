/*
 * Shows one changelog at a time by reading a version name from an index JSON and loading the text
 * file of the same name. Buttons step through the list. On enable it opens the last listed
 * version, or the version named by QueuedLog if that name is in the list.
 */
using System.IO;
using Welremex.JSON;
using UnityEngine;
using UnityEngine.UI;

public class ChangelogMenuManager : MonoBehaviour
{
  [SerializeField]
  Text changelogText;
  /// <summary>
  /// -1 means nothing is loaded yet, so the first SetIndex always reads a file.
  /// </summary>
  int index = -1;
  JSONNode versionIndex;

  public static string QueuedLog = null;

  void OnEnable()
  {
    versionIndex = JSON.Deserialize("gamedata/changelogs/index.json", true);
    int target = versionIndex.ChildCount - 1;
    // QueuedLog is cleared only when it matches an entry; a name that matches nothing stays
    // queued.
    if (QueuedLog != null)
    {
      for (int i = 0; i < versionIndex.ChildCount; i++)
      {
        var ver = versionIndex[i].GetAs<string>();
        if (string.Equals(ver, QueuedLog))
        {
          target = i;
          QueuedLog = null;
          break;
        }
      }
    }
    SetIndex(target);
  }

  void SetIndex(int i)
  {
    // Clamping pins stepping at either end. With 5 entries and index 4, IncreaseIndex asks for 5,
    // which clamps to 4, and the file is not read again.
    i = Mathf.Clamp(i, 0, versionIndex.ChildCount - 1);
    if (i != index)
    {
      index = i;
      var version = versionIndex[i].GetAs<string>();
      var content = File.ReadAllText(string.Format("gamedata/changelogs/{0}.txt", version));
      changelogText.text = content;
    }
  }

  public void IncreaseIndex() { SetIndex(index + 1); }
  public void DecreaseIndex() { SetIndex(index - 1); }
}
