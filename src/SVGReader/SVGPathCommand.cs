namespace SVGReader
{
    /// <summary>
    /// Path data commands; the parser takes each name's letter as the command character.
    /// </summary>
    enum SVGPathCommand
    {
        M, L, H, V, C, S, Q, T, A, Z
    }
}
