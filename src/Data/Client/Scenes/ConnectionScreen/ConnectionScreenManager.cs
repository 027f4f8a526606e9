/*
 * Drives the connection screen as a state machine kept in static fields, so network handlers and
 * the per-mode helpers can move it forward without holding a reference. Each Update acts on
 * connectionState. In None it hands the frame to the local-host, singleplayer or Steam helper
 * chosen by connectionType. Later states request the file table, show loading progress, send the
 * follow-up requests once loading is done, and finally fire the mod callbacks. The static entry
 * points that call SetText go through Instance, which Awake sets. Most waiting states call
 * CheckTimeout, which switches to TriggerTimeOut after Timeout seconds without a RestartTimeout.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Client.FileTable;
using General.Networking;
using General.NetworkMessageHandlers;
using Welremex;
using Welremex.AI.Areas;
using Welremex.Threading;
using Welremex.Tools;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
using Logger = Welremex.Log;

namespace Scenes.ConnectionScreen
{
  /// <summary>
  /// Main controls for the connection screen, handles loading the file table, sending request messages, and notifying the user what is going on
  /// </summary>
  public class ConnectionScreenManager : MonoBehaviour
  {
    [SerializeField] private List<Text> texts;
    [SerializeField] private ConnectionScreenLocalHost connectionLocal;
    [SerializeField] private ConnectionScreenSingleplayer connectionSingle;
    [SerializeField] private ConnectionScreenSteam connectionSteam;
    [SerializeField] private InputField passwordField;
    private static ConnectionScreenManager Instance;

    public static EConnectionState connectionState = EConnectionState.None;

    public static EConnectionType connectionType = EConnectionType.None;

    public static gameserveritem_t SteamServerID;

    /// <summary>
    /// CheckTimeout reads this stopwatch. RestartTimeout replaces it each time the connection makes
    /// progress.
    /// </summary>
    public static Stopwatch TimeoutStart;
    /// <summary>
    /// Measured in seconds and compared against the stopwatch's elapsed seconds.
    /// </summary>
    public static double Timeout = 60;

    /// <summary>
    /// These feed the download line while the file table fills. SetConnection resets both to zero.
    /// </summary>
    public static int TotalPackets;
    public static int ReceivedPackets;

    private void Awake()
    {
      Instance = this;
    }

    void Update()
    {
      // Once a reload is queued, Escape is ignored so a second reload is not scheduled.
      if (Input.GetKeyDown(KeyCode.Escape) && connectionState != EConnectionState.WaitingOnReloadToMenu)
      {
        connectionState = EConnectionState.TriggerReload;
      }

      switch (connectionState)
      {
        case EConnectionState.None:
          switch (connectionType)
          {
            case EConnectionType.LocalHost:
              connectionLocal.DoUpdate();
              break;
            case EConnectionType.Singleplayer:
              connectionSingle.DoUpdate();
              break;
            case EConnectionType.Steam:
              connectionSteam.DoUpdate();
              break;
            default:
              break;
          }
          // This runs every frame in None, so a helper that waits on a callback is bounded by the
          // same timeout.
          CheckTimeout();
          break;
        case EConnectionState.TriggerReload:
          // Clears the stored Steam server and the queued server before returning to the menu.
          SteamServerID = null;
          GameManager.QueuedServerIP = null;
          GameManager.QueuedServerID = 0;
          ThreadManager.InvokeOnMainThread(GameManager.ReloadToMainMenu, 0.1);
          passwordField.gameObject.SetActive(false);
          connectionState = EConnectionState.WaitingOnReloadToMenu;
          break;

        case EConnectionState.TriggerTimeOut:
          SteamServerID = null;
          GameManager.QueuedServerIP = null;
          GameManager.QueuedServerID = 0;
          ThreadManager.InvokeOnMainThread(GameManager.ReloadToMainMenu, 5);
          for (int i = 0; i < texts.Count; i++)
          {
            SetText(null, i);
          }
          SetText(string.Format("Connecting timed out after {0} seconds of inactivity.\nReturning to main menu in 5 seconds.", Timeout));
          passwordField.gameObject.SetActive(false);
          connectionState = EConnectionState.WaitingOnReloadToMenu;
          break;
        case EConnectionState.WaitingOnReloadToMenu:
          break;

        case EConnectionState.WaitingForPasswordInput:
          // No timeout check runs while the user types; SetPassword moves on and restarts the
          // clock.
          break;
        case EConnectionState.SentPassword:
          CheckTimeout();
          break;

        case EConnectionState.ConnectionAccepted:
          // The state is advanced before the request is sent, so next frame only the timeout is
          // watched until ReceiveFileTable switches to FillingFileTable.
          connectionState = EConnectionState.RequestedFileTable;
          ToolJobs.Reset();
          using (ByteBuilder msg = ByteBuilder.Get())
          {
            msg.Write(ServerMessageType.RequestFileTable);
            ClientWrapper.Send(msg.ToArray(), NetworkMessageReliability.Reliable);
          }
          SetText("Requested file table, waiting for response");
          CheckTimeout();
          break;
        case EConnectionState.RequestedFileTable:
          CheckTimeout();
          break;

        case EConnectionState.FillingFileTable:
          if (FileTable.IsDone)
          {
            SetText("Requesting world to load...");
            SetText(null, 1);
            SetText(null, 2);
            OnConnectionComplete();
          }
          else
          {
            // Example: TotalToLoad 120 and Completed 20 show "Loading 100 files from cache...".
            SetText(string.Format("Loading {0} files from cache...", FileTable.TotalToLoad - FileTable.Completed), 1);
            // This guard avoids dividing by zero before any packet total is known. Example: 30 of
            // 120 packets gives 0.25, shown with P1 as 25.0 percent.
            if (TotalPackets > 0)
            {
              SetText(string.Format("Downloaded {0}/{1} packets ({2:P1})", ReceivedPackets, TotalPackets, ((float)ReceivedPackets) / TotalPackets), 2);
            }
            else
            {
              SetText(null, 2);
            }
            CheckTimeout();
          }
          break;
        case EConnectionState.FinalFrame:
          // Moving to Done first means the mod callbacks fire exactly once.
          connectionState = EConnectionState.Done;
          ModLoader.TriggerCallbacks(ModLoader.EModCallbackType.OnConnectionScreenDone);
          break;
        case EConnectionState.Done:
          break;
      }
    }

    public void SetText(string text, int index = 0)
    {
      if (index == 0)
      {
        Logger.Write(text);
      }
      texts[index].text = text;
    }

    public void SetPassword(string text)
    {
      using (ByteBuilder builder = ByteBuilder.Get())
      {
        builder.Write(ServerMessageType.PasswordClient);
        builder.Write(text);
        ClientWrapper.Send(builder.ToArray(), NetworkMessageReliability.Reliable);
      }
      connectionState = EConnectionState.SentPassword;
      RestartTimeout();
      passwordField.gameObject.SetActive(false);
    }

    /// <summary>
    /// Called with the server's file table message. It restarts the timeout and hands the reader to
    /// FileTable, whose IsDone the FillingFileTable state polls.
    /// </summary>
    public static void ReceiveFileTable(ByteReader reader)
    {
      RestartTimeout();
      Instance.SetText("Received file table, loading...");
      ConnectionScreenManager.connectionState = EConnectionState.FillingFileTable;
      FileTable.ReInitialize(reader);
    }

    /// <summary>
    /// Resets state and packet counters for a new attempt; the chosen type decides which helper
    /// None delegates to.
    /// </summary>
    public static void SetConnection(EConnectionType type)
    {
      connectionType = type;
      connectionState = EConnectionState.None;
      ReceivedPackets = 0;
      TotalPackets = 0;
    }

    public static void SetSteamServer(gameserveritem_t item)
    {
      SteamServerID = item;
    }

    public static void RestartTimeout()
    {
      TimeoutStart = Stopwatch.StartNew();
    }

    public static void OnConnectionAccepted()
    {
      connectionState = EConnectionState.ConnectionAccepted;
      Instance.SetText("Connection is set up...");
      RestartTimeout();
    }

    public static void RequestPassword()
    {
      connectionState = EConnectionState.WaitingForPasswordInput;
      Instance.SetText("Password required");
      Instance.passwordField.gameObject.SetActive(true);
    }

    /// <summary>
    /// Runs once the file table is done. It sends ReadyForData with the draw distance, asks the
    /// stock, inventory and area systems for data, sends the request messages, and sends the Steam
    /// name when on Steam. Setting FinalFrame leaves the mod callbacks to the next Update.
    /// </summary>
    public static void OnConnectionComplete()
    {
      using (ByteBuilder builder = ByteBuilder.Get())
      {
        builder.Write(ServerMessageType.ReadyForData);
        builder.Write(SavedVariables.Get.DrawDistance);
        ClientWrapper.Send(builder.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
      }

      Stockpile.RequestServer();
      Inventory.RequestServer();
      AreaTracker.RequestUpdate();

      using (ByteBuilder builder = ByteBuilder.Get())
      {
        builder.Write(ServerMessageType.RequestPickup);
        ClientWrapper.Send(builder.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
        // One builder is reused; Reset between writes keeps each message holding only its own
        // type.
        builder.Reset();

        builder.Write(ServerMessageType.RequestTorchState);
        ClientWrapper.Send(builder.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
        builder.Reset();

        builder.Write(ServerMessageType.RequestAutoResearch);
        ClientWrapper.Send(builder.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
        builder.Reset();

        builder.Write(ServerMessageType.RequestAutoSurvival);
        ClientWrapper.Send(builder.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
      }

      if (SteamManager.IsSteam)
      {
        SteamManager.SendName();
      }

      connectionState = EConnectionState.FinalFrame;
    }

    public static void OnRefused(ByteReader r)
    {
      // The reason arrives as an unsigned 16-bit value and is cast to the enum; values outside the
      // listed cases show "unknown reason".
      OnRefused((ConnectionRefusalReason)r.ReadU16());
    }

    public static void OnRefused(ConnectionRefusalReason reason)
    {
      // Skipped when there is no screen instance or a reload is already queued, so a refusal after
      // a timeout or Escape does not schedule a second reload.
      if (Instance != null && connectionState != EConnectionState.WaitingOnReloadToMenu)
      {
        connectionState = EConnectionState.WaitingOnReloadToMenu;
        string reasonString;
        switch (reason)
        {
          case ConnectionRefusalReason.MaxPlayerCount:
            reasonString = "server is full";
            break;
          case ConnectionRefusalReason.BlackListed:
            reasonString = "you are blacklisted";
            break;
          case ConnectionRefusalReason.NotOnWhiteList:
            reasonString = "your are not whitelisted";
            break;
          case ConnectionRefusalReason.VersionMismatchFromClient:
            reasonString = "version mismatch according to the client";
            break;
          case ConnectionRefusalReason.Incompatible:
            reasonString = "server had an unexpect error";
            break;
          case ConnectionRefusalReason.VersionMismatchFromServer:
            reasonString = "version mismatch according to the server";
            break;
          case ConnectionRefusalReason.InvalidTicket:
            reasonString = "steam ticket was invalid";
            break;
          case ConnectionRefusalReason.InvalidPassword:
            reasonString = "password was invalid";
            break;
          default:
            reasonString = "unknown reason";
            break;
        }
        Instance.SetText(string.Format("Connection refused, {0}.\nReturning to main menu in 5 seconds.", reasonString));

        ThreadManager.InvokeOnMainThread(delegate ()
        {
          GameManager.ReloadToMainMenu();
        }, 5);
      }
    }

    static void CheckTimeout()
    {
      if (TimeoutStart.Elapsed.TotalSeconds > Timeout)
      {
        connectionState = EConnectionState.TriggerTimeOut;
      }
    }
  }
}
