using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Xunit;

// The tracking, animation, rendering and customisation jobs, driven through the start as a user does.
public class JobsTrackingTests : IDisposable
{
	// A neutral face: the first tracked pose calibrates.
	public JobsTrackingTests()
	{
		// The time URL is mapped to a file no test writes, so the time request fails and the start
		// falls back to the local clock, as RewardsTests does with no server time.
		Support.SetEnv("UNITY_URL_MAP", "http://www.timeapi.org/utc/now=file:///nonexistent/t4-time.txt");
		// This pose is tracked before the app starts, so it becomes the calibrated pose and the
		// later yaw values are measured against yaw 0.
		Support.Track("yaw=0 gazeL=0,0 gazeR=0,0");
	}

	/// <summary>
	/// This clears the URL mapping and the tracker file and un-buys custom Live2D, which
	/// Live2DFollowsTheTracker sets, so each test starts from the same state.
	/// </summary>
	public void Dispose()
	{
		Support.SetEnv("UNITY_URL_MAP", null);
		Support.SetEnv("FACERIG_TRACKER_FILE", null);
		Support.FaceRigTest_SetDlcBought("custom_live2d_and", 0);
	}

	/// <summary>
	/// A null category keeps the window that is already open. The 10 frames let the list open
	/// before the item is clicked, and the 4 frames let the chosen item load.
	/// </summary>
	static void Choose(string category, string item)
	{
		App.Command("click AvatarsButton");
		if (category != null)
			App.Command("click CategoryContent/" + category);
		Support.Frames(10);
		App.Command("click " + item);
		Support.Frames(4);
	}

	// InputFilter (head angles less the calibrated pose, yaw range +-45 degrees) -> Avatar3D: parameters, eye closure, the viseme's layer
	// and the mouth layers weighted by the retargeting confidence (retargeting is on for avatar01); a centred gaze looks at the
	// camera (eyes centred), a far gaze turns both eyes; the look-at pitch in degrees, a touch's height against the eyes' height.
	// Without the tracker interface InputFilter runs on.
	[Fact]
	public void Avatar3DFollowsTheTracker()
	{
		Support.StartApp();
		// Yaw 20 in the +-45 range gives 0.5 + 20/90 = 0.722. Confidence 0.5 becomes the Kiss
		// layer's weight, and AA at 0.9 still gives its layer the full weight 1.
		Support.Track("yaw=20 closeL=1 closeR=1 visemes=AA:0.9 confidence=0.5 gazeL=0,0 gazeR=0,0");
		Support.Frames(20);

		Animator animator = App.Find<Animator>("AvatarRoot");
		// A centred gaze looks at the camera, so both eyes sit at the middle of their 0..1 range.
		Assert.InRange(animator.GetFloat("left_eye_lr"), 0.45f, 0.55f);
		Assert.InRange(animator.GetFloat("right_eye_lr"), 0.45f, 0.55f);
		Assert.Equal(0.5f + 20f / 90f, animator.GetFloat("yaw"), 3);
		Assert.Equal(0.5f, animator.GetFloat("roll"), 3);
		// Eye closure is checked on the action inputs, not on an animator parameter.
		Assert.Equal(1f, Avatar3D.THIS.trackerOutputInfo.actionInputs[(int)eActionUnitTypes.eAU45_BlinkClosed_Left], 2);
		Assert.Equal(1f, animator.GetLayerWeight(animator.GetLayerIndex("Viseme_AA")), 2);
		Assert.Equal(0f, animator.GetLayerWeight(animator.GetLayerIndex("Viseme_AH")));
		Assert.Equal(0.5f, animator.GetLayerWeight(animator.GetLayerIndex("Kiss")), 3);

		Support.Track("gazeL=0.5,0 gazeR=0.5,0");
		Support.Frames(20);
		// The same gaze of 0.5 on both eyes turns both of them near the end of the range.
		Assert.True(animator.GetFloat("left_eye_lr") > 0.9f && animator.GetFloat("right_eye_lr") > 0.9f);

		// the pitch to a point 45 degrees above or below the eyes; a touch on the eyes' screen point gets no
		// vertical correction (below the middle: 0.5..0.3 of the height -> 0.5..0)
		Vector3 eyes = (Avatar3D.THIS.bipLEye.position + Avatar3D.THIS.bipREye.position) / 2f, screen = Camera.main.WorldToScreenPoint(eyes);
		// These are the ref outputs of the look-at. Only y1, the pitch, is checked.
		float x1 = 0f, x2 = 0f, y1 = 0f;
		// The point is 1 up and 1 forward, so the pitch is atan(1/1) = 45 degrees.
		Avatar3D.THIS.LookAtPoint(eyes + new Vector3(0f, 1f, 1f), ref x1, ref x2, ref y1);
		Assert.Equal(45f, y1, 2);
		Avatar3D.THIS.LookAtPoint(eyes + new Vector3(0f, -1f, 1f), ref x1, ref x2, ref y1);
		Assert.Equal(-45f, y1, 2);
		// The coroutine yields once, so LookAtMouse reads the pointer after the tap has been
		// applied.
		IEnumerator Touch() { yield return null; Avatar3D.THIS.LookAtMouse(ref x1, ref x2, ref y1); }
		MainScript.THIS.StartCoroutine(Touch());
		App.Command(string.Format(CultureInfo.InvariantCulture, "tap {0} {1}", screen.x, screen.y));
		Assert.Equal(VPUtils.LinearFunc(0.5f, 0.5f, 0.3f, 0f, screen.y / Screen.height), y1, 3);

		// without the tracker interface InputFilter keeps to the default inputs
		UnityEngine.Object.Destroy(App.Find<ULSeeTrackerInterface>("MainCamera"));
		// Object.Destroy takes effect at the end of the frame. The following frames then run
		// InputFilter without the interface.
		Support.Frames(3);
		Support.NoExceptions();
	}

	// Avatar2D.UpdateModel -> Live2D parameters: head angle remapped to 30..-30, a wink closes one eye (open eyes keep the model
	// file's 1), mouth open, a head roll leans the body; a custom model named shizuku gets its own parameters.
	[Fact]
	public void Live2DFollowsTheTracker()
	{
		// The custom Live2D purchase must count as bought for the shizuku folder to be listed.
		// Dispose resets it.
		Support.FaceRigTest_SetDlcBought("custom_live2d_and", 1);
		string folder = Support.NewDataFolder(), shizuku = Path.Combine(folder, "Live2D", "avatarlive2dshizuku");
		// The folder carries the avatarlive2d prefix that custom Live2D avatars are stored under.
		Directory.CreateDirectory(shizuku);
		File.WriteAllText(Path.Combine(shizuku, "shizuku.model"), "model");
		Support.StartApp(folder);
		Choose("Live2D", "Live2DWindow/avatarlive2d01");
		Support.Frames(10);
		LAppModelProxy proxy = App.Find<LAppModelProxy>("AvatarRoot");
		// The lambda captures the variable proxy, not its value, so after the reassignment below
		// it reads the new model.
		Func<string, float> param = name => proxy.GetModel().getLive2DModel().getParamFloat(proxy.GetModel().getLive2DModel().getParamIndex(name));
		Assert.Equal(0f, param("PARAM_ANGLE_X"), 2);
		Assert.Equal(0f, param("PARAM_MOUTH_OPEN_Y"), 2);
		Assert.Equal(1f, param("PARAM_EYE_L_OPEN"));
		Assert.Equal(1f, param("PARAM_EYE_R_OPEN"));

		Support.Track("yaw=20 closeL=1 jawDrop=1 gazeL=0,0 gazeR=0,0");
		Support.Frames(20);
		// The 0..1 yaw maps to 30..-30: 30 - 60 * 0.722 = -13.3.
		Assert.Equal(30f - 60f * (0.5f + 20f / 90f), param("PARAM_ANGLE_X"), 2);
		Assert.Equal(0f, param("PARAM_EYE_L_OPEN"), 2);
		Assert.Equal(1f, param("PARAM_EYE_R_OPEN"));
		Assert.True(param("PARAM_MOUTH_OPEN_Y") > 0.5f);
		Support.Track("roll=20 gazeL=0,0 gazeR=0,0");
		Support.Frames(20);
		Assert.NotEqual(0f, param("PARAM_BODY_ANGLE_Z"));

		// the model named shizuku turns its body with PARAM_BODY_X and has no PARAM_BODY_ANGLE_Z to lean
		App.Command("click Live2DWindow/avatarlive2dshizuku");
		Support.Frames(20);
		// Switching avatars gives AvatarRoot a new proxy, so it is fetched again.
		proxy = App.Find<LAppModelProxy>("AvatarRoot");
		Assert.Equal(0f, param("PARAM_BODY_ANGLE_Z"));
		Support.NoExceptions();
	}

	// Retargeting follows the lip offsets (in the support mesh's uv space: +y moves the lips down) and the brow offsets (+y up);
	// switched off (MainScript.EnableRetargeting, as the option and the avatar list's RetargetingState do) the bones hold.
	[Fact]
	public void RetargetingMovesLipAndBrowBonesUntilSwitchedOff()
	{
		Support.StartApp();
		Transform corner = App.Find("BipLLipCorner").transform, brow = App.Find("BipLEyebrow_2").transform;
		Vector3 cornerRest = corner.position, browRest = brow.position;
		// All 12 lip points are offset by 0.5 in uv space, and +y moves the lips down.
		string lips = "lips=" + string.Join(",", Enumerable.Repeat("0,0.5", 12));
		// The 5 left-brow points are offset by 0.2, which moves them up.
		Support.Track(lips + " browL=" + string.Join(",", Enumerable.Repeat("0,0.2", 5)) + " gazeL=0,0 gazeR=0,0");
		Support.Frames(3);
		Vector3 cornerMoved = corner.position;
		Assert.True(cornerMoved.y < cornerRest.y - 0.001f, "lip corner " + cornerMoved);
		Assert.True(brow.position.y > browRest.y + 0.001f, "brow " + brow.position);

		MainScript.THIS.EnableRetargeting(0);
		Support.Track("lips=" + string.Join(",", Enumerable.Repeat("0,-0.5", 12)) + " gazeL=0,0 gazeR=0,0");
		Support.Frames(3);
		Assert.False(App.Find<Retargeting>("AvatarRoot").enabled);
		// The reference is the moved position, not the rest one: switched off, the bones keep
		// their last pose, and the -0.5 offset has no effect.
		Support.Near(cornerMoved, corner.position);
		Support.NoExceptions();
	}

	// 68 landmarks of a face (jaw, brows, nose, eyes, lips) in image units, after pitch, yaw, roll and mouth opening.
	static string Mask(float mouthOpen)
	{
		// 68 landmarks, each an x and y pair, give 136 floats.
		float[] p = new float[136];
		// Landmark i is stored at 2i (x) and 2i+1 (y), scaled by one half.
		void Set(int i, float x, float y) { p[2 * i] = 0.5f * x; p[2 * i + 1] = 0.5f * y; }
		// The jaw points 0..16 follow a lower half circle. The angle runs from pi to 2 pi, so i =
		// 8 is the chin: (0, 0.1 - 0.55) * 0.5 = (0, -0.225).
		for (int i = 0; i <= 16; i++) { float a = Mathf.PI * (1f + i / 16f); Set(i, 0.45f * Mathf.Cos(a), 0.1f + 0.55f * Mathf.Sin(a)); }
		// The brows are 17..21 and 22..26, and the nose bridge follows at 27..30.
		for (int i = 0; i < 5; i++) { Set(17 + i, -0.3f + 0.05f * i, 0.3f); Set(22 + i, 0.1f + 0.05f * i, 0.3f); }
		for (int i = 0; i < 4; i++) Set(27 + i, 0f, 0.2f - 0.07f * i);
		// The nostrils are 31..35, and the eyes 36..41 and 42..47 are small ellipses.
		for (int i = 0; i < 5; i++) Set(31 + i, -0.06f + 0.03f * i, -0.07f);
		for (int i = 0; i < 6; i++)
		{
			float a = Mathf.PI - i * Mathf.PI / 3f;
			Set(36 + i, -0.2f + 0.07f * Mathf.Cos(a), 0.2f + 0.03f * Mathf.Sin(a));
			Set(42 + i, 0.2f + 0.07f * Mathf.Cos(a), 0.2f + 0.03f * Mathf.Sin(a));
		}
		// The outer lip is 48..59, and the inner lip 60..67 is flatter.
		for (int i = 0; i < 12; i++) { float a = Mathf.PI - i * Mathf.PI / 6f; Set(48 + i, 0.12f * Mathf.Cos(a), -0.25f + 0.05f * Mathf.Sin(a)); }
		for (int i = 0; i < 8; i++) { float a = Mathf.PI - i * Mathf.PI / 4f; Set(60 + i, 0.06f * Mathf.Cos(a), -0.25f + 0.015f * Mathf.Sin(a)); }
		// Pitch, yaw and roll are 0 and are followed by the mouth opening. The invariant culture
		// keeps a decimal point whatever the system locale.
		return "mask0=0,0,0," + mouthOpen.ToString(CultureInfo.InvariantCulture) + "," + string.Join(",", p.Select(v => v.ToString(CultureInfo.InvariantCulture)));
	}

	// The face mask clones itself for 5 faces; the tracked face 0 poses its bones from the contours, is shown and opens its mouth;
	// untracked faces stay hidden.
	[Fact]
	public void FaceMaskPosedFromContours()
	{
		Support.StartApp();
		Choose("Facemasks", "FacemasksWindow/avatarmask01");
		FaceMask[] faces = App.Find("AvatarRoot").GetComponentsInChildren<FaceMask>();
		// The five clones are numbered 0..4 in child order.
		Assert.Equal(new[] { 0, 1, 2, 3, 4 }, faces.Select(f => f.FaceIndex).ToArray());
		Transform contour = faces[0].transform.Find("Character/BipLContour_1");
		// Face 1 is never tracked, so its bone gives the rest position to compare against.
		Vector3 rest = faces[1].transform.Find("Character/BipLContour_1").position;

		Support.Track(Mask(1f));
		Support.Frames(6);
		Assert.True((contour.position - rest).magnitude > 0.01f, "contour bone at " + contour.position);
		Assert.True(faces[0].transform.Find("Mask").GetComponent<MeshRenderer>().enabled);
		Assert.False(faces[1].transform.Find("Mask").GetComponent<MeshRenderer>().enabled);
		Assert.True(faces[0].GetComponent<Animator>().GetBool("mouth_open"));
		Support.NoExceptions();
	}

	// avatar01's config: Bip_LipDown's height in BipHead, over the clip's range (the lip drops 0.01 over 1 s, (int)(1 / (1/60f)) = 59
	// samples at 1/60 s: from the rest height down 0.01 * 58/60), weight = 1 - (value - min) / range, written to uv4.x of the
	// vertices skinned to the cheeks (3 and 5): 0 with the mouth closed, more once Retargeting drops the lower lip.
	[Fact]
	public void AnimatedNormalsWriteUv4()
	{
		Support.StartApp();
		Mesh mesh = App.Find<SkinnedMeshRenderer>("AvatarRoot").sharedMesh;
		// With the mouth closed, all 9 vertices have 0 in uv4.x.
		Assert.Equal(new double[9], mesh.uv4.Select(v => Math.Round(v.x, 3)));
		// The first 7 lip points are left at 0 and only the last 5 are offset downwards.
		Support.Track("lips=" + string.Join(",", Enumerable.Repeat("0,0", 7).Concat(Enumerable.Repeat("0,0.5", 5))) + " gazeL=0,0 gazeR=0,0");
		Support.Frames(3);

		float weight = mesh.uv4[3].x;
		Assert.InRange(weight, 0.3f, 0.6f);
		// Only the cheek-skinned vertices 3 and 5 get the weight, and both get the same value.
		Assert.Equal(new[] { 0f, 0f, 0f, weight, 0f, weight, 0f, 0f, 0f }, mesh.uv4.Select(v => v.x));
		Support.NoExceptions();
	}

	// A modifier of a blended-normals config as ReadModifierData reads it: fractional distances, the axis as a number (0 X, 1 Y,
	// 2 Z), affected bones only from its own array (an empty one takes none of the next modifier's).
	[Fact]
	public void BlendedNormalsConfigReadsNumbersAndItsOwnBones()
	{
		Support.StartApp();
		// The first modifier has axis 1 and an empty bone array. The second has the axis as the
		// letter Z and one bone, BipLCheek.
		string config = "m_arrModifiers(0)=(m_strReferenceBoneName=\"BipHead\",m_nReferenceAxis=1,m_strBoneName=\"Bip_LipDown\",m_nAffectedComponent=0,"
			+ "m_fValueDistanceMin=0.25,m_fValueDistanceMax=1.5,m_arrAffectedBones=())\nm_arrModifiers(1)=(m_strReferenceBoneName=\"BipHead\","
			+ "m_nReferenceAxis=Z,m_strBoneName=\"BipJaw\",m_nAffectedComponent=0,m_fValueDistanceMin=0,m_fValueDistanceMax=1,"
			+ "m_arrAffectedBones=((m_strBoneName=\"BipLCheek\")))";
		BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
		// Modifier and ReadModifierData are not public, so they are reached by reflection.
		Type type = typeof(AnimatedNormals).GetNestedType("Modifier", BindingFlags.NonPublic);
		Func<int, object> read = start =>
		{
			object modifier = Activator.CreateInstance(type);
			typeof(AnimatedNormals).GetMethod("ReadModifierData", flags).Invoke(AnimatedNormals.THIS, new object[] { config, modifier, start });
			return modifier;
		};
		// The second read starts at the offset of m_arrModifiers(1), so it parses only that entry.
		object first = read(0), second = read(config.IndexOf("m_arrModifiers(1)"));
		Assert.Equal(0.25f, type.GetField("ValueDistanceMin").GetValue(first));
		Assert.Equal(1.5f, type.GetField("ValueDistanceMax").GetValue(first));
		Assert.Equal("Y", type.GetField("EvaluationAxis", flags).GetValue(first).ToString());
		// The empty array must not take BipLCheek from the following modifier.
		Assert.Empty((List<GameObject>)type.GetField("AffectedBoneList").GetValue(first));
		Assert.Equal(new[] { "BipLCheek" }, ((List<GameObject>)type.GetField("AffectedBoneList").GetValue(second)).Select(g => g.name));
	}

	// The customisation menu selects the first customisation (hair, shader kept); the picker's colour reaches the selected
	// customisation's materials; eyes get the customisation shader with type 0. An avatar without customisations opens it too.
	[Fact]
	public void CustomisationColourReachesMaterials()
	{
		Support.StartApp();
		Support.Frames(2);
		App.Command("click CustomizeButton");
		Support.Frames(10);
		// Red is picked before any click on a customisation, so it goes to the one the menu
		// selected on opening: the hair.
		App.Command("click Red");
		App.Command("click Customization1");
		// Blue goes to Customization1, the eyes.
		App.Command("click Blue");

		Material hair = App.Find<MeshRenderer>("AvatarRoot/Hair").sharedMaterial;
		Material eyes = App.Find<MeshRenderer>("AvatarRoot/Eyes").sharedMaterial;
		Assert.Equal(new Color(1f, 0f, 0f, 1f), hair.GetColor("_MainColor"));
		Assert.Equal("Custom/FR_Standard", hair.shader.name);
		Assert.Equal(new Color(0f, 0f, 1f, 1f), eyes.GetColor("_MainColor"));
		Assert.Equal("Custom/FR_Standard_Customization", eyes.shader.name);
		Assert.Equal(0, eyes.GetInt("_CustomizationType"));

		// an avatar without customisations (Live2D): the menu opens with nothing selected
		Choose("Live2D", "Live2DWindow/avatarlive2d01");
		Support.Frames(20);
		App.Command("click CustomizeButton");
		Support.Frames(10);
		Assert.True(App.Find("CustomizationMenu").activeSelf);
		Support.NoExceptions();
	}

	// Glasses on the nose (between the eyes, offset 0.1, 0.4), the hat where the ray hits the head's collider (radius 0.12);
	// key T: transparent avatar with a sphere (world scale 0.05) on every bone, key R: shaders back and spheres gone.
	[Fact]
	public void PropsAttachToNoseAndHead()
	{
		Support.StartApp();
		App.Command("click PropsButton");
		App.Command("click GlassesButton");
		App.Command("click PropsButton");
		App.Command("click TopHatButton");
		Transform glasses = App.Find("glasses(Clone)").transform, hat = App.Find("top_hat(Clone)").transform;
		Assert.Equal("BipHead", glasses.parent.name);
		Support.Near(new Vector3(0.1f, 0.45f, -0.08f), glasses.localPosition);
		Assert.True(Quaternion.Angle(Quaternion.Euler(90f, 0f, 90f), glasses.localRotation) < 0.01f);
		Assert.Equal("BipHead", hat.parent.name);
		// The hat sits on the collider's surface, at radius 0.12 along -x.
		Support.Near(new Vector3(-0.12f, 0f, 0f), hat.localPosition);

		SkinnedMeshRenderer body = App.Find<SkinnedMeshRenderer>("AvatarRoot");
		App.Command("key T");
		Assert.Equal("Custom/FRStandardTransparent", body.sharedMaterial.shader.name);
		Assert.Contains(UnityHost.AllObjects(), g => g.name.StartsWith("BoneSphere") && g.transform.parent.name == "BipJaw");
		// lossyScale is checked, so the sphere is 0.05 in world units whatever the bone's scale.
		Support.Near(new Vector3(0.05f, 0.05f, 0.05f), UnityHost.AllObjects().First(g => g.name.StartsWith("BoneSphere")).transform.lossyScale);
		App.Command("key R");
		Assert.Equal("Custom/FR_Standard", body.sharedMaterial.shader.name);
		Assert.DoesNotContain(UnityHost.AllObjects(), g => g.name.StartsWith("BoneSphere"));
		Support.NoExceptions();
	}

	// avatar02's hair: base material + one fur shell per layer (layer i at (i+1)/FurLayers, length 0.6 FurLength, 256x256 noise);
	// Update passes FurLength on and rebuilds the shells when FurLayers changes.
	[Fact]
	public void FurShellsFollowLengthAndLayers()
	{
		Support.StartApp();
		Choose(null, "AvatarsWindow/avatar02");
		RenderFur fur = App.Find<RenderFur>("AvatarRoot");
		Renderer renderer = fur.GetComponent<Renderer>();
		Material[] m = renderer.sharedMaterials;
		// A base material plus 7 shells means FurLayers is 7.
		Assert.Equal(new[] { "Custom/FR_Simple_D+N+S+L" }.Concat(Enumerable.Repeat("Custom/FurShader", 7)), m.Select(x => x.shader.name));
		// Material 3 is shell i = 2: (2+1)/7 = 3/7.
		Assert.Equal(3f / 7f, m[3].GetFloat("_Layer"), 4);
		// 0.6 of FurLength gives 0.06, so FurLength starts at 0.1.
		Assert.Equal(0.06f, m[3].GetFloat("_FurLength"), 4);
		Texture2D noise = (Texture2D)m[3].GetTexture("_FurTex");
		Assert.Equal(256, noise.width);
		Assert.NotEqual(noise.GetPixel(10, 10), noise.GetPixel(200, 100));

		fur.FurLength = 0.2f;
		Support.Frames(1);
		// Update writes FurLength as it is (0.2), not 0.6 of it.
		Assert.Equal(0.2f, renderer.sharedMaterials[7].GetFloat("_FurLength"), 4);
		fur.FurLayers = 3;
		Support.Frames(1);
		// Three layers give the base plus 3 shells. Material 2 is shell 1: 2/3.
		Assert.Equal(4, renderer.sharedMaterials.Length);
		Assert.Equal(2f / 3f, renderer.sharedMaterials[2].GetFloat("_Layer"), 4);
		Support.NoExceptions();
	}

	// The capture camera's frames go into the target cubemap one face a frame; after the last face the next cubemap starts.
	[Fact]
	public void CubemapCaptureFillsFacesFrameByFrame()
	{
		Support.StartApp();
		CubemapConvertor convertor = App.Find<CubemapConvertor>("CubemapConvertor");
		Camera camera = App.Find<Camera>("Main Camera");
		Cubemap target = new Cubemap(8, TextureFormat.RGBA32, false);
		convertor.SourceCubeMaps.Add(new Cubemap(8, TextureFormat.RGBA32, false));
		convertor.TargetCubeMaps.Add(target);
		Support.Frames(1);
		Assert.Equal(1, convertor.CurrentCubemap);

		// Six different colours show which frame filled which face.
		Color[] colors = { Color.red, Color.green, Color.blue, Color.white, new Color(0f, 1f, 1f, 1f), new Color(1f, 0f, 1f, 1f) };
		for (int face = 0; face < 6; face++)
		{
			camera.backgroundColor = colors[face];
			Support.Frames(1);
		}
		for (int face = 0; face < 6; face++)
			Assert.Equal(colors[face], target.GetPixels((CubemapFace)face)[63]);
		Support.NoExceptions();
	}

	// The 3D background's AmbientLight sets the ambient and the avatar's ambient material properties; a 2D background restores
	// the default on both, the 3D background again its light. DownscaleCommandBuffer (called directly: nothing in the app does)
	// adds its downscale buffer, into a 1x1 target, to the camera.
	[Fact]
	public void LightAndDownscaleCommandBuffer()
	{
		Support.StartApp();
		Color before = RenderSettings.ambientLight;
		Choose("Backgrounds", "BackgroundsWindow/bg_3d_01");
		Material body = App.Find<SkinnedMeshRenderer>("AvatarRoot").sharedMaterial;
		Color diffuse = new Color(0.5f, 0.45f, 0.4f, 1f);
		Assert.Equal(diffuse, RenderSettings.ambientLight);
		Assert.Equal(diffuse, body.GetColor("_AmbientDiffuse"));
		// The material holds the light's own cubemap, not a copy.
		Assert.Same(App.Find<AmbientLight>("AmbientLight").BlurryCube, body.GetTexture("_BlurryCube"));
		App.Command("click BackgroundsWindow/bg_2d_01");
		Support.Frames(4);
		Assert.Equal(before, RenderSettings.ambientLight);
		Assert.Equal(before, body.GetColor("_AmbientDiffuse"));
		App.Command("click BackgroundsWindow/bg_3d_01");
		Support.Frames(4);
		Assert.Equal(diffuse, body.GetColor("_AmbientDiffuse"));

		Camera camera = App.Find<Camera>("Main Camera");
		DownscaleCommandBuffer downscale = App.Find<DownscaleCommandBuffer>("Main Camera");
		downscale.AddCommandBuffer(camera, 2);
		// Exactly one buffer is added, after everything else is rendered.
		CommandBuffer buffer = Assert.Single(camera.GetCommandBuffers(CameraEvent.AfterEverything));
		Assert.Equal("Downscale texture to 1x1", buffer.name);
		Assert.Equal(new Vector2(1f, 1f), new Vector2(downscale.OutputRT.width, downscale.OutputRT.height));
		Support.NoExceptions();
	}
}
