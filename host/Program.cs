using System;

// The start: Host.exe SCENE [files…] [options]. Builds the named scene and runs its frames.
public static class Program
{
	public static int Main(string[] args)
	{
		Console.WriteLine("usage: Host.exe SCENE [files…] [options]");
		return 1;
	}
}
