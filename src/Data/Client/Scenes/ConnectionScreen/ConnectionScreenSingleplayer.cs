/*
 * Starts a singleplayer game in stages, one per DoUpdate call. It shows a message, starts
 * listening with OnConnectionAccepted as the callback, shows another message, then starts the
 * local server. If the server start fails once, a 5-second timer clears didStartingServer so the
 * next call retries. A second failure schedules a reload to the main menu and puts the manager in
 * WaitingOnReloadToMenu.
 */
using Welremex.Threading;
using UnityEngine;

namespace Scenes.ConnectionScreen
{
  public class ConnectionScreenSingleplayer : MonoBehaviour
  {
    [SerializeField] private ConnectionScreenManager manager;

    private bool showedStartingServer;
    private bool didStartingServer;
    private bool showedStartingListening;
    private bool didStartingListening;
    private bool hadStartingError;

    public void DoUpdate()
    {
      if (!showedStartingListening)
      {
        SetProgress("Start listening for singeplayer server...");
        showedStartingListening = true;
      }
      else if (!didStartingListening)
      {
        ClientWrapper.InitializeAsSinglePlayer(ConnectionScreenManager.OnConnectionAccepted);
        didStartingListening = true;
      }
      else if (!showedStartingServer)
      {
        SetProgress("Starting up server...");
        showedStartingServer = true;
      }
      else if (!didStartingServer)
      {
        if (GameManager.StartServer())
        {
          SetProgress("Started server");
        }
        else if (!hadStartingError)
        {
          SetProgress("A server for this install is already running. It may still be quiting. Will retry in 5 seconds.");
          hadStartingError = true;
          ThreadManager.InvokeOnMainThread(delegate ()
          {
            // Clearing this flag makes the next DoUpdate call StartServer again. hadStartingError
            // stays true, so a second failure takes the final branch.
            didStartingServer = false;
          }, 5);
        }
        else
        {
          SetProgress("A server is already running. Quit it manually (possibly via task manager). To play singleplayer while hosting a server, copy the server to another folder..");
          ThreadManager.InvokeOnMainThread(delegate ()
          {
            GameManager.ReloadToMainMenu();
          }, 5);
          ConnectionScreenManager.connectionState = EConnectionState.WaitingOnReloadToMenu;
        }
        // Set after every attempt, so no retry happens until the delayed callback above clears it.
        didStartingServer = true;
      }
    }

    void SetProgress(string s)
    {
      manager.SetText(s);
    }
  }
}
