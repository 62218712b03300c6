/// <summary>
/// Holds a float per action unit and per viseme that a tracker fills in, starting from a preset
/// pose. The constructor zeroes both arrays, then sets the named head, body, kiss, brow and
/// eye-direction entries to 0.5 and both blinks to 0.33. Numbered slots 50 to 62 and 63 to 75 then
/// get the same pattern thirteen apart: 1 at 62 and 75, 0.2 at 52 and 65, 0 at 51 and 64, 0.5 at
/// the next three, 0.66 at the last five. The size 76 appears in both the array and the zeroing
/// loop. Both arrays are public fields that callers read and write directly.
/// </summary>
public class tTrackerOutputInfo
{
    public float[] actionInputs = new float[76];
    public float[] visemeInputs = new float[(int)eVisemeTypes.eViseme_COUNT];

    public tTrackerOutputInfo()
    {
        for (int i = 0; i < 76; i++)
        {
            actionInputs[i] = 0;
        }

        actionInputs[(int)eActionUnitTypes.eFE_Head_Pitch] = 0.5f;
        actionInputs[(int)eActionUnitTypes.eFE_Head_Yaw] = 0.5f;
        actionInputs[(int)eActionUnitTypes.eFE_Head_Roll] = 0.5f;
        actionInputs[(int)eActionUnitTypes.eFE_Body_Pitch] = 0.5f;
        actionInputs[(int)eActionUnitTypes.eFE_Body_Yaw] = 0.5f;
        actionInputs[(int)eActionUnitTypes.eFE_Body_Roll] = 0.5f;
        actionInputs[(int)eActionUnitTypes.eAU18LR_KissLeftRight] = 0.5f;
        actionInputs[(int)eActionUnitTypes.eAU01_InnerBrowRaiser_Left] = 0.5f;
        actionInputs[(int)eActionUnitTypes.eAU01LR_InnerBrowRaiser_Right] = 0.5f;
        actionInputs[(int)eActionUnitTypes.eAU02_OuterBrowRaiser_Left] = 0.5f;
        actionInputs[(int)eActionUnitTypes.eAU02LR_OuterBrowRaiser_Right] = 0.5f;
        actionInputs[(int)eActionUnitTypes.eAU05_InnerBrowRaiser_Left] = 0.5f;
        actionInputs[(int)eActionUnitTypes.eAU05LR_InnerBrowRaiser_Right] = 0.5f;
        actionInputs[(int)eActionUnitTypes.eAU45_BlinkClosed_Left] = 0.33f;
        actionInputs[(int)eActionUnitTypes.eAU45R_BlinkClosed_Right] = 0.33f;
        actionInputs[(int)eActionUnitTypes.eAU62_EyeExpression_L_LeftRight] = 0.5f;
        actionInputs[(int)eActionUnitTypes.eAU63_EyeExpression_L_UpDown] = 0.5f;
        actionInputs[(int)eActionUnitTypes.eAU64_EyeExpression_R_LeftRight] = 0.5f;
        actionInputs[(int)eActionUnitTypes.eAU65_EyeExpression_R_UpDown] = 0.5f;
        actionInputs[62] = 1;
        actionInputs[52] = 0.2f;
        actionInputs[50] = 0.5f;
        actionInputs[51] = 0.0f;
        actionInputs[53] = 0.5f;
        actionInputs[54] = 0.5f;
        actionInputs[55] = 0.5f;
        actionInputs[56] = 0.66f;
        actionInputs[57] = 0.66f;
        actionInputs[58] = 0.66f;
        actionInputs[59] = 0.66f;
        actionInputs[60] = 0.66f;
        actionInputs[75] = 1;
        actionInputs[65] = 0.2f;
        actionInputs[63] = 0.5f;
        actionInputs[64] = 0.0f;
        actionInputs[66] = 0.5f;
        actionInputs[67] = 0.5f;
        actionInputs[68] = 0.5f;
        actionInputs[69] = 0.66f;
        actionInputs[70] = 0.66f;
        actionInputs[71] = 0.66f;
        actionInputs[72] = 0.66f;
        actionInputs[73] = 0.66f;
        for (int i = 0; i < (int)eVisemeTypes.eViseme_COUNT; i++)
        {
            visemeInputs[i] = 0;
        }
    }
}
