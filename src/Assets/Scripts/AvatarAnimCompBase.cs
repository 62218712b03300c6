/*
 * Turns a 3D target or a touch point into eye and head steering values, returned through ref
 * floats. Subclasses provide the eye positions and head rotation through ComputeEyeLRPos and
 * ComputeMatHeadRot, which LookAtPoint and LookAtMouse call; the base versions do nothing and
 * leave zero vectors. The touch-driven methods read the first touch, scale it by the screen size
 * and pass it through VPUtils.LinearFunc. LookAtMouse also reads trackerOutputInfo.actionInputs,
 * so that field must be assigned before it runs.
 */
using UnityEngine;

public class AvatarAnimCompBase : MonoBehaviour {
	protected bool bIsGongBao;
	protected bool bIsMinion;
	public tTrackerOutputInfo trackerOutputInfo;
    // Use this for initialization
	public virtual void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

	public virtual void InitAvatarComponent()
	{
	}


	public virtual void ComputeEyeLRPos(ref Vector3 vEyeLPos, ref Vector3 vEyeRPos)
	{
	}
	
	public virtual void ComputeMatHeadRot(ref Vector3 headRotEulerAngles)
	{
	}

	/// <summary>
	/// Returns signed angles in degrees from Vector3.Angle, not sines: x1 uses the left eye and x2
	/// the right eye for side-to-side, and y1 is the up-down angle from the midpoint between the
	/// eyes.
	/// </summary>
	public virtual void LookAtPoint(Vector3 vTarget, ref float x1, ref float x2, ref float y1) {
		Vector3 vEyeLPos = new Vector3();
		Vector3 vEyeRPos = new Vector3();
		ComputeEyeLRPos(ref vEyeLPos, ref vEyeRPos);
		Vector3 headRotEulerAngles = new Vector3();
		ComputeMatHeadRot(ref headRotEulerAngles);
		
		Vector3 vRelaTarget = vTarget;
		Vector3 vDirL = (vRelaTarget - vEyeLPos).normalized;
		Vector3 vDirR = (vRelaTarget - vEyeRPos).normalized;
		
		// The head's forward direction is the negated VPUtils.AXEZ result for the head Euler
		// angles.
		Vector3 vHeadLookLR = -VPUtils.AXEZ(headRotEulerAngles);
		
		Vector3 vHeadLookLRYZ = vHeadLookLR.normalized;
		Vector3 vHeadLookUDYZ = vHeadLookLR.normalized;
		
		Vector3 vTargetLRYZ = vDirL;
		Vector3 vTargetUDYZ = vDirR;
		
		Vector3 vU = VPUtils.AXEY(Camera.main.transform);
		// Flattens the vectors by zeroing the world axis closest to the camera's up axis. When no
		// axis is strictly largest, the z branch runs.
		if(Mathf.Abs(vU.y) > Mathf.Abs(vU.x) && Mathf.Abs(vU.y) > Mathf.Abs(vU.z))
		{
			vHeadLookLRYZ.y = 0;
			vHeadLookUDYZ.y = 0;
			vTargetLRYZ.y = 0;
			vTargetUDYZ.y = 0;
		}
		else if(Mathf.Abs(vU.x) > Mathf.Abs(vU.y) && Mathf.Abs(vU.x) > Mathf.Abs(vU.z))
		{
			vHeadLookLRYZ.x = 0;
			vHeadLookUDYZ.x = 0;
			vTargetLRYZ.x = 0;
			vTargetUDYZ.x = 0;
		}
		else {
			vHeadLookLRYZ.z = 0;
			vHeadLookUDYZ.z = 0;
			vTargetLRYZ.z = 0;
			vTargetUDYZ.z = 0;
		}
		
		Vector3 vCross_LR_YZ= Vector3.Cross(vHeadLookLRYZ.normalized, vTargetLRYZ.normalized);
		Vector3 vCross_UD_YZ = Vector3.Cross(vHeadLookUDYZ.normalized, vTargetUDYZ.normalized);
		// The sign of the angle comes only from the y component of the cross product.
		float sinRoll_LR = Mathf.Sign (vCross_LR_YZ.y) * Vector3.Angle (vHeadLookLRYZ.normalized, vTargetLRYZ.normalized);
		float sinRoll_UD = Mathf.Sign (vCross_UD_YZ.y) * Vector3.Angle (vHeadLookUDYZ.normalized, vTargetUDYZ.normalized);
		
		Vector3 vEyePlaneCenter = vEyeLPos * 0.5f + vEyeRPos * 0.5f;
		// Resets these two vectors because the flattening above zeroed one of their components.
		vHeadLookLRYZ = vHeadLookLR.normalized;
		vHeadLookUDYZ = vHeadLookLR.normalized;
		Vector3 vTargetRelaPlaneCenter = vRelaTarget - vEyePlaneCenter;
		Vector3 vTargetYX = vTargetRelaPlaneCenter.normalized;
		
		Vector3 vH = VPUtils.AXEX(Camera.main.transform);
		// Second flattening: zeroes the world axis closest to the camera's right axis, leaving the
		// vertical offset.
		if(Mathf.Abs(vH.x) > Mathf.Abs(vH.y) && Mathf.Abs(vH.x) > Mathf.Abs(vH.z))
		{
			vHeadLookLRYZ.x = 0;
			vHeadLookUDYZ.x = 0;
			vTargetYX.x = 0;
			vTargetYX.x = 0;
		}
		else if(Mathf.Abs(vH.y) > Mathf.Abs(vH.x) && Mathf.Abs(vH.y) > Mathf.Abs(vH.z))
		{
			vHeadLookLRYZ.y = 0;
			vHeadLookUDYZ.y = 0;
			vTargetYX.y = 0;
			vTargetYX.y = 0;
		}
		else {
			vHeadLookLRYZ.z = 0;
			vHeadLookUDYZ.z = 0;
			vTargetYX.z = 0;
			vTargetYX.z = 0;
		}
		
		// Both head vectors are the same here, so their average is just that flattened head
		// direction.
		Vector3 vCross_YX= Vector3.Cross(vTargetYX.normalized, vHeadLookLRYZ.normalized * 0.5f + vHeadLookUDYZ.normalized * 0.5f);
		
		float sinPitch = Mathf.Sign (vCross_YX.x) * Vector3.Angle (vTargetYX.normalized, vHeadLookLRYZ.normalized * 0.5f + vHeadLookUDYZ.normalized * 0.5f);
		
		x1 = sinRoll_LR;
		x2 = sinRoll_UD;
		y1 = sinPitch;
	}
	
	public virtual void LookAtCamera(ref float x1, ref float x2, ref float y1)
	{
	}

	public virtual void LookAtMouse (ref float x1, ref float x2, ref float y1)
	{
		Vector3 vTouchAtScreenXY = new Vector3 ();  
		// Needs at least one active touch. Example: a touch at (540, 960) on a 1080x1920 screen
		// gives xNorm 0.5 and yNorm 0.5.
		vTouchAtScreenXY = Input.GetTouch(0).position;
		float xNorm = vTouchAtScreenXY.x / Screen.width;
		float yNorm = vTouchAtScreenXY.y / Screen.height;
		
		Vector3 vTouchAnchor = new Vector3(xNorm, yNorm, 0);
		
		float z = 0.0f;
		if(xNorm < 0.5f)
		{
			z = VPUtils.LinearFunc(0f, 0f, 0.5f, 0.05f, xNorm);
		}
		else
		{
			z = VPUtils.LinearFunc(0.5f, 0.05f, 1.0f, 0f, xNorm);
		}
		
		if(bIsMinion)
		{
			z = 0.0f;
		}
		float x3 = VPUtils.LinearFunc(0.3f, -0.5f, 0.7f, 0.5f, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eFE_Head_Yaw]);
		float x0 = VPUtils.LinearFunc(0.3f, -0.5f, 0.7f, 0.5f, trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eFE_Head_Pitch]);
		
		Vector3 vEyeLPos = new Vector3();
		Vector3 vEyeRPos = new Vector3();
		ComputeEyeLRPos(ref vEyeLPos, ref vEyeRPos);
		Vector3 vScreenEyePos = Camera.main.WorldToScreenPoint((vEyeLPos) * 0.5f + (vEyeRPos) * 0.5f);
		float eyeNormScreenX = vScreenEyePos.x / Screen.width;
		float eyeNormScreenY = vScreenEyePos.y / Screen.height;

		// Both eye outputs take the same horizontal touch value.
		x2 = xNorm;
		x1 = xNorm;
		// Triples the touch's vertical offset from the eyes' screen height. Example: yNorm 0.6
		// with the eyes at 0.5 gives 0.6 + 2 × 0.1 = 0.8. Values below 0.5 are then remapped.
		yNorm = yNorm + (2f) * (yNorm - eyeNormScreenY);
		if(yNorm < 0.5f)
		{
			yNorm = VPUtils.LinearFunc(0.5f, 0.5f, 0.3f, 0.0f, yNorm); 			
		}
		y1 = yNorm;
	}

	/// <summary>
	/// Uses no avatar state; all four outputs come only from the first touch's normalized screen
	/// position.
	/// </summary>
	public virtual void OrientateHeadBodyAtMouse(ref float yawNorm, ref float rollNorm, ref float pitchNorm, ref float yawBodyNorm)
	{
		Vector3 vTouchAtScreenXY = new Vector3 ();  
		vTouchAtScreenXY = Input.GetTouch(0).position;
		float xNorm = vTouchAtScreenXY.x / Screen.width;
		float yNorm = vTouchAtScreenXY.y / Screen.height;
		
		yawNorm = VPUtils.LinearFunc(0f, 1f, 1f, 0f, xNorm);
		float xContract = VPUtils.LinearFunc(0f, -1f, 1f, 1f, xNorm);
		float yContract = VPUtils.LinearFunc(0, -1, 1, 1, yNorm);
		
		// Roll depends on the product of both remapped coordinates, so the touch's quadrant around
		// the screen centre sets its direction.
		rollNorm = VPUtils.LinearFunc(-1f, 0f, 1f, 1f, xContract * yContract);
		pitchNorm = VPUtils.LinearFunc(0f, 1f, 1f, 0f, yNorm);
		
		// Body yaw uses the same mapping as head yaw.
		yawBodyNorm = VPUtils.LinearFunc(0f, 1f, 1f, 0f, xNorm);
	}
}
