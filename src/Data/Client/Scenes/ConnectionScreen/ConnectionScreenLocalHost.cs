using General.Networking;
using General.NetworkMessageHandlers;
using Welremex;
using Welremex.JSON;
using Welremex.Threading;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
using Logger = Welremex.Log;

namespace Scenes.ConnectionScreen
{
  public class ConnectionScreenLocalHost : MonoBehaviour
  {
    [SerializeField] private ConnectionScreenManager manager;

    private bool showedGettingConnection;
    private bool triedConnectingLocal;

    private bool triedPingSteam;
    private bool gotResultSteam;
    private bool steamWasSuccess;

    private gameserveritem_t foundServer;

    private HServerQuery query = HServerQuery.Invalid;

    public void DoUpdate()
    {
      if (!showedGettingConnection)
      {
        SetProgress("Finding server running on this computer...");
        showedGettingConnection = true;
      }
      else if (!triedConnectingLocal)
      {
        // On success, OnConnectionAccepted moves the manager out of state None, so the manager
        // stops calling DoUpdate and the Steam stages never run.
        if (ClientWrapper.InitializeAsLocal())
        {
          ConnectionScreenManager.OnConnectionAccepted();
        }
        triedConnectingLocal = true;
      }
      else if (!triedPingSteam)
      {

        int port = 27016;
        // If the file parses but has no usable ServerGamePort, the failed TryGetAs may have
        // overwritten port through its out parameter, so the default is set again.
        if (JSON.Deserialize("gamedata/savegames/server.json", out JSONNode serverSettings, false, true) &&
          !serverSettings.TryGetAs<int>("ServerGamePort", out port))
        {
          port = 27016;
        }

        query = SteamMatchmakingServers.PingServer(
          0x7F000001, //127.0.0.1
          (ushort)port,
          new ISteamMatchmakingPingResponse(
            delegate (gameserveritem_t server)
            {
              this.gotResultSteam = true;
              this.steamWasSuccess = true;
              this.foundServer = server;
              // Clearing the handle here keeps OnDisable from cancelling a query that has already
              // finished.
              this.query = HServerQuery.Invalid;
            },
            delegate ()
            {
              this.gotResultSteam = true;
              this.steamWasSuccess = false;
              this.query = HServerQuery.Invalid;
            }
        ));

        SetProgress("Trying to ping local steam server...");
        triedPingSteam = true;
      }
      else if (!gotResultSteam)
      {
        return;
      }
      else if (steamWasSuccess)
      {
        ConnectionScreenManager.SteamServerID = foundServer;
        // The manager state stays None, so from the next frame the manager calls the Steam helper
        // with this server.
        ConnectionScreenManager.connectionType = EConnectionType.Steam;
      }
      else
      {
        SetProgress("Failed to find steam/singleplayer server running on this computer.\nReloading to main menu in 5 seconds.");
        ThreadManager.InvokeOnMainThread(delegate ()
        {
          GameManager.ReloadToMainMenu();
        }, 5);
        // This state stops further DoUpdate calls and makes the manager ignore Escape, so the
        // reload is queued only once.
        ConnectionScreenManager.connectionState = EConnectionState.WaitingOnReloadToMenu;
      }
    }

    void SetProgress(string s)
    {
      manager.SetText(s);
    }

    private void OnDisable()
    {
      if (query != HServerQuery.Invalid)
      {
        SteamMatchmakingServers.CancelServerQuery(query);
        query = HServerQuery.Invalid;
      }
    }
  }
}
