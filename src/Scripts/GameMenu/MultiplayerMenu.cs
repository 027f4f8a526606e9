/*
 * Drives the server browser. It issues a Steam matchmaking server-list request for the chosen
 * browse type and filters, and turns each server response into a ServerMenuItem row keyed by
 * network address, keeping the shown/hidden counters and the header in step as rows arrive.
 * Selecting a row fires three per-server queries (ping, players, rules), and their callbacks fill
 * the detail panel. Filters that Steam can apply restart the whole request, while the
 * compatibility filter is re-applied locally to rows already received. A new request is always
 * preceded by StopRefresh, which releases the old handle and cancels the selection queries.
 */
using System;
using Welremex;
using Welremex.Collections;
using Welremex.UI;
using Welremex.UI.Localization;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;

public class MultiplayerMenu : MonoBehaviour
{
    /// <summary>
    /// Template row, kept inactive and switched on only briefly while it is cloned, so that each
    /// clone starts active.
    /// </summary>
    [SerializeField]
    private ServerMenuItem ItemPrototype;
    [SerializeField]
    private RectTransform ItemContainer;
    [SerializeField]
    private Scrollbar ItemListScrollbar;
    [SerializeField]
    private Text ServerCountHeader;
    [SerializeField]
    private GameObject RefreshingListObject;

    [SerializeField]
    private Text selectedName;
    [SerializeField]
    private Text selectedPlayerCount;
    [SerializeField]
    private Text selectedPing;
    [SerializeField]
    private Text selectedAddress;
    [SerializeField]
    private Text selectedColonistCount;
    [SerializeField]
    private Text selectedPassworded;
    /// <summary>
    /// Template cloned once per mod rule into selectedModsParent; selectedPlayersPrototype plays
    /// the same role for player rows.
    /// </summary>
    [SerializeField]
    private Transform selectedModsPrototype;
    [SerializeField]
    private Transform selectedModsParent;
    [SerializeField]
    private Transform selectedPlayersPrototype;
    [SerializeField]
    private Transform selectedPlayersParent;

    /// <summary>
    /// Counts of rows currently passing and failing PassesFilter. ReceivedItem moves one row
    /// between them when its visibility flips, and only ActiveShown reaches the header.
    /// </summary>
    private int ActiveShown;
    private int ActiveHidden;
    /// <summary>
    /// Rows are keyed by server address, so a repeated response for the same server (a quick
    /// refresh or a ping answer) updates the existing row instead of adding a new one.
    /// </summary>
    private SortedList<servernetadr_t, ServerMenuItem> ActiveItems = new SortedList<servernetadr_t, ServerMenuItem>(30, null);
    private ServerMenuItem SelectedItem;
    /// <summary>
    /// Handles for the three detail queries on the selected server. HServerQuery.Invalid means no
    /// query is outstanding, and each completion or failure callback resets its handle.
    /// </summary>
    private HServerQuery SelectedPingQuery;
    /// <summary>
    /// Created once in RePingSelected and reused for every later selection.
    /// </summary>
    private ISteamMatchmakingPingResponse SelectedPingResponse;
    private HServerQuery SelectedPlayerQuery;
    private ISteamMatchmakingPlayersResponse SelectedPlayerResponse;
    private HServerQuery SelectedRulesQuery;
    private ISteamMatchmakingRulesResponse SelectedRulesResponse;

    /// <summary>
    /// Handle of the running server-list request; it is Invalid when none is running.
    /// </summary>
    private HServerListRequest MatchmakerRequest;
    /// <summary>
    /// Kept in a field while the request runs; StopRefresh drops it after releasing the request.
    /// </summary>
    private ISteamMatchmakingServerListResponse MatchmakerDelegates;
    /// <summary>
    /// Only showIncompatible starts false, so by default servers whose version is not connectable
    /// are hidden.
    /// </summary>
    private bool showIncompatible;
    private bool showFull = true;
    private bool showEmpty = true;
    private bool showModded = true;
    private bool showPassworded = true;

    private EBrowseType BrowseType;
    /// <summary>
    /// Null until a sort button is used; ReSortList does nothing while it is null.
    /// </summary>
    private Comparison<ServerMenuItem> ActiveSorter;
    public static MultiplayerMenu Instance;


    #region Unity

    private void Start()
    {
        // Static handle to the most recently started menu; it stays null until Start runs.
        Instance = this;
    }

    /// <summary>
    /// Each time the menu is shown, a fresh list is requested. Hiding it releases the request and
    /// cancels the selection queries.
    /// </summary>
    private void OnEnable()
    {
        this.StartRefresh();
    }

    private void OnDisable()
    {
        this.StopRefresh();
    }

    #endregion
    #region Server Actions

    public ServerMenuItem GetSelected()
    {
        return this.SelectedItem;
    }

    public void SetSelected(ServerMenuItem item)
    {
        // Without Steam no detail queries can run, so the selection is ignored and SelectedItem
        // stays unchanged.
        if (!SteamManager.IsSteam)
        {
            return;
        }
        this.SelectedItem = item;
        // The queries go out first, and then the panel shows the values already cached in the row.
        // A later ping answer refreshes the panel through ReceivedItem.
        this.RePingSelected();
        this.UpdateSelectedMenu();
    }

    private void RePingSelected()
    {
        // Removes the previous server's mod and player rows so that rows from the new queries are
        // not mixed with old ones.
        this.ClearSelected();
        // Queries still outstanding from a previous selection are cancelled so that their late
        // answers cannot add rows for the wrong server.
        if (this.SelectedPingQuery != HServerQuery.Invalid)
        {
            SteamMatchmakingServers.CancelServerQuery(this.SelectedPingQuery);
        }
        if (this.SelectedPlayerQuery != HServerQuery.Invalid)
        {
            SteamMatchmakingServers.CancelServerQuery(this.SelectedPlayerQuery);
        }
        if (this.SelectedRulesQuery != HServerQuery.Invalid)
        {
            SteamMatchmakingServers.CancelServerQuery(this.SelectedRulesQuery);
        }
        gameserveritem_t inner = SelectedItem.ServerItem.Inner;
        // Details are queried on the server's query port, not on its connection port.
        ushort queryPort = inner.m_NetAdr.GetQueryPort();
        uint iP = inner.m_NetAdr.GetIP();
        // The three response objects are created together, so a non-null ping response means all
        // three exist. For the player and rules responses, the failure and completion callbacks
        // are the same handler, so it runs however the query ends.
        if (this.SelectedPingResponse == null)
        {
            this.SelectedPingResponse = new ISteamMatchmakingPingResponse(this.PingResponded, this.PingFailed);
            this.SelectedPlayerResponse = new ISteamMatchmakingPlayersResponse(this.PlayerResponded, this.PlayerCompleted, this.PlayerCompleted);
            this.SelectedRulesResponse = new ISteamMatchmakingRulesResponse(this.RulesResponded, this.RulesCompleted, this.RulesCompleted);
        }
        SelectedPingQuery = SteamMatchmakingServers.PingServer(iP, queryPort, SelectedPingResponse);
        SelectedPlayerQuery = SteamMatchmakingServers.PlayerDetails(iP, queryPort, SelectedPlayerResponse);
        SelectedRulesQuery = SteamMatchmakingServers.ServerRules(iP, queryPort, SelectedRulesResponse);
    }

    private void UpdateSelectedMenu()
    {
        GameServerItem sel = this.SelectedItem.ServerItem;
        gameserveritem_t server = sel.Inner;

        // ServerName falls back to the connection address for servers that never answered; see
        // GameServerItem.
        this.selectedName.text = sel.ServerName;
        this.selectedPlayerCount.text = string.Format("{0} / {1}", server.m_nPlayers, server.m_nMaxPlayers);
        // The ping is only meaningful after a successful response; otherwise "???" is shown.
        this.selectedPing.text = server.m_bHadSuccessfulResponse ? server.m_nPing.ToString() : "???";
        this.selectedAddress.text = server.m_NetAdr.GetQueryAddressString();
        // Localization keys, which the next line translates.
        string passworded = server.m_bPassword ? "general.yes" : "general.no";
        this.selectedPassworded.text = Locale.GetTranslation(passworded);
    }

    /// <summary>
    /// Each browse setter restarts only when the type actually changes, so clicking the tab that is
    /// already active keeps the current list.
    /// </summary>
    public void SetInternet()
    {
        if (this.BrowseType != EBrowseType.Internet)
        {
            this.BrowseType = EBrowseType.Internet;
            this.StartRefresh();
        }
    }

    public void SetLAN()
    {
        if (this.BrowseType != EBrowseType.LAN)
        {
            this.BrowseType = EBrowseType.LAN;
            this.StartRefresh();
        }
    }

    public void SetHistory()
    {
        if (this.BrowseType != EBrowseType.History)
        {
            this.BrowseType = EBrowseType.History;
            this.StartRefresh();
        }
    }

    public void SetFriends()
    {
        if (this.BrowseType != EBrowseType.Friends)
        {
            this.BrowseType = EBrowseType.Friends;
            this.StartRefresh();
        }
    }

    /// <summary>
    /// Full, empty, passworded and modded become Steam server filters in StartRefresh, so changing
    /// any of them needs a new request. Full and empty are also checked again locally in
    /// PassesFilter.
    /// </summary>
    public void SetShowFull(bool state)
    {
        if (this.showFull != state)
        {
            this.showFull = state;
            this.StartRefresh();
        }
    }

    public void SetShowEmpty(bool state)
    {
        if (this.showEmpty != state)
        {
            this.showEmpty = state;
            this.StartRefresh();
        }
    }

    /// <summary>
    /// Compatibility is not a Steam filter, so toggling it only re-runs PassesFilter over the rows
    /// already received.
    /// </summary>
    public void SetShowIncompatible(bool state)
    {
        if (this.showIncompatible != state)
        {
            this.showIncompatible = state;
            this.RefreshWithFilters();
        }
    }

    public void SetShowPassworded(bool state)
    {
        if (this.showPassworded != state)
        {
            this.showPassworded = state;
            this.StartRefresh();
        }
    }

    public void SetShowModded(bool state)
    {
        if (this.showModded != state)
        {
            this.showModded = state;
            this.StartRefresh();
        }
    }

    /// <summary>
    /// Descending order is built by swapping the lambda's parameter names, which reverses every
    /// comparison without a second comparer.
    /// </summary>
    public void SetSortPing(bool ascending)
    {
        if (ascending)
        {
            ActiveSorter = (a, b) => a.ServerItem.Inner.m_nPing.CompareTo(b.ServerItem.Inner.m_nPing);
        }
        else
        {
            ActiveSorter = (b, a) => a.ServerItem.Inner.m_nPing.CompareTo(b.ServerItem.Inner.m_nPing);
        }
        this.ReSortList();
    }

    /// <summary>
    /// Ties on current players are broken by max players; for example, 3/10 sorts before 3/20 when
    /// ascending.
    /// </summary>
    public void SetSortPlayers(bool ascending)
    {
        if (ascending)
        {
            ActiveSorter = (a, b) =>
            {
                int result = a.ServerItem.Inner.m_nPlayers.CompareTo(b.ServerItem.Inner.m_nPlayers);
                if (result != 0)
                {
                    return result;
                }
                return a.ServerItem.Inner.m_nMaxPlayers.CompareTo(b.ServerItem.Inner.m_nMaxPlayers);
            };
        }
        else
        {
            ActiveSorter = (b, a) =>
            {
                int result = a.ServerItem.Inner.m_nPlayers.CompareTo(b.ServerItem.Inner.m_nPlayers);
                if (result != 0)
                {
                    return result;
                }
                return a.ServerItem.Inner.m_nMaxPlayers.CompareTo(b.ServerItem.Inner.m_nMaxPlayers);
            };
        }
        this.ReSortList();
    }

    /// <summary>
    /// Orders by the version decoded in GameServerItem.ServerVersion, not by the raw integer.
    /// </summary>
    public void SetSortVeresion(bool ascending)
    {
        if (ascending)
        {
            ActiveSorter = (a, b) => a.ServerItem.ServerVersion.CompareTo(b.ServerItem.ServerVersion);
        }
        else
        {
            ActiveSorter = (b, a) => a.ServerItem.ServerVersion.CompareTo(b.ServerItem.ServerVersion);
        }
        this.ReSortList();
    }

    public void SetSortName(bool ascending)
    {
        if (ascending)
        {
            ActiveSorter = (a, b) => a.ServerItem.ServerName.CompareTo(b.ServerItem.ServerName);
        }
        else
        {
            ActiveSorter = (b, a) => a.ServerItem.ServerName.CompareTo(b.ServerItem.ServerName);
        }
        this.ReSortList();
    }

    /// <summary>
    /// Re-queries the servers of the existing request without clearing rows. Answers flow through
    /// ReceivedItem and update the rows in place. Nothing happens if Steam is absent or no request
    /// exists.
    /// </summary>
    public void StartRefreshQuick()
    {
        if (SteamManager.IsSteam && this.MatchmakerRequest != HServerListRequest.Invalid)
        {
            this.RefreshingListObject.SetActive(true);
            SteamMatchmakingServers.RefreshQuery(this.MatchmakerRequest);
            if (this.SelectedItem != null)
            {
                this.RePingSelected();
            }
        }
    }

    public void StartRefresh()
    {
        // The old request is released before the rows are destroyed, so its remaining responses
        // are not added to the fresh list.
        this.StopRefresh();
        this.ResetList();
        // Resets the scrollbar position for the new list.
        this.ItemListScrollbar.value = 1f;
        if (!SteamManager.IsSteam)
        {
            return;
        }
        // Both the responded and the failed-to-respond callbacks go to OnServerListResponse, so
        // servers that did not answer still get a row, named by their address.
        MatchmakerDelegates = new ISteamMatchmakingServerListResponse(this.OnServerListResponse, this.OnServerListResponse, this.OnServerListRefreshComplete);
        switch (BrowseType)
        {
            case EBrowseType.Internet:
            case EBrowseType.Friends:
            case EBrowseType.History:
                {
                    var filters = new System.Collections.Generic.List<MatchMakingKeyValuePair_t>();
                    // Every non-LAN request is limited to this game directory. Each optional
                    // filter below is added only when its toggle is off, so with all toggles on
                    // there is exactly one filter.
                    filters.Add(new MatchMakingKeyValuePair_t() { m_szKey = "gamedir", m_szValue = "Colony Survival" });
                    if (!this.showPassworded)
                    {
                        filters.Add(new MatchMakingKeyValuePair_t() { m_szKey = "gametagsnor", m_szValue = "is_passworded" });
                    }
                    if (!this.showModded)
                    {
                        filters.Add(new MatchMakingKeyValuePair_t() { m_szKey = "gametagsnor", m_szValue = "is_modded" });
                    }
                    if (!this.showEmpty)
                    {
                        // hasplayers and notfull are given no value; the key alone enables the
                        // filter.
                        filters.Add(new MatchMakingKeyValuePair_t() { m_szKey = "hasplayers" });
                    }
                    if (!this.showFull)
                    {
                        filters.Add(new MatchMakingKeyValuePair_t() { m_szKey = "notfull" });
                    }

                    AppId_t appId = new AppId_t(366090);
                    MatchMakingKeyValuePair_t[] filtersArray = filters.ToArray();
                    uint countFilters = (uint)filtersArray.Length;
                    if (this.BrowseType == EBrowseType.Internet)
                    {
                        this.MatchmakerRequest = SteamMatchmakingServers.RequestInternetServerList(appId, filtersArray, countFilters, this.MatchmakerDelegates);
                    }
                    else if (this.BrowseType == EBrowseType.Friends)
                    {
                        this.MatchmakerRequest = SteamMatchmakingServers.RequestFriendsServerList(appId, filtersArray, countFilters, this.MatchmakerDelegates);
                    }
                    else if (this.BrowseType == EBrowseType.History)
                    {
                        this.MatchmakerRequest = SteamMatchmakingServers.RequestHistoryServerList(appId, filtersArray, countFilters, this.MatchmakerDelegates);
                    }
                }
                break;
            case EBrowseType.LAN:
                // The LAN request takes no filters, so only the local PassesFilter checks apply to
                // it.
                this.MatchmakerRequest = SteamMatchmakingServers.RequestLANServerList(new AppId_t(366090), this.MatchmakerDelegates);
                break;
            default:
                Log.WriteWarning("Unexpected browse type: {0}", this.BrowseType);
                break;
        }
        // The indicator is also shown when the default branch logged an unknown type and no
        // request was made.
        this.RefreshingListObject.SetActive(true);
    }

    /// <summary>
    /// Each handle is released or cancelled only when valid and is then set back to Invalid, so a
    /// second call in a row does nothing.
    /// </summary>
    public void StopRefresh()
    {
        if (SteamManager.IsSteam)
        {
            if (MatchmakerRequest != HServerListRequest.Invalid)
            {
                SteamMatchmakingServers.ReleaseRequest(MatchmakerRequest);
                MatchmakerRequest = HServerListRequest.Invalid;
                MatchmakerDelegates = null;
                // The refreshing indicator is hidden here only when a request was actually
                // released.
                RefreshingListObject.SetActive(false);
            }
            if (this.SelectedPingQuery != HServerQuery.Invalid)
            {
                SteamMatchmakingServers.CancelServerQuery(this.SelectedPingQuery);
                this.SelectedPingQuery = HServerQuery.Invalid;
            }
            if (this.SelectedPlayerQuery != HServerQuery.Invalid)
            {
                SteamMatchmakingServers.CancelServerQuery(this.SelectedPlayerQuery);
                this.SelectedPlayerQuery = HServerQuery.Invalid;
            }
            if (this.SelectedRulesQuery != HServerQuery.Invalid)
            {
                SteamMatchmakingServers.CancelServerQuery(this.SelectedRulesQuery);
                this.SelectedRulesQuery = HServerQuery.Invalid;
            }
        }
    }

    public void ConnectLocalServer()
    {
        GameManager.StartNetworking(Scenes.ConnectionScreen.EConnectionType.LocalHost);
    }

    /// <summary>
    /// The row is handed to the connection screen only when the server record has a nonzero Steam
    /// ID; otherwise the call does nothing.
    /// </summary>
    public void ConnectSelected()
    {
        if (this.SelectedItem != null)
        {
            gameserveritem_t item = this.SelectedItem.ServerItem.Inner;
            if ((item != null) && (item.m_steamID.m_SteamID != 0UL))
            {
                Scenes.ConnectionScreen.ConnectionScreenManager.SetSteamServer(this.SelectedItem.ServerItem.Inner);
                GameManager.StartNetworking(Scenes.ConnectionScreen.EConnectionType.Steam);
            }
        }
    }

    #endregion
    #region Filtering
    /// <summary>
    /// Sorts a copy of the rows and applies the order as sibling indices. The layout under
    /// ItemContainer then follows the sort, while ActiveItems stays keyed by address.
    /// </summary>
    private void ReSortList()
    {
        if (this.ActiveSorter == null)
        {
            return;
        }
        var list = this.ActiveItems.CloneValues();
        list.Sort(this.ActiveSorter);
        for (int i = 0; i < list.Count; i++)
        {
            list[i].transform.SetSiblingIndex(i);
        }
    }

    /// <summary>
    /// Recounts both counters from scratch over every row.
    /// </summary>
    private void RefreshWithFilters()
    {
        this.ActiveHidden = 0;
        this.ActiveShown = 0;
        for (int i = 0; i < this.ActiveItems.Count; i++)
        {
            ServerMenuItem item = this.ActiveItems.GetValueAtIndex(i);
            bool shown = this.PassesFilter(item.ServerItem);
            item.gameObject.SetActive(shown);
            if (shown)
            {
                this.ActiveShown++;
            }
            else
            {
                this.ActiveHidden++;
            }
        }
        this.UpdateServerCount();
    }

    private bool PassesFilter(GameServerItem item)
    {
        // While incompatible servers are shown, a server that never responded passes at once and
        // skips the full and empty checks.
        if (this.showIncompatible && !item.Inner.m_bHadSuccessfulResponse)
        {
            return true;
        }
        if (!this.showFull && item.Inner.m_nPlayers >= item.Inner.m_nMaxPlayers)
        {
            return false;
        }
        if (!this.showEmpty && item.Inner.m_nPlayers == 0)
        {
            return false;
        }
        // This check runs last, so full and empty servers are rejected before the version is
        // checked.
        if (!this.showIncompatible && !VersionTrackerClient.IsConnectable(item.ServerVersion))
        {
            return false;
        }
        return true;
    }

    #endregion
    #region Responses
    /// <summary>
    /// Destroys every row and clears the selection and the detail texts. The counters are zeroed,
    /// so the header reads 0/0 until responses arrive.
    /// </summary>
    private void ResetList()
    {
        this.SelectedItem = null;
        this.selectedName.text = null;
        this.selectedPlayerCount.text = null;
        this.selectedPing.text = null;
        this.selectedAddress.text = null;
        this.selectedColonistCount.text = null;
        this.selectedPassworded.text = null;
        this.ClearSelected();
        for (int i = 0; i < this.ActiveItems.Count; i++)
        {
            UnityEngine.Object.Destroy(this.ActiveItems.GetValueAtIndex(i).gameObject);
        }
        this.ActiveItems.Clear();
        this.ActiveHidden = 0;
        this.ActiveShown = 0;
        this.UpdateServerCount();
    }

    private void ClearSelected()
    {
        // Unity defers Destroy to the end of the frame, so the child count and indices stay stable
        // during these loops. Only active children are destroyed; inactive ones are kept.
        for (int i = 0; i < this.selectedModsParent.childCount; i++)
        {
            GameObject go = this.selectedModsParent.GetChild(i).gameObject;
            if (go.activeSelf)
            {
                Destroy(go);
            }
        }
        for (int i = 0; i < this.selectedPlayersParent.childCount; i++)
        {
            GameObject go = this.selectedPlayersParent.GetChild(i).gameObject;
            if (go.activeSelf)
            {
                Destroy(go);
            }
        }
        this.selectedColonistCount.text = null;
    }

    /// <summary>
    /// Sorting waits until the whole list has arrived, so until then rows appear in arrival order.
    /// </summary>
    private void OnServerListRefreshComplete(HServerListRequest request, EMatchMakingServerResponse response)
    {
        this.ReSortList();
        this.RefreshingListObject.SetActive(false);
    }

    private void OnServerListResponse(HServerListRequest request, int index)
    {
        this.ReceivedItem(SteamMatchmakingServers.GetServerDetails(request, index));
    }

    /// <summary>
    /// Creates or updates the row for a server address and keeps the counters consistent. For
    /// example, a row that was hidden and now passes gives ActiveShown +1 and ActiveHidden -1,
    /// while a new row that fails only raises ActiveHidden.
    /// </summary>
    private void ReceivedItem(gameserveritem_t item)
    {
        var newItem = new GameServerItem(item);
        ServerMenuItem menuItem;
        bool activeBefore;
        bool preExists;
        if (!this.ActiveItems.TryGetValue(item.m_NetAdr, out menuItem))
        {
            activeBefore = false;
            preExists = false;
            // Instantiate copies the template's active state, so the template is switched on for
            // the clone and off again afterwards.
            this.ItemPrototype.gameObject.SetActive(true);
            menuItem = UnityEngine.Object.Instantiate(this.ItemPrototype, this.ItemContainer);
            this.ActiveItems.Add(item.m_NetAdr, menuItem);
            this.ItemPrototype.gameObject.SetActive(false);
        }
        else
        {
            activeBefore = menuItem.gameObject.activeSelf;
            preExists = true;
        }
        menuItem.SetData(newItem);
        bool shown = this.PassesFilter(newItem);
        menuItem.gameObject.SetActive(shown);
        if (preExists)
        {
            if (shown != activeBefore)
            {
                if (shown)
                {
                    this.ActiveShown++;
                    this.ActiveHidden--;
                }
                else
                {
                    this.ActiveShown--;
                    this.ActiveHidden++;
                }
            }
        }
        else if (shown)
        {
            this.ActiveShown++;
        }
        else
        {
            this.ActiveHidden++;
        }
        this.UpdateServerCount();
        // When the update is for the selected server, as with a ping answer, the detail panel is
        // refreshed too.
        if (menuItem == this.SelectedItem)
        {
            this.UpdateSelectedMenu();
        }
    }

    /// <summary>
    /// The header is the translated label followed by shown rows over total rows; for example,
    /// "(12/40)" means 28 rows are hidden.
    /// </summary>
    private void UpdateServerCount()
    {
        this.ServerCountHeader.text = string.Format("{0} ({1}/{2})",
            Locale.GetTranslation("multiplayermenu.servers"),
            ActiveShown, ActiveItems.Count
            );
    }

    // rest of the callbacks from steam

    private enum EBrowseType
    {
        Internet,
        LAN,
        Friends,
        History
    }

    /// <summary>
    /// Wraps the raw Steam record with fields read once at construction. A server without a
    /// successful response gets its connection address as its name, empty tags and IsModded false.
    /// </summary>
    public struct GameServerItem
    {
        public gameserveritem_t Inner;
        public string ServerName;
        public string GameTags;
        public bool IsModded;

        public GameServerItem(gameserveritem_t inner)
        {
            this.Inner = inner;
            if (inner.m_bHadSuccessfulResponse)
            {
                this.ServerName = inner.GetServerName();
                this.GameTags = inner.GetGameTags();
                this.IsModded = this.GameTags.Contains("is_modded");
            }
            else
            {
                this.ServerName = inner.m_NetAdr.GetConnectionAddressString();
                this.GameTags = string.Empty;
                this.IsModded = false;
            }
        }

        public VersionTracker.Version ServerVersion
        {
            get
            {
                int version = this.Inner.m_nServerVersion;
                // Values above 600000 are split from the right into 3, 2, 2 and 2 decimal digits.
                // For example, 1020030 gives v[3]=30, then 1020 gives v[2]=20, then 10 gives
                // v[1]=10, then 0 gives v[0]=0, which is 0.10.20.30. Exactly 600 maps to 0.6.0
                // with -1 as the last part, and any other value to 0.0.0 with -1.
                if (version > 600000)
                {
                    VersionTracker.Version v = new VersionTracker.Version();
                    v[3] = version % 1000;
                    version /= 1000;
                    v[2] = version % 100;
                    version /= 100;
                    v[1] = version % 100;
                    version /= 100;
                    v[0] = version % 100;
                    return v;
                }
                else if (version == 600)
                {
                    return new VersionTracker.Version(0, 6, 0, -1);
                }
                else
                {
                    return new VersionTracker.Version(0, 0, 0, -1);
                }
            }
        }
    }

    #endregion
    #region Selection Responses
    /// <summary>
    /// The ping answer carries a full server record, so it goes through ReceivedItem to refresh the
    /// row, and the panel too when the row is the selected one, before the handle is cleared.
    /// </summary>
    private void PingResponded(gameserveritem_t item)
    {
        this.ReceivedItem(item);
        this.SelectedPingQuery = HServerQuery.Invalid;
    }

    private void PingFailed()
    {
        this.SelectedPingQuery = HServerQuery.Invalid;
    }

    /// <summary>
    /// Adds one row per player from the template, with name, score and time in children 0 to 2. The
    /// time starts from its largest nonzero unit; for example, 3725 seconds gives 1h 2m 5s and 45
    /// seconds gives 45s.
    /// </summary>
    private void PlayerResponded(string playerName, int score, float timePlayed)
    {
        this.selectedPlayersPrototype.gameObject.SetActive(true);
        Transform player = UnityEngine.Object.Instantiate(this.selectedPlayersPrototype, this.selectedPlayersParent);
        player.GetChild(0).GetComponent<Text>().text = playerName;
        player.GetChild(1).GetComponent<Text>().text = score.ToString();
        TimeSpan timeSpan = TimeSpan.FromSeconds(timePlayed);
        string timePlayedPretty;
        if (timeSpan.Days > 0)
        {
            timePlayedPretty = string.Format("{0}d {1}h {2}m {3}s", timeSpan.Days, timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds);
        }
        else if (timeSpan.Hours > 0)
        {
            timePlayedPretty = string.Format("{0}h {1}m {2}s", timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds);
        }
        else if (timeSpan.Minutes > 0)
        {
            timePlayedPretty = string.Format("{0}m {1}s", timeSpan.Minutes, timeSpan.Seconds);
        }
        else
        {
            timePlayedPretty = string.Format("{0}s", timeSpan.Seconds);
        }
        player.GetChild(2).GetComponent<Text>().text = timePlayedPretty;
        this.selectedPlayersPrototype.gameObject.SetActive(false);
    }

    private void PlayerCompleted()
    {
        // This runs on completion or failure. A child count of one means no player row exists
        // besides the single kept child, so one None row is added.
        if (this.selectedPlayersParent.childCount == 1)
        {
            this.selectedPlayersPrototype.gameObject.SetActive(true);
            Transform player = UnityEngine.Object.Instantiate(this.selectedPlayersPrototype, this.selectedPlayersParent);
            player.GetChild(0).GetComponent<Text>().text = Locale.GetTranslation("general.none");
            this.selectedPlayersPrototype.gameObject.SetActive(false);
        }
        this.SelectedPlayerQuery = HServerQuery.Invalid;
    }

    /// <summary>
    /// A mod rule has its prefix stripped to give the mod name, with the rule's value in the second
    /// column. The colonist count rule fills its text, and any other rule is only logged.
    /// </summary>
    private void RulesResponded(string rule, string value)
    {
        if (rule.StartsWith("_MOD:"))
        {
            this.selectedModsPrototype.gameObject.SetActive(true);
            Transform mod = UnityEngine.Object.Instantiate(this.selectedModsPrototype, this.selectedModsParent);
            mod.GetChild(0).GetComponent<Text>().text = rule.Substring("_MOD:".Length);
            mod.GetChild(1).GetComponent<Text>().text = value;
            this.selectedModsPrototype.gameObject.SetActive(false);
        }
        else if (rule.StartsWith("_COLONISTCOUNT"))
        {
            this.selectedColonistCount.text = value;
        }
        else
        {
            Log.Write("Received unexpected rule: {0} -> {1}", rule, value);
        }
    }

    private void RulesCompleted()
    {
        // Same placeholder logic as PlayerCompleted, applied to mod rows.
        if (this.selectedModsParent.childCount == 1)
        {
            this.selectedModsPrototype.gameObject.SetActive(true);
            Transform mod = UnityEngine.Object.Instantiate(this.selectedModsPrototype, this.selectedModsParent);
            mod.GetChild(0).GetComponent<Text>().text = Locale.GetTranslation("general.none");
            this.selectedModsPrototype.gameObject.SetActive(false);
        }
        this.SelectedRulesQuery = HServerQuery.Invalid;
    }
    #endregion
}
