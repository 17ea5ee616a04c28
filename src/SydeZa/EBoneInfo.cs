namespace SydeZa
{
    /// <summary>
    /// Index of each bone length in the FloatObj[] given to BoneInfo.
    /// </summary>
    public enum EBoneInfo
    {
        Kosi,
        Mune,
        Kubi1,
        KubiOfsX,
        KubiOfsY,
        KubiOfsZ,
        Kao,
        Sako,
        SakoOfsX,
        SakoOfsY,
        SakoOfsZ,
        Kata1,
        Ude1,
        Te,
        Mata1,
        MataOfsX,
        MataOfsY,
        MataOfsZ,
        Momo1,
        Hiza1,
        Kaka1,
        Tuma1,
        TumaHeight
    }
}
