public class tTrackerOutputInfo
{
    public float[] actionInputs = new float[76];
    public float[] visemeInputs = new float[16];

    public tTrackerOutputInfo()
    {
        for (int i = 0; i < 76; i++)
        {
            actionInputs[i] = 0;
        }

        actionInputs[0] = 0.5f;
        actionInputs[1] = 0.5f;
        actionInputs[2] = 0.5f;
        actionInputs[3] = 0.5f;
        actionInputs[4] = 0.5f;
        actionInputs[5] = 0.5f;
        actionInputs[15] = 0.5f;
        actionInputs[20] = 0.5f;
        actionInputs[21] = 0.5f;
        actionInputs[22] = 0.5f;
        actionInputs[23] = 0.5f;
        actionInputs[24] = 0.5f;
        actionInputs[25] = 0.5f;
        actionInputs[26] = 0.33f;
        actionInputs[27] = 0.33f;
        actionInputs[32] = 0.5f;
        actionInputs[33] = 0.5f;
        actionInputs[34] = 0.5f;
        actionInputs[35] = 0.5f;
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
        for (int i = 0; i < 16; i++)
        {
            visemeInputs[i] = 0;
        }
    }
}
