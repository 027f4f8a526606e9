/*
 * Shows bodies for network IDs built from compact position records; each eases through its own
 * BodyInterpolator and plays a walk or idle animation. UpdateBytes feeds in samples and creates a
 * body the first time an ID appears. AllExtraPolate runs every frame to move and animate the
 * bodies and drops any whose samples stop. Names arrive separately and are attached once a
 * matching body updates.
 */
using System;
using System.Collections.Generic;
using Client;
using Client.NPCs;
using ColonySurvival.Client;
using Welremex;
using UnityEngine;

public class NetworkBody
{
	private static List<NetworkBody> BodyCollection = new List<NetworkBody>();

	private static Dictionary<NetworkID, string> Names = new Dictionary<NetworkID, string>();

	private readonly GameObject usedBody;

	private readonly MeshFilter usedFilter;

	private readonly NetworkID usedID;

	private bool hasName;

	private BodyInterpolator interpolator = new BodyInterpolator(0.16f);

	private AnimationManager.Animator animator;

	private NetworkBody(NPCType npcType, Vector3 position, NetworkID id, Quaternion rotation)
	{
		NPC.NPCBody.Statics.Check();
		this.usedBody = NPC.NPCBody.Statics.GetNewBody();
		NPCMaterial.Get(npcType, usedBody.GetComponent<MeshRenderer>());
		this.usedID = id;
		this.usedFilter = this.usedBody.GetComponent<MeshFilter>();
		this.usedBody.transform.position = FloatingOrigin.RealToFake(position);
		this.usedBody.transform.rotation = rotation;
		this.animator.IsZombie = false;
		this.interpolator.AddUpdate(position, rotation);
	}

	public static void AllExtraPolate()
	{
		int i = 0;
		double timeNow = Welremex.Time.SecondsSinceStartDoubleThisFrame;
		float deltaTime = UnityEngine.Time.deltaTime;
		// The index advances only when nothing is removed, since RemoveAt shifts the next body
		// into slot i. With updateTime 0.16, a percent of 5 means about 0.8 s without a sample.
		while (i < NetworkBody.BodyCollection.Count)
		{
			NetworkBody networkBody = NetworkBody.BodyCollection[i];
			float percent = networkBody.interpolator.ApplyInterpolation(timeNow, networkBody.usedBody.transform);
			networkBody.animator.Update(deltaTime);
			networkBody.usedFilter.sharedMesh = networkBody.animator.GetMesh();
			if (percent >= 5f)
			{
				UnityEngine.Object.Destroy(networkBody.usedBody);
				NetworkBody.BodyCollection.RemoveAt(i);
			}
			else
			{
				i++;
			}
		}
	}

	public static void ProcessNames(ByteReader b)
	{
		// Reads ID and name pairs until the buffer ends; a repeated ID overwrites its name.
		while (!b.AtEnd)
		{
			NetworkBody.AddName(new NetworkID(b), b.ReadString(false));
		}
	}

	public static void AddName(NetworkID id, string name)
	{
		NetworkBody.Names[id] = name;
	}

	public static void Clear()
	{
		// Only the bodies are destroyed; known names are kept.
		foreach (NetworkBody networkBody in NetworkBody.BodyCollection)
		{
			UnityEngine.Object.Destroy(networkBody.usedBody);
		}
		NetworkBody.BodyCollection.Clear();
	}

	public static void UpdateBytes(ByteReader data)
	{
		// Record layout: u16 type, three floats of position, a yaw angle in degrees, then the
		// network ID. The position is raised by 0.2.
		NPCType type = new NPCType(data.ReadU16());
		if (!NPCType.IsReceived(type))
		{
			NPCType.RequestTypes();
			return;
		}
		Vector3 position = data.ReadVector3Single();
		position.y += 0.2f;
		Quaternion rotation = Quaternion.Euler(0f, data.ReadF32(), 0f);
		NetworkID networkID = new NetworkID(data);
		// Searches linearly by ID. A match records the sample and returns; otherwise a new body is
		// created from the sample.
		for (int i = 0; i < NetworkBody.BodyCollection.Count; i++)
		{
			NetworkBody networkBody = NetworkBody.BodyCollection[i];
			if (networkBody.usedID.Equals(networkID))
			{
				if (!networkBody.hasName && NetworkBody.Names.ContainsKey(networkID))
				{
					networkBody.hasName = true;
					NetworkBodyName.AttachTo(networkBody.usedBody, NetworkBody.Names[networkID]);
				}
				networkBody.interpolator.AddUpdate(position, rotation);
				// Movement of more than 0.01 between the last two samples counts as walking.
				if (networkBody.interpolator.LastDifferenceMagnitude > 0.01f)
				{
					networkBody.animator.DesiredState = AnimationManager.Animator.AnimationState.Walking;
				}
				else
				{
					networkBody.animator.DesiredState = AnimationManager.Animator.AnimationState.Idle;
				}
				return;
			}
		}
		NetworkBody.BodyCollection.Add(new NetworkBody(type, position, networkID, rotation));
	}
}
