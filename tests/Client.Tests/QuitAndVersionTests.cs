using System.Collections.Generic;
using System.IO;
using System.Threading;
using Welremex.JSON;
using Xunit;

public class QuitAndVersionTests
{
	// The server's quit rests on this order: players disconnected, then the world saved (in the background), and only
	// when that is done the server lock let go; a hook that throws does not stop the others.
	[Fact]
	public void QuitHooksRunByPriorityAfterTheAsyncQuitsBeforeThem()
	{
		List<string> order = new List<string>();
		General.Application.OnQuit(100, () => order.Add("unlock"), "unlock");
		General.Application.OnQuit(1, () => General.Application.StartAsyncQuitToComplete(() =>
		{
			Thread.Sleep(200);
			lock (order) order.Add("saved");
		}), "save");
		General.Application.OnQuit(1, () => { throw new IOException("disk full"); }, "fails");
		General.Application.OnQuit(-1, () => order.Add("disconnect"), "disconnect");

		General.Application.Kill();

		Assert.Equal(new[] { "disconnect", "saved", "unlock" }, order);
		Assert.True(General.Application.IsQuiting);
	}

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
