// The client's dispatcher of the server's messages (ClientMessageType) to the client code that reads them.
using System.Collections.Generic;
using Client.ControlledMeshes;
using Client.FileTable;
using Client.Rendering;
using Client.Science;
using ColonySurvival.Client.Scenes;
using ColonySurvival.Client.UI.Ingame;
using General.Networking;
using Scenes.ConnectionScreen;
using Welremex;
using Welremex.AI.Areas;
using Welremex.UI.Localization;

namespace General.NetworkMessageHandlers
{
	/// <summary>
	/// The client's dispatcher: ClientWrapper.Update hands it each message from the server, on the main thread, and it
	/// gives the message to the client code that reads it (the message's first two bytes are its ClientMessageType).
	/// Messages for the player's body and controller and the first person interface wait until the game scene is up: the
	/// server sends the flight state and the stockpile as soon as the player connects, before the scene is loaded.
	/// </summary>
	public static class ClientMessageHandler
	{
		static readonly List<byte[]> waitingForIngame = new List<byte[]>();

		static bool IsIngameUp
		{
			get
			{
				return SceneManagerWrapper.GetStateGeneral() == SceneManagerWrapper.SceneStateGeneral.Ingame && PlayerBody.Exists;
			}
		}

		public static void Process(byte[] packet)
		{
			using (ByteReader reader = ByteReader.Get(packet, 0))
			{
				ClientMessageType type = reader.ReadClientMessageType();
				if (WaitsForIngame(type) && (waitingForIngame.Count > 0 || !IsIngameUp))
				{
					waitingForIngame.Add(packet);
					return;
				}
				try
				{
					Process(type, reader);
				}
				catch (System.Exception e)
				{
					Log.WriteException("Exception processing the server's {0} message:", e, type);
				}
			}
		}

		/// <summary>
		/// Called each frame by ClientWrapper.Update before the new messages: processes, in order, those that waited for the
		/// game scene once it is up.
		/// </summary>
		public static void ProcessWaiting()
		{
			if (waitingForIngame.Count == 0 || !IsIngameUp)
			{
				return;
			}
			byte[][] waiting = waitingForIngame.ToArray();
			waitingForIngame.Clear();
			for (int i = 0; i < waiting.Length; i++)
			{
				Process(waiting[i]);
			}
		}

		public static void Release()
		{
			waitingForIngame.Clear();
		}

		static bool WaitsForIngame(ClientMessageType type)
		{
			switch (type)
			{
				case ClientMessageType.AddRigidbodyForce:
				case ClientMessageType.ForceFlightState:
				case ClientMessageType.SetStockpile:
				case ClientMessageType.AudioFiles: // AudioManager hangs the ambient sound on the player's body
				case ClientMessageType.SetHealth: // the player's body keeps its health (sent as the player connects)
					return true;
				default:
					return false;
			}
		}

		static void Process(ClientMessageType type, ByteReader reader)
		{
			switch (type)
			{
				// connecting
				case ClientMessageType.ConnectionRefused:
					ConnectionScreenManager.OnRefused(reader);
					break;
				case ClientMessageType.RequestPassword:
					ConnectionScreenManager.RequestPassword();
					break;
				case ClientMessageType.Authorized:
					ConnectionScreenSteam.OnAuthorized();
					break;
				case ClientMessageType.FileTable:
					ConnectionScreenManager.ReceiveFileTable(reader);
					break;
				case ClientMessageType.CachedFile:
					FileTable.ReceiveFilePart(reader);
					break;
				case ClientMessageType.Disconnect:
					ClientWrapper.Disconnect();
					break;
				case ClientMessageType.HeartBeat:
					GameManager.ReceiveHeartbeat(reader);
					break;

				// the world's data, sent when the client asks for the world
				case ClientMessageType.ItemTypesTextureMapping:
					using (ByteReader mapping = reader.ReadCompressed())
					{
						WaterMaterial.Initialize(mapping);
						TerrainMaterial.Initialize(mapping);
					}
					break;
				case ClientMessageType.PerClientSettings:
					ServerProvidedSettings.Initialize(reader);
					break;
				case ClientMessageType.ItemTypesMapping:
					ItemTypes.Reset(); // each connection gets the server's types anew
					ItemTypes.ReadTypesMapping(reader);
					break;
				case ClientMessageType.ItemTypes:
					ItemTypes.ReadTypes(reader);
					break;
				case ClientMessageType.SendPlayerCraftables:
					Crafting.ReceiveRecipes(reader);
					break;
				case ClientMessageType.LimitsTankMapping:
					ToolActionManager.ParseCraftingInterfaceMapping(reader);
					break;
				case ClientMessageType.ResearchData:
					ScienceMessages.ReceiveResearchData(reader);
					break;
				case ClientMessageType.Banners:
					BannerRenderer.SetBanners(reader);
					break;
				case ClientMessageType.PlayerNames:
				case ClientMessageType.SetName:
					NetworkBody.ProcessNames(reader);
					break;
				case ClientMessageType.AudioFiles:
					AudioManager.Initialize(reader);
					break;
				case ClientMessageType.MeshedObjectTable:
					ControlledMeshes.ReceiveTable(reader);
					break;
				case ClientMessageType.NPCTypes:
					Client.NPCs.NPCType.ParseSettings(reader);
					break;
				case ClientMessageType.Translation:
					Locale.ReceiveLocaleFromServer(reader);
					break;

				// the world
				case ClientMessageType.ReceiveChunkAir:
				case ClientMessageType.ReceiveChunkUniform:
				case ClientMessageType.ReceiveChunkCompressed:
					ChunkManager.AddNetworkChunk(reader);
					break;
				case ClientMessageType.SetBlock:
					{
						Vector3Int position = new Vector3Int(reader.ReadVariableInt(), reader.ReadVariableInt(), reader.ReadVariableInt());
						ushort blockType = reader.ReadVariableUShort();
						if (Data.World != null)
						{
							Data.World.SetTypeAt(position, blockType);
						}
					}
					break;
				case ClientMessageType.BiomeData:
					AudioManager.SetBiomes(reader);
					break;
				case ClientMessageType.PlayAudioOneShot:
					AudioManager.Play(reader);
					break;
				case ClientMessageType.MeshedObject:
					ControlledMeshes.ReceiveUpdate(reader);
					break;
				case ClientMessageType.NPCUpdate:
					NPC.NPCManager.UpdatePosition(reader);
					break;
				case ClientMessageType.NPCPositionUpdate:
					NetworkBody.UpdateBytes(reader);
					break;
				case ClientMessageType.Indicator:
					NPCIndicator.Receive(reader);
					break;

				// the player
				case ClientMessageType.PlayerPositionOverride:
					World.ReceivePlayerPosition(reader);
					break;
				case ClientMessageType.AddRigidbodyForce:
					PlayerBody.AddForce(reader.ReadVector3Single());
					break;
				case ClientMessageType.ForceFlightState:
					PlayerController.AllowsFlight = reader.ReadBool();
					break;
				case ClientMessageType.SetHealth:
					ColonyStatusMessages.ReceiveHealth(reader);
					break;
				case ClientMessageType.SetInventory:
					Inventory.LoadFromBytes(reader);
					break;
				case ClientMessageType.SetStockpile:
					Stockpile.LoadFromBytes(reader);
					break;
				case ClientMessageType.SetStockpileGrabbing:
					Stockpile.SetGrabbingItems(reader);
					break;
				case ClientMessageType.Chat:
					ChatBox.Receive(reader);
					break;
				case ClientMessageType.Limits:
					PopupCraftingLimit.ReceiveLimits(reader);
					break;
				case ClientMessageType.PlayerResearchState:
					ScienceMessages.ReceivePlayerResearchState(reader);
					break;

				// the colony
				case ClientMessageType.FollowerCount:
					ColonyStatusMessages.ReceiveFollowerCount(reader);
					break;
				case ClientMessageType.LaborerCount:
					ColonyStatusMessages.ReceiveLaborerCount(reader);
					break;
				case ClientMessageType.BedCount:
					ColonyStatusMessages.ReceiveBedCount(reader);
					break;
				case ClientMessageType.FoodUse:
					ColonyStatusMessages.ReceiveFoodUse(reader);
					break;
				case ClientMessageType.AreaJobs:
					AreaTracker.ReceiveAreas(reader);
					break;
				case ClientMessageType.TryBlockChangeResult:
					GameAction.ReceiveResult(reader);
					break;
				default:
					Log.WriteWarning("Unknown message from the server: {0}", (ushort)type);
					break;
			}
		}
	}
}
