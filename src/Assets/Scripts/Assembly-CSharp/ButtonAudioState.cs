using UnityEngine;

/// <summary>
/// StateMachineBehaviour is attached as a script to a state inside a layer in the Animator View
/// </summary>
public class ButtonAudioState : StateMachineBehaviour
{
  // OnStateEnter is called when a transition starts and the state machine starts to evaluate this state
  override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
  {
    // Only plays the browse sound while the game window has focus.
    if (GameManager.IsFocused)
      AudioManager.PlayRandomMenuBrowseclip();
  }
}
