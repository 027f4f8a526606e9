// The engine's part of the client program. The client's first scene comes with the client's own classes;
// until then the program only says so.
public static class Program
{
	public static int Main(string[] args)
	{
		System.Console.WriteLine("colonyclient: the client's first scene is not built yet.");
		return 1;
	}
}
