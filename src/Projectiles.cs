/*
 * Simulates projectiles on the client. New builds a physics object with the mesh and collider for
 * its ProjectileType, launches it with the given velocity, and tracks its transform. Each frame,
 * Update destroys it on solid or unknown terrain and turns it to face along its velocity. Hitting
 * an object named "NPCID:<n>" reports the hit to the server and sticks the projectile to that
 * NPC's body. Tracked transforms are moved on origin shifts, and the shared meshes and parent are
 * reset when the main menu loads.
 */
using UnityEngine;
using System.Collections.Generic;
using Welremex;
using General;
using General.Networking;
using NPC;
using static ModLoader;
using Vector3Int = Welremex.Vector3Int;
using Time = UnityEngine.Time;

[ModManager]
public class Projectile : MonoBehaviour
{
    ProjectileType projectileType;
    Transform _transform;
    Rigidbody _rigidbody;
    bool isDestroyed;
    /// <summary>
    /// Free-flying projectiles that must be moved when the floating origin shifts. Stuck or
    /// destroyed ones are removed, and OnShift also drops entries that have become null.
    /// </summary>
    static List<Transform> transformsToMove = new List<Transform>();
    static Transform projectileParent;
    static Mesh meshArrow, meshCrossbowBolt, meshSlingBullet, meshLeadBullet;
    static Material meshMaterial;

    void Update()
    {
        bool isTerrain;
        // A failed solidity lookup, for example at an unknown voxel, is handled the same as
        // hitting terrain.
        if (
            !Data.World.TryIsSolid(new Vector3Int(FloatingOrigin.FakeToReal(_transform.localPosition)), out isTerrain)
            || isTerrain
        )
            OnHitTerrain(this);
        Vector3 velocity = _rigidbody.velocity;
        if (velocity != Vector3.zero)
            _transform.localRotation = Quaternion.LookRotation(velocity, Vector3.up);
    }

    void OnCollisionEnter(Collision collision)
    {
        // Stops a second collision from reporting the same projectile again.
        if (isDestroyed)
            return;
        string name = collision.gameObject.name;
        if(name.StartsWith("NPCID:"))
        {
            // Strips the six-character "NPCID:" prefix and parses the rest: "NPCID:42" gives 42.
            NPCIdentifier ID = (NPCIdentifier)int.Parse(name.Remove(0, 6));
            isDestroyed = true;
            transformsToMove.Remove(_transform);
            // Pulls the projectile back along its impact by 0.3 of one fixed step of relative
            // velocity, so it sits at the surface rather than deep inside.
            _transform.localPosition += collision.relativeVelocity * Time.fixedDeltaTime * -0.3f;
            using (ByteBuilder b = ByteBuilder.Get())
            {
                // The message holds a type code, the projectile type as one byte and the NPC's ID,
                // and is sent reliably.
                b.Write((ServerMessageType)(ushort)40);
                b.Write((byte)projectileType);
                b.Write(ID.ID);
                ClientWrapper.Send(b.ToArray(), NetworkMessageReliability.ReliableWithBuffering);
            }
            try
            {
                NPCBody body = ID.GetNPC().body;
                if (body.ChildsToMoveOnRagdoll == null)
                    body.ChildsToMoveOnRagdoll = new List<Transform>();
                // Registered so that it follows the body when the NPC ragdolls. Reparenting keeps
                // its world position.
                body.ChildsToMoveOnRagdoll.Add(_transform);
                _transform.SetParent(body.GetTransform(), true);
                Destroy(gameObject.GetComponent<Rigidbody>());
                Destroy(gameObject.GetComponent<BoxCollider>());
                // Removing the physics parts and this component leaves a static mesh attached to
                // the NPC, with no further updates or collisions.
                Destroy(gameObject.GetComponent<Projectile>());
            }
            catch (System.Exception e)
            {
                Log.WriteException("Exception in handling projectile-sticking:", e);
                // If the NPC or its body can't be reached, the projectile is simply removed.
                Destroy(gameObject);
            }
        }
    }

    public static void New(ProjectileType type, Vector3 start, Vector3 forceDir)
    {
        // The meshes, material and parent are loaded together. Clear nulls meshArrow to force a
        // full reload.
        if (meshArrow == null)
        {
            Rendering.TryGetMesh(ItemTypes.IndexLookup.GetIndex("projectile_arrow"), out meshArrow);
            Rendering.TryGetMesh(ItemTypes.IndexLookup.GetIndex("projectile_crossbowbolt"), out meshCrossbowBolt);
            Rendering.TryGetMesh(ItemTypes.IndexLookup.GetIndex("projectile_slingbullet"), out meshSlingBullet);
            Rendering.TryGetMesh(ItemTypes.IndexLookup.GetIndex("projectile_leadbullet"), out meshLeadBullet);
            meshMaterial = WorldRenderer.GetMeshMaterial(false, false);
            projectileParent = new GameObject("projectileparent").transform;
        }
        GameObject projectile = new GameObject("projectile", typeof(MeshFilter), typeof(MeshRenderer), typeof(Projectile), typeof(BoxCollider), typeof(Rigidbody));
        Transform t = projectile.transform;
        t.SetParent(projectileParent);
        t.position = start;
        // Faces the launch direction. Update later keeps it aligned with the velocity.
        t.LookAt(start + forceDir);
        transformsToMove.Add(t);
        MeshFilter meshFilter = projectile.GetComponent<MeshFilter>();
        MeshRenderer meshRenderer = projectile.GetComponent<MeshRenderer>();
        meshRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        meshRenderer.motionVectorGenerationMode = MotionVectorGenerationMode.Object;
        meshRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.BlendProbesAndSkybox;
        meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        meshRenderer.sharedMaterial = meshMaterial;
        Rigidbody rigidBody = projectile.GetComponent<Rigidbody>();
        rigidBody.angularDrag = 0.05f;
        // Continuous dynamic detection keeps these small, fast bodies from passing through thin
        // colliders between physics steps.
        rigidBody.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        rigidBody.drag = 0;
        rigidBody.interpolation = RigidbodyInterpolation.Interpolate;
        rigidBody.mass = 0.1f;
        // forceDir is used directly as the starting velocity, so its length is the launch speed.
        rigidBody.velocity = forceDir;
        BoxCollider collider = projectile.GetComponent<BoxCollider>();
        Projectile proj = projectile.GetComponent<Projectile>();
        proj.projectileType = type;
        proj._transform = t;
        proj._rigidbody = rigidBody;
        // Each type gets its own mesh and a collider fitted to it. A type not listed keeps an
        // empty mesh and the default collider.
        switch (type)
        {
            case ProjectileType.Arrow:
                meshFilter.mesh = meshArrow;
                collider.center = new Vector3(0.0006f, 0.0001f, 0.013287f);
                collider.size = new Vector3(0.029473f, 0.03862f, 0.838916f);
                break;
            case ProjectileType.Crossbow:
                meshFilter.mesh = meshCrossbowBolt;
                collider.center = new Vector3(0, 0, 19.1E-3f);
                collider.size = new Vector3(29.5E-3f, 29.5E-3f, 521E-3f);
                break;
            case ProjectileType.Matchlock:
                meshFilter.mesh = meshLeadBullet;
                collider.center = new Vector3(0, 0, 0);
                collider.size = new Vector3(30E-3f, 30E-3f, 30E-3f);
                break;
            case ProjectileType.Sling:
                meshFilter.mesh = meshSlingBullet;
                collider.center = new Vector3(0, 0, 0);
                collider.size = new Vector3(60E-3f, 60E-3f, 60E-3f);
                break;
        }
    }

    static void OnHitTerrain(Projectile proj)
    {
        transformsToMove.Remove(proj._transform);
        proj.isDestroyed = true;

        // The sound is placed at the real world position, not the origin-shifted one.
        AudioManager.Play(FloatingOrigin.FakeToReal(proj._transform.localPosition), "arrowImpact", 1f);

        Destroy(proj.gameObject);
	}

    [ModCallback(EModCallbackType.OnOriginShift, "welremex.client.projectilesshift")]
    static void OnShift(Vector3Int shift)
    {
        Vector3 v = -shift.Vector;
        // i only advances when nothing is removed. For [a, null, b], a is moved, the null is
        // removed, and then b at index 1 is moved.
        for (int i = 0; i < transformsToMove.Count; )
            if (transformsToMove[i] == null)
                transformsToMove.RemoveAt(i);
            else
            {
                Log.Write("Pos fake was {0}", transformsToMove[i].position);
                transformsToMove[i++].position += v;
                Log.Write("Pos fake is {0}", transformsToMove[i-1].position);
            }
    }

    [ModCallback(EModCallbackType.OnMainMenuLoaded, "welremex.client.resetprojectiles")]
    static void Clear()
    {
        // A null parent and arrow mesh make the next New rebuild both, along with the other meshes
        // and the material.
        projectileParent = null;
        meshArrow = null;
    }
}
