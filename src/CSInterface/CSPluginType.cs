namespace CSInterface
{
	/// <summary>
	/// Kind of a plug-in, from the first of its interfaces that CSPluginInfo finds; None when it
	/// has none of them.
	/// </summary>
	public enum CSPluginType
	{
		None,
		Import,
		Export,
		Persistent,
		MenuCommand,
	}
}
