using System.Collections.Generic;
using System.IO;
using Welremex.JSON;
using Xunit;

public class VersionTests
{
	[Fact]
	public void UpdatersRunOnlyForASaveOfAnOlderVersion()
	{
		string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".json");
		File.WriteAllText(path, "{ \"version\": \"0.5.0.2\" }");
		List<string> ran = new List<string>();
		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 5, 0, -1), node => ran.Add("0.5.0"));
		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 6, 0, -1), node => ran.Add("0.6.0"));

		VersionTracker.CheckVersion(path, new VersionTracker.Version(0, 6, 1, 3));

		Assert.Equal(new[] { "0.6.0" }, ran);
		Assert.Equal("0.6.1.3", JSON.Deserialize(path).GetAs<string>("version"));
		VersionTracker.Version current = VersionTracker.Current;
		Assert.True(current.IsSubVersionOf(0, 6, 1) && current.IsNewerThan(new VersionTracker.Version(0, 6, 1, 2)));
	}
}
