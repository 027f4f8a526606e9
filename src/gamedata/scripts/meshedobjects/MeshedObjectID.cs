/*
 * Wraps an int meshed object ID and issues sequential IDs from a static counter, restarting at 1
 * after 1000000000, so IDs repeat after that many objects.
 */
namespace Server.MeshedObjects{

	/// <summary>
	/// Wraps ID as struct and gives global ID's
	/// </summary>
	public struct MeshedObjectID : System.IEquatable<MeshedObjectID>
	{
		public int ID;

		const int IDMax = 1000000000;
		const int IDMin = 1;

		static int IDNext = IDMin;

		public MeshedObjectID (int ID)
		{
			this.ID = ID;
		}

		public bool Equals(MeshedObjectID other)
		{
			return this.ID == other.ID;
		}

		public static MeshedObjectID GetNew()
		{
			if (IDNext > IDMax) {
				IDNext = IDMin;
			}
			return new MeshedObjectID (IDNext++);
		}
	}
}
