/*
 * Checks the JSON reader and writer through files. A tree with an escaped string, numbers, a
 * float, a bool and a nested array reads back equal after saving. A missing file gives false or an
 * ArgumentException, as its flag asks. A save blocked by a directory at the target path returns
 * false.
 */
using System.IO;
using Welremex.JSON;
using Xunit;

public class JSONTests
{
	[Fact]
	public void SerializedFileReadsBackToTheSameValues()
	{
		// The random folder is almost surely new, so this round trip also covers saving into a
		// folder that does not exist yet.
		string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "world.json");
		JSONNode root = new JSONNode(NodeType.Object)
			.SetAs("name", "test \"world\"\n")
			.SetAs("seed", 123456789)
			.SetAs("scale", 0.25f)
			.SetAs("enabled", true);
		JSONNode list = new JSONNode(NodeType.Array);
		// AddToArray returns the array, so the chained elements land at indexes 0 and 1.
		list.AddToArray(new JSONNode(1)).AddToArray(new JSONNode(NodeType.Object).SetAs("x", -2));
		root.SetAs("list", list);

		JSON.Serialize(path, root);
		JSONNode read = JSON.Deserialize(path);

		Assert.Equal("test \"world\"\n", read.GetAs<string>("name"));
		Assert.Equal(123456789, read.GetAs<int>("seed"));
		Assert.Equal(0.25f, read.GetAs<float>("scale"));
		Assert.True(read.GetAs<bool>("enabled"));
		Assert.Equal(2, read["list"].ChildCount);
		Assert.Equal(1, read["list"][0].GetAs<int>());
		Assert.Equal(-2, read["list"][1].GetAs<int>("x"));
	}

	[Fact]
	public void DeserializeOfAMissingFileFailsOrThrowsAsAsked()
	{
		string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".json");
		JSONNode node;
		Assert.False(JSON.Deserialize(path, out node, false));
		Assert.Throws<System.ArgumentException>(() => JSON.Deserialize(path, out node, true));
		// A settings.txt path is rejected with the same exception type.
		Assert.Throws<System.ArgumentException>(() => JSON.Serialize("settings.txt", new JSONNode()));
	}

	// A folder stands where the file is to go: saving says it failed, and leaves no temp file behind.
	[Fact]
	public void SerializeThatCannotPutTheFileInPlaceFailsAndLeavesNoTempFile()
	{
		string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		string path = Path.Combine(folder, "world.json");
		Directory.CreateDirectory(path);

		Assert.False(JSON.Serialize(path, new JSONNode(NodeType.Object)));
		Assert.Equal(new[] { path }, Directory.GetFileSystemEntries(folder));
		Directory.Delete(folder, true);
	}
}
