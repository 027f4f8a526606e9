/*
 * Checks how VariablesHelper loads fields from a JSON file and writes them back. With
 * [AutoVariable] on the class, its fields are variables unless marked [NonAutoVariable]; without
 * it, only fields marked [AutoVariable] are. A string given to the attribute is the default used
 * when the file lacks that key.
 */
using System.IO;
using General.Settings;
using Welremex.JSON;
using Xunit;

public class VariablesHelperTests
{
	public enum Difficulty { Easy, Hard }

	[AutoVariable]
	class WorldSettings : VariablesHelper
	{
		public int monsterCount;
		/// <summary>
		/// The file written below has no dayLength, so this "2.5" is what the field gets and what
		/// is saved back.
		/// </summary>
		[AutoVariable("2.5")]
		public float dayLength;
		public Difficulty difficulty;
		[NonAutoVariable]
		public int notSaved;

		public WorldSettings(string file) : base(file)
		{
		}
	}

	class LooseSettings : VariablesHelper
	{
		[AutoVariable("7")]
		public int marked;
		public int unmarked = 3;

		public LooseSettings(string file) : base(file)
		{
		}
	}

	/// <summary>
	/// A random file name gives each test its own file.
	/// </summary>
	static string WriteFile(string json)
	{
		string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".json");
		File.WriteAllText(path, json);
		return path;
	}

	[Fact]
	public void LoadsItsAutoVariablesAndSavesThemBack()
	{
		string path = WriteFile("{ \"monsterCount\": 12, \"difficulty\": \"Hard\", \"notSaved\": 9 }");
		WorldSettings settings = new WorldSettings(path);

		Assert.Equal(12, settings.monsterCount);
		Assert.Equal(2.5f, settings.dayLength);
		Assert.Equal(Difficulty.Hard, settings.difficulty);
		// The file holds notSaved as 9, but [NonAutoVariable] leaves the field at its default 0.
		Assert.Equal(0, settings.notSaved);

		settings.monsterCount = 40;
		settings.AutoSerialize();
		JSONNode saved = JSON.Deserialize(path);
		Assert.Equal(40, saved.GetAs<int>("monsterCount"));
		Assert.Equal(2.5f, saved.GetAs<float>("dayLength"));
		Assert.Equal("Hard", saved.GetAs<string>("difficulty"));
		Assert.False(saved.HasChild("notSaved"));
		Assert.False(saved.HasChild("file"));
	}

	[Fact]
	public void WithoutTheClassAttributeOnlyMarkedFieldsAreVariables()
	{
		string path = WriteFile("{ \"unmarked\": 5 }");
		LooseSettings settings = new LooseSettings(path);

		Assert.Equal(7, settings.marked);
		// The file's 5 is ignored, so the field keeps its initializer 3.
		Assert.Equal(3, settings.unmarked);
		JSONNode json = settings.ToJSON();
		Assert.True(json.HasChild("marked"));
		Assert.False(json.HasChild("unmarked"));
	}
}
