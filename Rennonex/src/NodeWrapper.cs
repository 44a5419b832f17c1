namespace Rennonex
{
	public static class NodeWrapper
	{
		/// <summary>The path of the node executable found on the PATH, else "node".</summary>
		public static string ExeName => (Environment.GetEnvironmentVariable("PATH") ?? "")
			.Split(Path.PathSeparator)
			.Select(folder => Path.Combine(folder, "node"))
			.FirstOrDefault(File.Exists) ?? "node";
	}
}
