/// <summary>
/// One weighted viseme, with the time over which its change is smoothed.
/// </summary>
public struct tVisemeConstituent
{
    public eVisemeTypes nViseme;
    public float fWeight;
    public float fSmoothTime;
}
