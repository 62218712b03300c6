public enum eVisemeTypes
{
    eViseme_NONE = -1,
    eViseme_AA = 0,
    eViseme_AH,
    eViseme_AO,
    eViseme_AW,
    eViseme_OY,
    eViseme_EH,
    eViseme_IH,
    eViseme_EY,
    eViseme_Y,
    eViseme_R,
    eViseme_L,
    eViseme_W,
    eViseme_M,
    eViseme_N,
    eViseme_CH,
    eViseme_FV,
    /// <summary>
    /// Equals 16 and sizes the viseme arrays; add new visemes above it.
    /// </summary>
    eViseme_COUNT,

    // rounded vowels share the lip shape of their closest slot
    eViseme_UW = eViseme_W,
    eViseme_OW = eViseme_AO
}
