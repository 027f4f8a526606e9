// The engine's part of the server program. The server's first scene comes with the server's own classes;
// until then the program only says so.
public static class Program
{
	public static int Main(string[] args)
	{
		System.Console.WriteLine("colonyserver: the server's first scene is not built yet.");
		return 1;
	}
}
