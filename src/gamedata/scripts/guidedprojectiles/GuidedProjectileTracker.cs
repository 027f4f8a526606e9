/*
 * Holds every registered projectile in a list and an ID map. Update advances them at most once per
 * 0.1 seconds and removes those whose Update returns false.
 */
using System.Collections.Generic;
using Welremex;

namespace Server.GuidedProjectiles
{
  public class GuidedProjectileTracker
  {
    static List<IGuidedProjectile> projectiles = new List<IGuidedProjectile>();
    static Dictionary<GuidedProjectileID, IGuidedProjectile> projectilesByID = new Dictionary<GuidedProjectileID, IGuidedProjectile>();

    public static void Register<T>(T projectile) where T : class, IGuidedProjectile
    {
      projectiles.Add(projectile);
      // A projectile with an ID already present replaces it in the map.
      projectilesByID[projectile.ID] = projectile;
    }

    static double lastUpdate = 0;
    public static void Update()
    {
      double seconds = Time.SecondsSinceStartDouble;
      // Calls less than 0.1 seconds after the last processed one return early. The first processed
      // call only records the time. For calls at 5.00, 5.08 and 5.12, the second is skipped and
      // the third gets deltaTime 0.12.
      if (seconds - lastUpdate < 0.1) return;
      if (lastUpdate == 0)
      {
        lastUpdate = seconds;
      }
      else
      {
        float deltaTime = (float)(seconds - lastUpdate);
        lastUpdate = seconds;
        // Iterates backward so RemoveAt does not shift elements not yet visited.
        int i = projectiles.Count - 1;
        while (i >= 0)
        {
          IGuidedProjectile projectile = projectiles[i];
          bool remaining = projectile.Update(deltaTime);
          if (remaining)
          {
            i--;
          }
          else
          {
            projectiles.RemoveAt(i);
            projectilesByID.Remove(projectile.ID);
            i--;
          }
        }
      }

    }
  }
}
