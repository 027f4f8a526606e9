/*
 * Moves a projectile toward its target's current position at a fixed speed, optionally sends each
 * step to nearby clients, and calls OnHit and reports removal on arrival.
 */
using Server.MeshedObjects;
using UnityEngine;

namespace Server.GuidedProjectiles
{
  public class GuidedProjectileBase : IGuidedProjectile
  {
    GuidedProjectileID id;
    ClientMeshedObject obj;

    GuidedProjectileSettings settings;

    IGuidedProjectileTargetable target;

    Vector3 position;

    public GuidedProjectileBase(Vector3 position, GuidedProjectileSettings settings, IGuidedProjectileTargetable target)
    {
      this.settings = settings;
      this.position = position;
      obj = new ClientMeshedObject(settings.ObjectType);
      this.target = target;
      id = GuidedProjectileID.GetNew();
    }

    public IGuidedProjectileTargetable Target => target;

    public GuidedProjectileID ID => id;

    public Vector3 Position => position;

    public virtual bool Update(float deltaTime)
    {
      Vector3 targetPos = target.Position;
      // The target position is read on each call, so the projectile follows a moving target.
      // MoveTowards never overshoots: with speed 10 and deltaTime 0.1, the step is 1 unit, and a
      // target within 1 unit is reached exactly, so the equality check triggers the hit.
      Vector3 newPos = Vector3.MoveTowards(position, targetPos, deltaTime * settings.speed);
      if (newPos == targetPos)
      {
        OnHit();
        // False tells the tracker to drop this projectile.
        return false;
      }
      if (settings.clientRendering)
      {
        // Sends the move from the old position to the new one before the stored position is
        // updated.
        obj.SendMoveToInterpolatedAutoDirection(position, newPos, deltaTime);
      }
      position = newPos;
      return true;
    }

    public virtual void OnHit()
    {
    }
  }
}
