using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// Starts the client program as the README does; it runs its scenes under the engine stand-in (nothing drawn).
public class ClientStartTests
{
	[DllImport("libc", SetLastError = true)]
	static extern int kill(int pid, int sig);

	static string Output => Path.GetDirectoryName(typeof(GameManager).Assembly.Location);

	// Program's first scene runs the loading screen (video settings, Steam not running, ChunkManager, InputManager, Chat)
	// and loads the main menu, whose OnMainMenuLoaded callbacks run; Ctrl-C runs the quit hooks and saves the settings.
	[Fact]
	public void ClientRunsToTheMainMenuAndQuitsOnCtrlC()
	{
		string settings = Path.Combine(Output, "gamedata", "savegames", "client.json");
		if (File.Exists(settings))
		{
			File.Delete(settings);
		}
		ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(Output, "colonyclient.dll"))
		{
			RedirectStandardOutput = true,
			WorkingDirectory = Output,
		};
		using (Process client = Process.Start(info))
		{
			StringBuilder output = new StringBuilder();
			try
			{
				string line;
				do
				{
					Task<string> read = client.StandardOutput.ReadLineAsync();
					Assert.True(read.Wait(TimeSpan.FromSeconds(60)), "the main menu did not load in time:\n" + output);
					line = read.Result;
					Assert.True(line != null, "the client stopped before the main menu:\n" + output);
					output.AppendLine(line);
				}
				while (line != "Loading main menu background texture");
				Assert.Contains("Steam is not running", output.ToString());
				Assert.Contains("SceneManager: Loading main menu", output.ToString());
			}
			finally
			{
				kill(client.Id, 2);
				Assert.True(client.WaitForExit(60000), "the client did not stop on Ctrl-C");
			}
			string rest = client.StandardOutput.ReadToEnd();
			Assert.Equal(0, client.ExitCode);
			Assert.Contains("Quitting: OnQuit", rest);
			Assert.True(File.Exists(settings));
		}
	}
}
