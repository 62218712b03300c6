using UnityEngine;

public class Avatar3D : AvatarAnimCompBase 
{
    public bool m_bRetargetingEnabled;
    public GameObject AvatarRoot;
	public Transform bipHead;
	public Transform bipLEye;
	public Transform bipREye;
    public Transform bipCamera;
    public string strAvatarname;
    public static Avatar3D THIS;
    Animator AnimatorComponent = null;

    int m_nHeadLRLayerIdx;
    int m_nHeadUDLayerIdx;
    int m_nHeadTwistLayerIdx;
    int m_nIdleNaturalPose_L_LayerIdx;
    int m_nIdleNaturalPose_R_LayerIdx;
    int m_nIdleLayerIdx;
    int m_nUnveilTeethUpLayerIdx;
    int m_nUnveilTeethDownLayerIdx;
    int m_nMouthSmileLLayerIdx;
    int m_nMouthSmileRLayerIdx;
    int m_nMouthSmileVisimeLLayerIdx;
    int m_nMouthSmileVisimeRLayerIdx;
    int m_nMouthUpsetLLayerIdx;
    int m_nMouthUpsetRLayerIdx;
    int m_nOpenMouthSmileLLayerIdx;
    int m_nOpenMouthSmileRLayerIdx;
    int m_nOpenMouthUpsetLLayerIdx;
    int m_nOpenMouthUpsetRLayerIdx;
    int m_nKissLayerIdx;
    int m_nMouthOpenLayerIdx;
    int m_nLeftEyeClosedLayerIdx;
    int m_nLeftEyeSquintLayerIdx;
    int m_nLeftEyeWideOpenLayerIdx;
    int m_nRightEyeClosedLayerIdx;
    int m_nRightEyeSquintLayerIdx;
    int m_nRightEyeWideOpenLayerIdx;
    int m_nSpecialPose1LayerIdx;
    int m_nSpecialPose2LayerIdx;
    int m_nSpecialPose3LayerIdx;
    int m_nSpecialPose4LayerIdx;
    int m_nEyebrowsSecHideLayerIdx;
    int m_nEyebrowLeftLayerIdx;
    int m_nEyebrowRightLayerIdx;
    int m_nEyebrowLeftExtLayerIdx;
    int m_nEyebrowRightExtLayerIdx;
    int m_nEyebrowLeftSecLayerIdx;
    int m_nEyebrowRightSecLayerIdx;
    int m_nViseme_AA_LayerIdx;
    int m_nViseme_AH_LayerIdx;
    int m_nViseme_AO_LayerIdx;
    int m_nViseme_AW_LayerIdx;
    int m_nViseme_OY_LayerIdx;
    int m_nViseme_EH_LayerIdx;
    int m_nViseme_IH_LayerIdx;
    int m_nViseme_EY_LayerIdx;
    int m_nViseme_Y_LayerIdx;
    int m_nViseme_R_LayerIdx;
    int m_nViseme_L_LayerIdx;
    int m_nViseme_W_LayerIdx;
    int m_nViseme_M_LayerIdx;
    int m_nViseme_N_LayerIdx;
    int m_nViseme_CH_LayerIdx;
    int m_nViseme_FV_LayerIdx;

    Vector3 vInitialMidEyePos = new Vector3();
   
    public override void Start()
    {
        strAvatarname = string.Empty;
	    bipHead = null;
	    bipLEye = null;
	    bipREye = null;
        bipCamera = null;
        THIS = this;
        AnimatorComponent = null;
		trackerOutputInfo = new tTrackerOutputInfo();
		if(AvatarRoot != null)
		{
		    if(bipHead == null)
            {
                bipHead = VPUtils.FindInChildren(AvatarRoot.transform, "BipHead");
            }

            if (bipLEye == null)
            {
                bipLEye = VPUtils.FindInChildren(AvatarRoot.transform, "BipLEye");
            }

            if (bipREye == null)
            {
                bipREye = VPUtils.FindInChildren(AvatarRoot.transform, "BipREye");
            }
		}

        GameObject tmpobject = GameObject.Find("ArtistCamera");
        if(tmpobject != null)
        {
            bipCamera = tmpobject.transform;
        }

        vInitialMidEyePos = new Vector3();
        InitAvatarComponent();
    }

	public override void InitAvatarComponent()
	{
        if (AvatarRoot == null)
            return;

		AnimatorComponent = (Animator)AvatarRoot.GetComponent(typeof(Animator));
        if(AnimatorComponent && AnimatorComponent.enabled)
        {
            AnimatorStateInfo animatorInfo = AnimatorComponent.GetCurrentAnimatorStateInfo(0);
            m_nHeadLRLayerIdx = AnimatorComponent.GetLayerIndex("Head_LR");
            m_nHeadUDLayerIdx = AnimatorComponent.GetLayerIndex("Head_UD");
            m_nHeadTwistLayerIdx = AnimatorComponent.GetLayerIndex("Head_Twist");
            Play("Blend Tree", m_nHeadLRLayerIdx, 1f);
            Play("Blend Tree", m_nHeadUDLayerIdx, 1f);
            Play("Blend Tree", m_nHeadTwistLayerIdx, 1f);

            m_nIdleNaturalPose_L_LayerIdx = AnimatorComponent.GetLayerIndex("idleNaturalPose_L");
            m_nIdleNaturalPose_R_LayerIdx = AnimatorComponent.GetLayerIndex("idleNaturalPose_R");
            Play("naturalPose_L", m_nIdleNaturalPose_L_LayerIdx, 1f);
            Play("naturalPose_R", m_nIdleNaturalPose_R_LayerIdx, 1f);

            m_nIdleLayerIdx = AnimatorComponent.GetLayerIndex("idle");

            m_nUnveilTeethUpLayerIdx = AnimatorComponent.GetLayerIndex("MouthUnveilTeethUp");
            m_nUnveilTeethDownLayerIdx = AnimatorComponent.GetLayerIndex("MouthUnveilTeethDown");

            m_nMouthSmileLLayerIdx = AnimatorComponent.GetLayerIndex("Smile_L");
            m_nMouthSmileRLayerIdx = AnimatorComponent.GetLayerIndex("Smile_R");
            m_nMouthSmileVisimeLLayerIdx = AnimatorComponent.GetLayerIndex("Smile_L_Visemes");
            m_nMouthSmileVisimeRLayerIdx = AnimatorComponent.GetLayerIndex("Smile_R_Visemes");
            m_nMouthUpsetLLayerIdx = AnimatorComponent.GetLayerIndex("Upset_L");
            m_nMouthUpsetRLayerIdx = AnimatorComponent.GetLayerIndex("Upset_R");

            m_nOpenMouthSmileLLayerIdx = AnimatorComponent.GetLayerIndex("OpenSmile_L");
            m_nOpenMouthSmileRLayerIdx = AnimatorComponent.GetLayerIndex("OpenSmile_R");
            m_nOpenMouthUpsetLLayerIdx = AnimatorComponent.GetLayerIndex("OpenUpset_L");
            m_nOpenMouthUpsetRLayerIdx = AnimatorComponent.GetLayerIndex("OpenUpset_R");

            m_nKissLayerIdx = AnimatorComponent.GetLayerIndex("Kiss");
            m_nMouthOpenLayerIdx = AnimatorComponent.GetLayerIndex("MouthOpen");

            m_nLeftEyeClosedLayerIdx = AnimatorComponent.GetLayerIndex("LeftEyeClosed");
            m_nLeftEyeSquintLayerIdx = AnimatorComponent.GetLayerIndex("LeftEyeSquint");
            m_nLeftEyeWideOpenLayerIdx = AnimatorComponent.GetLayerIndex("LeftEyeWideOpen");
            m_nRightEyeClosedLayerIdx = AnimatorComponent.GetLayerIndex("RightEyeClosed");
            m_nRightEyeSquintLayerIdx = AnimatorComponent.GetLayerIndex("RightEyeSquint");
            m_nRightEyeWideOpenLayerIdx = AnimatorComponent.GetLayerIndex("RightEyeWideOpen");
            m_nSpecialPose1LayerIdx = AnimatorComponent.GetLayerIndex("SpecialPose01");
            m_nSpecialPose2LayerIdx = AnimatorComponent.GetLayerIndex("SpecialPose02");
            m_nSpecialPose3LayerIdx = AnimatorComponent.GetLayerIndex("SpecialPose03");
            m_nSpecialPose4LayerIdx = AnimatorComponent.GetLayerIndex("SpecialPose04");

            m_nEyebrowsSecHideLayerIdx = AnimatorComponent.GetLayerIndex("EyebrowsHide");
            m_nEyebrowLeftLayerIdx = AnimatorComponent.GetLayerIndex("LeftEyebrow");
            m_nEyebrowRightLayerIdx = AnimatorComponent.GetLayerIndex("RightEyebrow");
            m_nEyebrowLeftExtLayerIdx = AnimatorComponent.GetLayerIndex("LeftEyebrowExt");
            m_nEyebrowRightExtLayerIdx = AnimatorComponent.GetLayerIndex("RightEyebrowExt");
            m_nEyebrowLeftSecLayerIdx = AnimatorComponent.GetLayerIndex("LeftEyebrowSecondary");
            m_nEyebrowRightSecLayerIdx = AnimatorComponent.GetLayerIndex("RightEyebrowSecondary");

            m_nViseme_AA_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_AA");
            m_nViseme_AH_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_AH");
            m_nViseme_AO_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_AO");
            m_nViseme_AW_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_AW");
            m_nViseme_OY_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_OY");
            m_nViseme_EH_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_EH");
            m_nViseme_IH_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_IH");
            m_nViseme_EY_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_EY");
            m_nViseme_Y_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_Y");
            m_nViseme_R_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_R");
            m_nViseme_L_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_L");
            m_nViseme_W_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_W");
            m_nViseme_M_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_M");
            m_nViseme_N_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_N");
            m_nViseme_CH_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_CH");
            m_nViseme_FV_LayerIdx = AnimatorComponent.GetLayerIndex("Viseme_FV");

            {
                Vector3 vEyeL = new Vector3();
                Vector3 vEyeR = new Vector3();
                this.ComputeEyeLRPos(ref vEyeL, ref vEyeR);
                vInitialMidEyePos = 0.5f * vEyeL + 0.5f * vEyeR;
            }
        }
	}

    public override void ComputeEyeLRPos(ref Vector3 vEyeLPos, ref Vector3 vEyeRPos)
    {
        if(bipLEye!=null)
            vEyeLPos = bipLEye.position;
        if (bipREye != null)
            vEyeRPos = bipREye.position; 
    }

    public override void ComputeMatHeadRot(ref Vector3 headRotEulerAngles)
    {
		if(bipHead != null)
		{
            headRotEulerAngles = bipHead.transform.eulerAngles;
		}
    }

    public override void LookAtCamera(ref float x1, ref float x2, ref float y1)
    {
        if (bipCamera == null)
        {
            GameObject tmpobject = GameObject.Find("ArtistCamera");
            if (tmpobject)
            {
                bipCamera = tmpobject.transform;
            }
        }
        if (bipCamera == null)
            return;

        Vector3 targetLookAt = Camera.main.transform.position - VPUtils.AXEZ(Camera.main.transform) * (15.0f - 8.0f);

        LookAtPoint(targetLookAt, ref x1, ref x2, ref y1);

        if (bIsMinion)
        {
            x1 = VPUtils.LinearFunc(-20, 1, 20, 0.4f, x1);
            x2 = VPUtils.LinearFunc(-20, 0.6f, 20, 0, x2);
            y1 = VPUtils.LinearFunc(-5, 1, 2, 0, y1);
        }
        else
        {
            x1 = VPUtils.LinearFunc(-20, 1, 20, 0, x1);
            x2 = VPUtils.LinearFunc(-20, 1, 20, 0, x2);
            y1 = VPUtils.LinearFunc(-10, 1, 10, 0, y1);
        }
    }

	public override void OrientateHeadBodyAtMouse(ref float yawNorm, ref float rollNorm, ref float pitchNorm, ref float yawBodyNorm)
	{
        Vector3 vEyeL = new Vector3();
        Vector3 vEyeR = new Vector3();
        this.ComputeEyeLRPos(ref vEyeL, ref vEyeR);

        Vector3 targetLookAt = Camera.main.transform.position - vEyeL * 0.5f - vEyeR * 0.5f;
        float orientateDisRatioX = VPUtils.LinearFunc(-3f, 0.1f, -15f, 1f, targetLookAt.z);
        float orientateDisRatioY = VPUtils.LinearFunc(-3f, 0.1f, -15f, 1f, targetLookAt.z);
        float orientateDisRatioZ = VPUtils.LinearFunc(-3f, 0.1f, -15f, 1f, targetLookAt.z);

		base.OrientateHeadBodyAtMouse(ref yawNorm, ref rollNorm, ref pitchNorm, ref yawBodyNorm);

        // center of the eye 
        Vector3 vInitialMidEye = Camera.main.WorldToScreenPoint(vInitialMidEyePos);
        float eye_x = (float)vInitialMidEye.x / (float)Screen.width;
        float eye_y = (float)vInitialMidEye.y / (float)Screen.height;

        float ratioYAW = 1f;
        float ratioROLL = 1.0f;

        if (yawNorm >= 0.5f)
        {
            yawNorm = VPUtils.LinearFunc(1.0f, 0.5f + orientateDisRatioX * 0.5f * ratioYAW,  0.5f, 0.5f, yawNorm);
        }
        else
        {
            yawNorm = VPUtils.LinearFunc(0.5f, 0.5f, 0.00f, 0.5f - orientateDisRatioX * 0.5f * ratioROLL, yawNorm);
        }
        rollNorm = VPUtils.LinearFunc(1.0f, 0.5f + orientateDisRatioY * 0.5f,   0.0f, 0.5f - orientateDisRatioY * 0.5f, rollNorm);
        pitchNorm = VPUtils.LinearFunc(1.0f, 0.5f + orientateDisRatioZ * 0.5f,  0.0f, 0.5f - orientateDisRatioZ * 0.5f, pitchNorm);
    }

    void ActivateSpecialAction(int nIdx)
    {
        AnimatorComponent.SetBool("special_action", true);
        AnimatorComponent.SetFloat("special_action_num", (float)nIdx);
    }

    void UpdateTreeInputs()
    {
        if (MainScript.RunWithoutCpp) return;

        float confidence_size = m_bRetargetingEnabled ? ULSeeTrackerInterface.THIS.m_retarget.confidence : 1f;
        if(AnimatorComponent == null)
        {
            return;
        }
        {
            AnimatorComponent.SetFloat("yaw", trackerOutputInfo.actionInputs[1]);
            AnimatorComponent.SetFloat("roll", trackerOutputInfo.actionInputs[2]);
            AnimatorComponent.SetFloat("pitch", trackerOutputInfo.actionInputs[0]);

            float maxMouthCloseVis = Mathf.Max(
                trackerOutputInfo.actionInputs[13], trackerOutputInfo.actionInputs[9],
                trackerOutputInfo.actionInputs[10], trackerOutputInfo.actionInputs[11],
                trackerOutputInfo.actionInputs[12]);

            float weight = 1.0f;

            SetLayerWeight(m_nUnveilTeethUpLayerIdx, confidence_size * Mathf.Min(1 - Mathf.Clamp01(maxMouthCloseVis), VPUtils.LinearFunc(0.1f, 1, 0.3f, 0, trackerOutputInfo.actionInputs[14])));
            SetLayerWeight(m_nUnveilTeethDownLayerIdx, confidence_size * Mathf.Min(1 - Mathf.Clamp01(weight), VPUtils.LinearFunc(0.1f, 1, 0.3f, 0, trackerOutputInfo.actionInputs[14])));
            Play("Mouth_unveilledTeeth_U", m_nUnveilTeethUpLayerIdx, trackerOutputInfo.actionInputs[16]);
            Play("Mouth_unveilledTeeth_D", m_nUnveilTeethDownLayerIdx, trackerOutputInfo.actionInputs[17]);

            float closedLeftWeight = trackerOutputInfo.actionInputs[9] * trackerOutputInfo.actionInputs[13];
            float closedRightWeight = trackerOutputInfo.actionInputs[10] * trackerOutputInfo.actionInputs[13];

            SetLayerWeight(m_nOpenMouthSmileLLayerIdx, confidence_size * closedLeftWeight * (1 - trackerOutputInfo.actionInputs[8]));
            SetLayerWeight(m_nOpenMouthSmileRLayerIdx, confidence_size * closedRightWeight * (1 - trackerOutputInfo.actionInputs[8]));
            SetLayerWeight(m_nMouthSmileLLayerIdx, confidence_size * (1 - closedLeftWeight));
            SetLayerWeight(m_nMouthSmileRLayerIdx, confidence_size * (1 - closedRightWeight));
            SetLayerWeight(m_nMouthSmileVisimeLLayerIdx, 0);
            SetLayerWeight(m_nMouthSmileVisimeRLayerIdx, 0);
            Play("MouthClosedLeft_U", m_nMouthSmileLLayerIdx, trackerOutputInfo.actionInputs[9]);
            Play("MouthClosedRight_U", m_nMouthSmileRLayerIdx, trackerOutputInfo.actionInputs[10]);
            Play("MouthClosedLeft_visime_U", m_nMouthSmileVisimeLLayerIdx, trackerOutputInfo.actionInputs[9]);
            Play("MouthClosedRight_visime_U", m_nMouthSmileVisimeRLayerIdx, trackerOutputInfo.actionInputs[10]);
            Play("MouthOpenLeft_U", m_nOpenMouthSmileLLayerIdx, trackerOutputInfo.actionInputs[9]);
            Play("MouthOpenRight_U", m_nOpenMouthSmileRLayerIdx, trackerOutputInfo.actionInputs[10]);

            SetLayerWeight(m_nOpenMouthUpsetLLayerIdx, confidence_size * (trackerOutputInfo.actionInputs[13] * trackerOutputInfo.actionInputs[8]));
            SetLayerWeight(m_nOpenMouthUpsetRLayerIdx, confidence_size * (trackerOutputInfo.actionInputs[13] * trackerOutputInfo.actionInputs[8]));
            SetLayerWeight(m_nMouthUpsetLLayerIdx, confidence_size * (1 - trackerOutputInfo.actionInputs[13]));
            SetLayerWeight(m_nMouthUpsetRLayerIdx, confidence_size * (1 - trackerOutputInfo.actionInputs[13]));
            Play("MouthOpenLeft_D", m_nOpenMouthUpsetLLayerIdx, trackerOutputInfo.actionInputs[11]);
            Play("MouthOpenRight_D", m_nOpenMouthUpsetRLayerIdx, trackerOutputInfo.actionInputs[12]);
            Play("MouthClosedLeft_D", m_nMouthUpsetLLayerIdx, trackerOutputInfo.actionInputs[11]);
            Play("MouthClosedRight_D", m_nMouthUpsetRLayerIdx, trackerOutputInfo.actionInputs[12]);

            SetLayerWeight(m_nKissLayerIdx, confidence_size * 1.0f);
            Play("Kiss", m_nKissLayerIdx, trackerOutputInfo.actionInputs[14]);
            AnimatorComponent.SetFloat("kiss", trackerOutputInfo.actionInputs[14]);
            AnimatorComponent.SetFloat("kiss_LR", trackerOutputInfo.actionInputs[15]);

            Play("MouthOpen", m_nMouthOpenLayerIdx, trackerOutputInfo.actionInputs[13]);
            AnimatorComponent.SetFloat("mouth_open", trackerOutputInfo.actionInputs[13]);
            SetLayerWeight(m_nMouthOpenLayerIdx, confidence_size * 1.0f);
            
            AnimatorComponent.SetFloat("mouth_smile_unsure", trackerOutputInfo.actionInputs[8]);
            if (bIsGongBao)
            {
                Play("LeftEyeClosed", m_nLeftEyeClosedLayerIdx, 0.0f);
                Play("RightEyeClosed", m_nRightEyeClosedLayerIdx, 0.0f);
                SetLayerWeight(m_nLeftEyeClosedLayerIdx, 0);
                SetLayerWeight(m_nRightEyeClosedLayerIdx,0);
            }
            else
            {
                SetLayerWeight(m_nLeftEyeClosedLayerIdx, 1.0f);
                SetLayerWeight(m_nRightEyeClosedLayerIdx, 1.0f);
                Play("RightEyeClosed", m_nRightEyeClosedLayerIdx, trackerOutputInfo.actionInputs[27]);
                Play("LeftEyeClosed", m_nLeftEyeClosedLayerIdx, trackerOutputInfo.actionInputs[26]);
            }

            float left_eyebrow_ud = 0.5f;
            float right_eyebrow_ud = 0.5f;
            float left_eyebrow_ext_down = 0.5f;
            float right_eyebrow_ext_down = 0.5f;
            float tmpVal = trackerOutputInfo.actionInputs[20];
            float tmpRegRatio = trackerOutputInfo.actionInputs[21];

            float closedLeftWeight_eb = VPUtils.LinearFunc(0.8f, 1f, 1.0f, 0, trackerOutputInfo.actionInputs[26]);
            float closedRightWeight_eb = VPUtils.LinearFunc(0.8f, 1f, 1.0f, 0, trackerOutputInfo.actionInputs[27]);
            SetLayerWeight(m_nEyebrowLeftLayerIdx, confidence_size * 1.0f);
            SetLayerWeight(m_nEyebrowRightLayerIdx, confidence_size * 1.0f);
            SetLayerWeight(m_nEyebrowLeftExtLayerIdx, confidence_size * 1.0f);
            SetLayerWeight(m_nEyebrowRightExtLayerIdx, confidence_size * 1.0f);
            Play("LeftEyebrow_U_secondary", m_nEyebrowLeftSecLayerIdx, trackerOutputInfo.actionInputs[24]);
            Play("RightEyebrow_U_secondary", m_nEyebrowRightSecLayerIdx, trackerOutputInfo.actionInputs[25]);

            left_eyebrow_ud = trackerOutputInfo.actionInputs[20];
            right_eyebrow_ud = trackerOutputInfo.actionInputs[21];
            left_eyebrow_ext_down = trackerOutputInfo.actionInputs[22];
            right_eyebrow_ext_down = trackerOutputInfo.actionInputs[23];

            float fSeperateWeightL = 1.0f;
            float fSeperateWeightR = 1.0f;
            float fSeperateExtWeightL = 1.0f;
            float fSeperateExtWeightR = 1.0f;

            if (bIsMinion)
            {
                fSeperateWeightL = VPUtils.LinearFunc(0.5f, 1f, 1.0f, 0, trackerOutputInfo.actionInputs[26]);
                fSeperateWeightR = VPUtils.LinearFunc(0.5f, 1f, 1.0f, 0, trackerOutputInfo.actionInputs[27]); ;
                fSeperateExtWeightL = VPUtils.LinearFunc(0.0f, 1f, 1.0f, 0, trackerOutputInfo.actionInputs[26]); ;
                fSeperateExtWeightR = VPUtils.LinearFunc(0.0f, 1f, 1.0f, 0, trackerOutputInfo.actionInputs[27]); ;

                float infOther_eyebrow = (left_eyebrow_ud * 0.5f + right_eyebrow_ud * 0.5f);
                if ((infOther_eyebrow > 0.25f) && (infOther_eyebrow < 0.75f))
                {
                    SetLayerWeight(m_nEyebrowLeftLayerIdx, 0);
                    SetLayerWeight(m_nEyebrowRightLayerIdx, 0);
                }
                else if (infOther_eyebrow <= 0.25f)
                {
                    SetLayerWeight(m_nEyebrowLeftLayerIdx, confidence_size * fSeperateWeightL *
                        VPUtils.LinearFunc(0.25f, 0, 0.0f, 1f, infOther_eyebrow));
                    SetLayerWeight(m_nEyebrowRightLayerIdx, confidence_size * fSeperateWeightR *
                         VPUtils.LinearFunc(0.25f, 0, 0.0f, 1f, infOther_eyebrow));
                }
                else
                {
                    SetLayerWeight(m_nEyebrowLeftLayerIdx, confidence_size * fSeperateWeightL *
                        VPUtils.LinearFunc(0.75f, 0, 1f, 1f, infOther_eyebrow));
                    SetLayerWeight(m_nEyebrowRightLayerIdx, confidence_size * fSeperateWeightR *
                         VPUtils.LinearFunc(0.75f, 0, 1f, 1f, infOther_eyebrow));
                }

                SetLayerWeight(m_nEyebrowLeftExtLayerIdx, 0);
                SetLayerWeight(m_nEyebrowRightExtLayerIdx, 0);
            }
            Play("LeftEyeSquint", m_nLeftEyeSquintLayerIdx, fSeperateExtWeightL * trackerOutputInfo.actionInputs[30]);
            AnimatorComponent.SetFloat("left_eyebrow_ud", left_eyebrow_ud);
            AnimatorComponent.SetFloat("left_eyebrow_ext_ud", left_eyebrow_ext_down);
            Play("RightEyeSquint", m_nRightEyeSquintLayerIdx, fSeperateExtWeightR * trackerOutputInfo.actionInputs[31]);
            AnimatorComponent.SetFloat("right_eyebrow_ud", right_eyebrow_ud);
            AnimatorComponent.SetFloat("right_eyebrow_ext_ud", right_eyebrow_ext_down);

            AnimatorComponent.SetFloat("left_eye_lr", trackerOutputInfo.actionInputs[32]);
            AnimatorComponent.SetFloat("left_eye_ud", trackerOutputInfo.actionInputs[33]);
            AnimatorComponent.SetFloat("right_eye_lr", trackerOutputInfo.actionInputs[34]);
            AnimatorComponent.SetFloat("right_eye_ud", trackerOutputInfo.actionInputs[35]);

			//for visemes
			for (int i = m_nViseme_AA_LayerIdx; i <= m_nViseme_FV_LayerIdx; ++i)
			{
                SetLayerWeight(i, trackerOutputInfo.visemeInputs[i - m_nViseme_AA_LayerIdx]);
			}
        }
    }

    void SetLayerWeight(int layerIndex, float weight)
    {
        if(layerIndex!=-1)
        {
            AnimatorComponent.SetLayerWeight(layerIndex, weight);
        }
    }

    void Play(string name, int layerIndex, float normalizedTime)
    {
        if (layerIndex != -1)
        {
            AnimatorComponent.Play(name, layerIndex, normalizedTime);
        }
    }

    void Update()
    {
        if(AnimatorComponent !=null )
        { 
			UpdateTreeInputs();
		}

    }

    void LateUpdate()
    {
    }
}
