// Stand-in for UnityEngine.Animator, RuntimeAnimatorController, StateMachineBehaviour and AnimatorStateInfo (Unity's
// animation is not available here): an animator keeps its controller; the game's animation clips are not part of this
// repo, so updating it moves no bone.
namespace UnityEngine
{
	public class RuntimeAnimatorController : Object
	{
		RuntimeAnimatorController()
		{
		}
	}

	public class Animator : Behaviour
	{
		public RuntimeAnimatorController runtimeAnimatorController;

		/// <summary>Moves the animation on by deltaTime seconds: with no clips, nothing moves.</summary>
		public void Update(float deltaTime)
		{
		}
	}

	public struct AnimatorStateInfo
	{
	}

	/// <summary>A script on a state of an animator's state machine; the engine calls it when the state is entered.</summary>
	public abstract class StateMachineBehaviour : Object
	{
		public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
		{
		}
	}
}
