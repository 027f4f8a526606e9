using Welremex.Helpers;
using UnityEngine;

namespace Welremex.Helpers
{
    public static class CubeMapHelper
    {
        /// <summary>
        /// Flags for the faces of a cube map.
        /// </summary>
        [System.Flags]
        public enum FaceMask
		{
			None = 0,
			PositiveX = 1,
			NegativeX = 2,
			PositiveY = 4,
			NegativeY = 8,
			PositiveZ = 16,
			NegativeZ = 32,
			All = 63
		}

        /// <summary>
        /// Each of the six axes is tested on its own, so any combination of faces can come back,
        /// including None or All.
        /// </summary>
        public static FaceMask CoveredByBoundingSphere(BoundingSphere sphere)
        {
            FaceMask result = FaceMask.None;
            result |= CoveredByBoundingSphereDirection(sphere, FaceMask.PositiveX, Vector3.right);
            result |= CoveredByBoundingSphereDirection(sphere, FaceMask.NegativeX, Vector3.left);
            result |= CoveredByBoundingSphereDirection(sphere, FaceMask.PositiveY, Vector3.up);
            result |= CoveredByBoundingSphereDirection(sphere, FaceMask.NegativeY, Vector3.down);
            result |= CoveredByBoundingSphereDirection(sphere, FaceMask.PositiveZ, Vector3.forward);
            result |= CoveredByBoundingSphereDirection(sphere, FaceMask.NegativeZ, Vector3.back);
            return result;
        }

        static FaceMask CoveredByBoundingSphereDirection(BoundingSphere sphere, FaceMask mask, Vector3 direction)
        {
            //front center of the sphere
            float place = Vector3.Dot(sphere.position, direction);
            // place is the signed distance of the sphere centre along direction; face is that
            // centre projected onto the axis.
            Vector3 face = direction * place;

            // A centre more than one radius behind the face cannot reach it. For example, radius 2
            // with the centre at x = -3 gives place -3 < -2 for PositiveX.
            if (place < -sphere.radius)
            {
                return FaceMask.None;
            }

            //It's hard to compensate for corners and slanted lines
            float adjustment = 0.71f * sphere.radius;

            // The extra reach scales with the radius, so the test stays scale-independent.
            place += adjustment;

            face += adjustment * direction;

            // max - face is the centre's offset perpendicular to direction. When the centre lies
            // on the axis, that offset is zero and normalizing it leaves max unshifted.
            Vector3 max = sphere.position + adjustment * direction;
            max += 0.3f * sphere.radius * (max - face).normalized;


            Vector3 adj = (max - face);
            //we don't need the actual magnitude, because that's going to be more costly.
            //however, cubes are best has axis-markers if we want to emulate perspective, so
            //despite being less logically correct, it make more sense lore-wise, i think.
            if (MathHelper.MaxMagnitudeAbs(adj) - sphere.radius > place)
            {
                return FaceMask.None;
            }

            return mask;
        }

        static float CubeCompensation(Vector3 vector, float length)
        {
            return length * 1 / vector.magnitude;
        }
    }
}
