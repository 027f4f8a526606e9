/*
 * Remembers the wanted cursor lock mode so CheckState can restore it when Cursor.lockState drifts.
 * Lock and Unlock set both values together, and Unlock also shows the cursor.
 */
using UnityEngine;

public static class CursorWrapper
{
  static CursorLockMode desiredState;
  public static bool IsLocked
  {
    get { return desiredState != CursorLockMode.None; }
  }

  public static void SetLock(bool state)
  {
    if (state)
      Lock();
    else
      Unlock();
  }

  public static void Lock()
  {
    desiredState = Cursor.lockState = CursorLockMode.Locked;
  }

  public static void Unlock()
  {
    desiredState = Cursor.lockState = CursorLockMode.None;
    Cursor.visible = true;
  }

  public static void CheckState()
  {
    if (Cursor.lockState != desiredState)
      Cursor.lockState = desiredState;
  }
}
