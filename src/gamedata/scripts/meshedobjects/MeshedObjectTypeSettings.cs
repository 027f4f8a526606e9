/*
 * Describes one meshed object kind: lookup key, mesh path, texture mapping, update radius (default
 * 100), and the type ID that registration assigns. WriteTo writes the ID, mesh path and texture
 * mapping for the client table.
 */
namespace Server.MeshedObjects
{
	public class MeshedObjectTypeSettings
	{
		public string key;
		public string meshPath;
		public string textureMapping;
		public MeshedObjectType associatedType;
		public int sendUpdateRadius = 100;
		public MeshedObjectTypeSettings (string key, string meshPath, string textureMapping)
		{
			this.key = key;
			this.meshPath = meshPath;
			this.textureMapping = textureMapping;
		}

		public void WriteTo(Welremex.ByteBuilder b)
		{
			b.Write (associatedType.type);
			b.Write (meshPath);
			b.Write (textureMapping);
		}
	}
}
