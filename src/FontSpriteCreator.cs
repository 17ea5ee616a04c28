/// <summary>
/// Class whose constructor takes a font string and does nothing with it.
/// </summary>
public class FontSpriteCreator
{
	public FontSpriteCreator( string font )
	{
	}
}
