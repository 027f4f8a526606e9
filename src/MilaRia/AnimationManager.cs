/*
 * Pre-renders a character's idle, walk and transition animations into arrays of baked meshes and
 * bone poses, which many lightweight Animator structs then play back by indexing those arrays.
 * Start reads the frame rate and distance LOD settings, instantiates the character prefab once,
 * bakes seven controllers into static frame arrays and destroys the instance. Each Animator
 * advances its own small state machine with Update, then asks GetMesh for the frame that matches
 * its state and progress, optionally coarsened by distance. SpawnRagdoll reuses the pose stored
 * with the current frame to start a physics ragdoll. All frame arrays and settings are static, so
 * Start must run before any Animator reads a frame.
 */
using UnityEngine;
using System.Collections.Generic;

public class AnimationManager : MonoBehaviour
{
    /// <summary>
    /// Instantiated only during Start to bake from; its SkinnedMeshRenderer and Animator may be
    /// inactive, since both lookups include inactive children.
    /// </summary>
    public GameObject HarryPrefab;

    /// <summary>
    /// Baked with length 0, which Bake turns into a single frame; every idle lookup returns element
    /// 0 of it, for NPCs and zombies alike.
    /// </summary>
    public RuntimeAnimatorController controllerIdle;

    /// <summary>
    /// The NPC and zombie sets are baked with the same lengths: transitions cover
    /// STATE_CHANGE_LENGTH seconds and walks cover WALK_LOOP_END seconds.
    /// </summary>
    public RuntimeAnimatorController controllerIdleToWalkNPC;
    public RuntimeAnimatorController controllerWalkNPC;
    public RuntimeAnimatorController controllerWalkNPCToIdle;

    public RuntimeAnimatorController controllerIdleToWalkZombie;
    public RuntimeAnimatorController controllerWalkZombie;
    public RuntimeAnimatorController controllerWalkZombieToIdle;

    #region Animator class logic

    /// <summary>
    /// Static so that Bake and the nested types share them; they point into the temporary instance
    /// and are valid only until Start destroys it.
    /// </summary>
    static SkinnedMeshRenderer harrySMR;
    static UnityEngine.Animator harryAnimator;
    static AnimationFrame[] frameIdle;
    static AnimationFrame[] frameIdleToWalkNPC;
    static AnimationFrame[] frameWalkNPC;
    static AnimationFrame[] frameWalkNPCToIdle;
    static AnimationFrame[] frameIdleToWalkZombie;
    static AnimationFrame[] frameWalkZombie;
    static AnimationFrame[] frameWalkZombieToIdle;

    /// <summary>
    /// In seconds. It is used both as the baked clip length and as the point where Animator.Update
    /// ends a transition, so changing it changes the frame count of the transition arrays and the
    /// state timing together.
    /// </summary>
    const float STATE_CHANGE_LENGTH = 0.2f;
    const float WALK_LOOP_END = 1f;

    /// <summary>
    /// Frames per second for both baking and lookup; GetActiveFrame multiplies progress by this
    /// same value, so it must not change after Start has baked.
    /// </summary>
    private static float AnimationFPSMain;
    /// <summary>
    /// Each LOD pairs a distance threshold with a frame step: beyond that distance, frame indices
    /// are rounded down to a multiple of the ratio.
    /// </summary>
    private static int AnimationLod1Ratio;
    private static float AnimationLod1Dist;
    private static int AnimationLod2Ratio;
    private static float AnimationLod2Dist;
    private static int AnimationLod3Ratio;
    private static float AnimationLod3Dist;

    private void Start()
    {
        AnimationFPSMain = SavedVariables.Get.AnimationFPSClose;
        AnimationLod1Ratio = SavedVariables.Get.AnimationLod1Ratio;
        AnimationLod1Dist = SavedVariables.Get.AnimatonLod1Dist;
        AnimationLod2Ratio = SavedVariables.Get.AnimationLod2Ratio;
        AnimationLod2Dist = SavedVariables.Get.AnimatonLod2Dist;
        AnimationLod3Ratio = SavedVariables.Get.AnimationLod3Ratio;
        AnimationLod3Dist = SavedVariables.Get.AnimatonLod3Dist;

        // The instance exists only while baking; the baked meshes are separate Mesh objects and
        // stay after Destroy.
        GameObject harry = Instantiate(HarryPrefab);
        harrySMR = harry.GetComponentInChildren<SkinnedMeshRenderer>(true);
        harryAnimator = harry.GetComponentInChildren<UnityEngine.Animator>(true);

        Bake(controllerIdle, 0f, ref frameIdle);

        Bake(controllerIdleToWalkNPC, STATE_CHANGE_LENGTH, ref frameIdleToWalkNPC);
        Bake(controllerWalkNPC, WALK_LOOP_END, ref frameWalkNPC);
        Bake(controllerWalkNPCToIdle, STATE_CHANGE_LENGTH, ref frameWalkNPCToIdle);

        Bake(controllerIdleToWalkZombie, STATE_CHANGE_LENGTH, ref frameIdleToWalkZombie);
        Bake(controllerWalkZombie, WALK_LOOP_END, ref frameWalkZombie);
        Bake(controllerWalkZombieToIdle, STATE_CHANGE_LENGTH, ref frameWalkZombieToIdle);

        Destroy(harry);
    }

    private void Bake(RuntimeAnimatorController controller, float length, ref AnimationFrame[] results)
    {
        // Swapping the controller and updating by zero seconds poses the rig at the clip start
        // before the first bake.
        harryAnimator.runtimeAnimatorController = controller;
        harryAnimator.Update(0f);

        // Example: at 24 fps, a 1 s walk gives 24 frames advanced by 1/24 s each; a 0 s length
        // still yields 1 frame because of Max.
        int frames = Mathf.Max(1, Mathf.CeilToInt(length * AnimationFPSMain));
        results = new AnimationFrame[frames];
        AnimationFrame tempFrame = new AnimationFrame();

        for (int i = 0; i < frames; i++)
        {
            // A new Mesh is made every iteration, so each array entry owns its own mesh even
            // though tempFrame is reused.
            tempFrame.mesh = new Mesh();
            harrySMR.BakeMesh(tempFrame.mesh);

            // The pose is read relative to the animator's transform, so its child paths must match
            // those under the ragdoll prefab's first child used in SpawnRagdoll.
            tempFrame.ragdoll = new RagdollFrame(harryAnimator.transform);

            results[i] = tempFrame; //struct copy

            // Advancing after the bake means frame i shows time i * length / frames, so the final
            // time, length itself, is never baked.
            harryAnimator.Update(length / frames);
        }
    }

    /// <summary>
    /// Snapshot of local position and rotation for a root transform and fifteen fixed descendant
    /// paths. GetHelper and SetHelper use the same paths, so a frame captured from one hierarchy
    /// can be written into another that has the same names.
    /// </summary>
    class RagdollFrame
    {
        public Vector3 posHips, posMiddle, posTorso, posHead;
        public Vector3 posUpperArmL, posLowerArmL, posHandL;
        public Vector3 posUpperArmR, posLowerArmR, posHandR;
        public Vector3 posUpperLegL, posLowerLegL, posFootL;
        public Vector3 posUpperLegR, posLowerLegR, posFootR;

        public Quaternion rotHips, rotMiddle, rotTorso, rotHead;
        public Quaternion rotUpperArmL, rotLowerArmL, rotHandL;
        public Quaternion rotUpperArmR, rotLowerArmR, rotHandR;
        public Quaternion rotUpperLegL, rotLowerLegL, rotFootL;
        public Quaternion rotUpperLegR, rotLowerLegR, rotFootR;

        public RagdollFrame(Transform hips)
        {
            posHips = hips.localPosition;
            rotHips = hips.localRotation;

            GetHelper(hips, "Middle", out posMiddle, out rotMiddle);
            GetHelper(hips, "Middle/Torso", out posTorso, out rotTorso);
            GetHelper(hips, "Middle/Torso/Head", out posHead, out rotHead);

            GetHelper(hips, "Middle/Torso/UpperArmL", out posUpperArmL, out rotUpperArmL);
            GetHelper(hips, "Middle/Torso/UpperArmL/LowerArmL", out posLowerArmL, out rotLowerArmL);
            GetHelper(hips, "Middle/Torso/UpperArmL/LowerArmL/HandL", out posHandL, out rotHandL);

            GetHelper(hips, "Middle/Torso/UpperArmR", out posUpperArmR, out rotUpperArmR);
            GetHelper(hips, "Middle/Torso/UpperArmR/LowerArmR", out posLowerArmR, out rotLowerArmR);
            GetHelper(hips, "Middle/Torso/UpperArmR/LowerArmR/HandR", out posHandR, out rotHandR);

            GetHelper(hips, "UpperLegL", out posUpperLegL, out rotUpperLegL);
            GetHelper(hips, "UpperLegL/LowerLegL", out posLowerLegL, out rotLowerLegL);
            GetHelper(hips, "UpperLegL/LowerLegL/FootL", out posFootL, out rotFootL);

            GetHelper(hips, "UpperLegR", out posUpperLegR, out rotUpperLegR);
            GetHelper(hips, "UpperLegR/LowerLegR", out posLowerLegR, out rotLowerLegR);
            GetHelper(hips, "UpperLegR/LowerLegR/FootR", out posFootR, out rotFootR);
        }

        /// <summary>
        /// Writes only local values, so the ragdoll's world placement comes from where the instance
        /// was spawned.
        /// </summary>
        public void Apply(Transform hips)
        {
            hips.localPosition = posHips;
            hips.localRotation = rotHips;

            SetHelper(hips, "Middle", posMiddle, rotMiddle);
            SetHelper(hips, "Middle/Torso", posTorso, rotTorso);
            SetHelper(hips, "Middle/Torso/Head", posHead, rotHead);

            SetHelper(hips, "Middle/Torso/UpperArmL", posUpperArmL, rotUpperArmL);
            SetHelper(hips, "Middle/Torso/UpperArmL/LowerArmL", posLowerArmL, rotLowerArmL);
            SetHelper(hips, "Middle/Torso/UpperArmL/LowerArmL/HandL", posHandL, rotHandL);

            SetHelper(hips, "Middle/Torso/UpperArmR", posUpperArmR, rotUpperArmR);
            SetHelper(hips, "Middle/Torso/UpperArmR/LowerArmR", posLowerArmR, rotLowerArmR);
            SetHelper(hips, "Middle/Torso/UpperArmR/LowerArmR/HandR", posHandR, rotHandR);

            SetHelper(hips, "UpperLegL", posUpperLegL, rotUpperLegL);
            SetHelper(hips, "UpperLegL/LowerLegL", posLowerLegL, rotLowerLegL);
            SetHelper(hips, "UpperLegL/LowerLegL/FootL", posFootL, rotFootL);

            SetHelper(hips, "UpperLegR", posUpperLegR, rotUpperLegR);
            SetHelper(hips, "UpperLegR/LowerLegR", posLowerLegR, rotLowerLegR);
            SetHelper(hips, "UpperLegR/LowerLegR/FootR", posFootR, rotFootR);
        }

        /// <summary>
        /// Find takes a slash-separated path relative to root; when nothing matches, the path is
        /// logged.
        /// </summary>
        static void GetHelper(Transform root, string path, out Vector3 pos, out Quaternion rot)
        {
            root = root.Find(path);
            if (root == null)
                Welremex.Log.Write("Couldn't find {0}", path);
            pos = root.localPosition;
            rot = root.localRotation;
        }

        static void SetHelper(Transform root, string path, Vector3 pos, Quaternion rot)
        {
            root = root.Find(path);
            root.localPosition = pos;
            root.localRotation = rot;
        }
    }

    /// <summary>
    /// Per-character playback state; because this is a struct, a caller must keep the updated copy
    /// for Update's changes to persist.
    /// </summary>
    public struct Animator
    {
        #region Drawing related
        public enum AnimationState : byte { Idle, Walking, IdleToWalking, WalkingToIdle }

        public float CurrentStateProgress;
        public AnimationState CurrentState;

        public AnimationState DesiredState;

        public bool IsZombie;
        /// <summary>
        /// A transition always runs to its end, and a change of DesiredState during it is only
        /// noticed once Walking or Idle is reached. Walking checks DesiredState only when a loop
        /// completes, so a stop request waits for the end of the current cycle.
        /// </summary>
        public void Update(float timeDelta)
        {
            switch (CurrentState)
            {
                case AnimationState.Idle:
                    // Only Walking starts movement; any other DesiredState leaves the character
                    // idle.
                    if (DesiredState == AnimationState.Walking)
                    {
                        CurrentState = AnimationState.IdleToWalking;
                        CurrentStateProgress = 0f;
                    }
                    break;
                case AnimationState.IdleToWalking:
                    CurrentStateProgress += timeDelta;
                    if (CurrentStateProgress >= STATE_CHANGE_LENGTH)
                    {
                        CurrentState = AnimationState.Walking;
                        // Example: with a 0.25 s step, progress reaches 0.25, is clamped to 0.2,
                        // and the walk loop then continues from 0.2 rather than from 0.
                        CurrentStateProgress = STATE_CHANGE_LENGTH; //reset to set value to stop flickering
                    }
                    break;
                case AnimationState.Walking:
                    CurrentStateProgress += timeDelta;
                    if (CurrentStateProgress >= WALK_LOOP_END)
                    {
                        // Overshoot is dropped rather than carried over, and WalkingToIdle starts
                        // from progress 0.
                        CurrentStateProgress = 0f;
                        if (DesiredState == AnimationState.Idle)
                            CurrentState = AnimationState.WalkingToIdle;
                    }
                    break;
                case AnimationState.WalkingToIdle:
                    CurrentStateProgress += timeDelta;
                    if (CurrentStateProgress >= STATE_CHANGE_LENGTH)
                    {
                        CurrentState = AnimationState.Idle;
                        // Idle ignores progress, so this value has no effect until walking starts
                        // again, where IdleToWalking resets it to 0.
                        CurrentStateProgress = STATE_CHANGE_LENGTH; //reset to set value to stop flickering
                    }
                    break;
            }
        }

        /// <summary>
        /// Distance-aware lookup; GetMesh() without a distance always uses the full frame rate.
        /// </summary>
        public Mesh GetMesh(float dist)
        {            
            return GetActiveFrame(dist).mesh;
        }

        public Mesh GetMesh()
        {
            return GetActiveFrame().mesh;
        }

        AnimationFrame GetActiveFrame(float dist)
        {
            if (CurrentState == AnimationState.Idle)
                return frameIdle[0];

            // Update switches state once progress reaches the clip length, which keeps this index
            // within the frames Bake made for the current clip. Example: 0.5 s into the walk at 24
            // fps gives frame 12.
            int frame = (int)(CurrentStateProgress * AnimationFPSMain);
            if (dist >= AnimationLod1Dist)
            {
                var ratio = AnimationLod1Ratio;

                // Thresholds are checked from farthest to nearest, so the largest one passed wins;
                // each LOD is reachable only if the distances rise from Lod1 to Lod3.
                if (dist >= AnimationLod3Dist)
                {
                    ratio = AnimationLod3Ratio;
                }
                else if (dist >= AnimationLod2Dist)
                {
                    ratio = AnimationLod2Ratio;
                }

                // Rounding down to a multiple of the ratio makes distant characters hold each
                // frame for several steps. Example: frame 15 with ratio 4 becomes 12.
                frame -= frame % ratio;
            }

            if (IsZombie)
            {
                switch (CurrentState)
                {
                    case AnimationState.Walking:
                        return frameWalkZombie[frame];
                    case AnimationState.IdleToWalking:
                        return frameIdleToWalkZombie[frame];
                    case AnimationState.WalkingToIdle:
                        return frameWalkZombieToIdle[frame];
                    // Idle has already returned above, so this branch covers only values outside
                    // the enum.
                    default:
                        return frameIdle[0];
                }
            }
            else
            {
                switch (CurrentState)
                {
                    case AnimationState.Walking:
                        return frameWalkNPC[frame];
                    case AnimationState.IdleToWalking:
                        return frameIdleToWalkNPC[frame];
                    case AnimationState.WalkingToIdle:
                        return frameWalkNPCToIdle[frame];
                    default:
                        return frameIdle[0];
                }
            }
        }

        /// <summary>
        /// The same lookup without distance rounding; SpawnRagdoll also uses it to read the pose.
        /// </summary>
        AnimationFrame GetActiveFrame()
        {
            if (CurrentState == AnimationState.Idle)
                return frameIdle[0];

            int frame = (int)(CurrentStateProgress * AnimationFPSMain);

            if (IsZombie)
            {
                switch (CurrentState)
                {
                    case AnimationState.Walking:
                        return frameWalkZombie[frame];
                    case AnimationState.IdleToWalking:
                        return frameIdleToWalkZombie[frame];
                    case AnimationState.WalkingToIdle:
                        return frameWalkZombieToIdle[frame];
                    default:
                        return frameIdle[0];
                }
            }
            else
            {
                switch (CurrentState)
                {
                    case AnimationState.Walking:
                        return frameWalkNPC[frame];
                    case AnimationState.IdleToWalking:
                        return frameIdleToWalkNPC[frame];
                    case AnimationState.WalkingToIdle:
                        return frameWalkNPCToIdle[frame];
                    default:
                        return frameIdle[0];
                }
            }
        }
        #endregion


        #region Ragdoll

        public void SpawnRagdoll(Vector3 position, Quaternion rotation, Material material, MaterialPropertyBlock materialProps, List<Transform> childsToMoveOnRagdoll)
        {
            // The pose comes from the full-rate frame, not from a distance-rounded one.
            RagdollFrame frame = GetActiveFrame().ragdoll;

            // The prefab and the parent object are static and created on first use, then shared by
            // every Animator.
            if (RagdollPrefab == null)
            {
                RagdollPrefab = Resources.Load<GameObject>("HarryRagdoll");
            }

            if (RagdollParent == null)
            {
                RagdollParent = new GameObject("Ragdoll parent");
            }

            GameObject result = Instantiate(RagdollPrefab, position, rotation, RagdollParent.transform);
            // The first child is treated as the transform that matches the animator root captured
            // during baking.
            Transform hips = result.transform.GetChild(0);

            // The pose is applied before registering with the trackers, so they start from the
            // baked pose rather than the prefab's default one.
            frame.Apply(hips);

            SkinnedMeshRenderer mesh = result.GetComponentInChildren<SkinnedMeshRenderer>(true);
            mesh.sharedMaterial = material;
            mesh.SetPropertyBlock(materialProps);

            ColonySurvival.Client.RagdollTracker.StartTracking(hips);
            ColonySurvival.Client.Physics.ColliderGeneration.StartTracking(hips, 2);

            // Null skips reparenting; otherwise each listed transform is attached to the nearest
            // bone of the new ragdoll.
            if (childsToMoveOnRagdoll != null)
            {
                for (int i = 0; i < childsToMoveOnRagdoll.Count; i++)
                {
                    ParentToClosest(hips, childsToMoveOnRagdoll[i]);
                }
            }
        }

        public void ParentToClosest(Transform root, Transform transf)
        {
            Vector3 worldPosition = transf.position;
            float closestDistance;
            Transform closest = GetClosestPart(root, worldPosition, out closestDistance);
            // Passing true keeps the child's world position and rotation, so it follows the bone
            // from where it already was.
            transf.SetParent(closest, true);
        }

        /// <summary>
        /// Depth-first search over the whole hierarchy by world-position distance. On a tie the
        /// earlier candidate is kept, parent before children and earlier sibling first, because the
        /// comparison is strict.
        /// </summary>
        Transform GetClosestPart(Transform root, Vector3 worldPosition, out float closestDistance)
        {
            Transform closest = root;
            closestDistance = Vector3.Distance(root.transform.position, worldPosition);

            for (int i = 0; i < root.childCount; i++)
            {
                float distance;
                Transform testResult = GetClosestPart(root.GetChild(i), worldPosition, out distance);
                if (distance < closestDistance)
                {
                    closest = testResult;
                    closestDistance = distance;
                }
            }

            return closest;
        }

        static GameObject RagdollPrefab;
        static GameObject RagdollParent;
        #endregion
    }

    /// <summary>
    /// Pairs one baked mesh with its pose; copying the struct copies both references, not the mesh
    /// or pose data.
    /// </summary>
    struct AnimationFrame
    {
        public RagdollFrame ragdoll;
        public Mesh mesh;
    }
    #endregion
}
