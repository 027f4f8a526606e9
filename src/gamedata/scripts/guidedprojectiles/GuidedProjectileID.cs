/*
 * Wraps an int projectile ID and hands out sequential IDs from a static counter.
 */
namespace Server.GuidedProjectiles
{
  public struct GuidedProjectileID : System.IEquatable<GuidedProjectileID>
  {
    public int ID;

    const int IDMax = 1000000000;
    const int IDMin = 1;
    static int IDNext = 1;

    public GuidedProjectileID(int ID)
    {
      this.ID = ID;
    }

    public bool Equals(GuidedProjectileID other)
    {
      return ID == other.ID;
    }

    public static GuidedProjectileID GetNew()
    {
      // After 1000000000 the counter restarts at 1, so IDs repeat after that many projectiles.
      if (IDNext > IDMax)
      {
        IDNext = IDMin;
      }
      return new GuidedProjectileID(IDNext++);
    }
  }
}
