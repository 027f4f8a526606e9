/*
 * Options for one projectile kind: the mesh type to show, whether moves go to clients, and speed;
 * IsValid needs a non-zero mesh type.
 */
using Server.MeshedObjects;

namespace Server.GuidedProjectiles
{
	public class GuidedProjectileSettings
	{
		public MeshedObjectType ObjectType;

		public bool clientRendering;

		public float speed = 1f; //Units per second

		public GuidedProjectileSettings ()
		{
		}



		public bool IsValid {
			get {
				return ObjectType.type != 0;
			}
		}
	}
}
