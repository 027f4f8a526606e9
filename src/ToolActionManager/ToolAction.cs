/*
 * Pairs a trigger block type name and a trigger kind with a callback that receives click data by
 * ref. Process does nothing when no callback is set.
 */
using Shared;

public struct ToolAction
{
  public enum TriggerType
  {
    Anything,
    HitType,
    SelectedType,
  }

  public string triggerBlockType;
  public TriggerType triggerType;
  public OnTriggerDelegate onTrigger;

  public void Process(ref PlayerClickedData data)
  {
    onTrigger?.Invoke(ref data);
  }

  public delegate void OnTriggerDelegate(ref PlayerClickedData data);
}
