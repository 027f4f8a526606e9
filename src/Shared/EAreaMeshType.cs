namespace Shared
{
	/// <summary>
	/// How the client draws a job area's frame (Active: see-through); AutoSelect picks 3D or 2D by the area's height.
	/// It goes on the wire as a byte.
	/// </summary>
	public enum EAreaMeshType : byte
	{
		ThreeD,
		ThreeDActive,
		TwoD,
		TwoDActive,
		AutoSelect,
		AutoSelectActive
	}
}
