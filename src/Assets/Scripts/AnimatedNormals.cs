/*
 * Writes per-vertex weights into the uv4 channel of skinned avatar meshes, driven by where bones
 * sit relative to other bones. Initialize reads modifier definitions from a text resource named by
 * the current avatar. It then samples each modifier's animation clip to find the range of its
 * measured value, and maps every affected bone to the skinned-mesh vertices that bone influences.
 * Each LateUpdate first turns every enabled modifier into a 0..1 weight, then writes that weight
 * into the x or y of uv4 for its vertices. The first uv4 array read for a mesh is kept in
 * BlendedNormalWeightsTable and reused, so every modifier on that mesh writes into the same array.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

public class AnimatedNormals: MonoBehaviour 
{
	/// <summary>
	/// Set by the constructor to the instance most recently constructed.
	/// </summary>
	public static AnimatedNormals THIS;

	/// <summary>
	/// Vertex indices of one mesh that a modifier writes to. Initialize appends the vertices of
	/// every affected bone on that mesh, so an index can appear more than once.
	/// </summary>
	private class AnimatedNormalsSet
	{
		public Mesh AffectedMesh = null;
		public List<int> AffectedVertices = new List<int>();
	}
	
	/// <summary>
	/// One parsed definition. It measures the eval bone's position in the reference bone's local
	/// space along one axis, and turns that into a 0..1 Weight using the MinValue..MaxValue range
	/// sampled from its clip.
	/// </summary>
	private class Modifier
	{
		public string ClipName = "";
		
		private GameObject ReferenceBone = null;
		private GameObject EvalBone = null;
		private float OriginalDistance = 0;
		
		public float MinValue = 0;
		public float MaxValue = 0;

		public float Weight = 0;
		/// <summary>
		/// Evaluate copies Weight here before overwriting it.
		/// </summary>
		public float PreviousWeight = 0;
		
		private eReferenceAxis EvaluationAxis;
		
		/// <summary>
		/// 0 writes to uv4.x and 1 to uv4.y; any other value makes UpdateAnimatedNormals write
		/// nothing.
		/// </summary>
		public int AffectedComponent = 0;
		/// <summary>
		/// In the shown code only their order matters: Max above Min inverts the weight in
		/// Evaluate.
		/// </summary>
		public float ValueDistanceMin = 0;
		public float ValueDistanceMax = 1;

		public bool Enabled = true;
		
		public List<GameObject> AffectedBoneList = new List<GameObject>();
		public List<AnimatedNormalsSet> MeshVerticesList = new List<AnimatedNormalsSet>();
		
		public Modifier()
		{
		}

		public Modifier(string ReferenceBoneName, string EvalBoneName)
		{
			Initialize(ReferenceBoneName,EvalBoneName, AnimatedNormals.Modifier.eReferenceAxis.X);
		}
		
		/// <summary>
		/// If either bone is not found, the axis keeps its default X, and EvaluateCurrentValue
		/// returns 0 because a bone is null.
		/// </summary>
		public void Initialize(string ReferenceBoneName, string EvalBoneName, eReferenceAxis Axis)
		{
			ReferenceBone = GameObject.Find(ReferenceBoneName);
			EvalBone = GameObject.Find(EvalBoneName);
			
			if (ReferenceBone == null || EvalBone == null)
				return;

			EvaluationAxis = Axis;
		}
		
		public float EvaluateCurrentValue()
		{
			if (EvalBone != null && ReferenceBone != null)
			{
				Vector3 EvalPos = EvalBone.transform.position;
				Vector3 RefPosition = ReferenceBone.transform.position;
				
				// The eval bone's world position is expressed in the reference bone's local space.
				// X reads the negated local x, while Y and Z read local z and y respectively.
				// Example: local (0.2, 0.5, 0.1) gives -0.2 for X, 0.1 for Y and 0.5 for Z.
				Vector3 NewPosition = ReferenceBone.transform.InverseTransformPoint( EvalPos );
				
				float CurrVal = -NewPosition.x;
				if (EvaluationAxis == AnimatedNormals.Modifier.eReferenceAxis.Y)
					CurrVal = NewPosition.z;
				else if (EvaluationAxis == AnimatedNormals.Modifier.eReferenceAxis.Z)
					CurrVal = NewPosition.y;
				
				return CurrVal;
			}
			return 0;
		}
		
		/// <summary>
		/// Normalises the current value into the sampled range. Example: min 0, max 0.04 and
		/// current 0.01 give 0.25; that becomes 0.75 when ValueDistanceMax exceeds
		/// ValueDistanceMin, and the result is then clamped to 0..1. A zero or negative range gives
		/// weight 0.
		/// </summary>
		public void Evaluate()
		{
			PreviousWeight = Weight;
			
			float CurrVal = EvaluateCurrentValue();
			
			float Range = MaxValue - MinValue ;
			if (Range > 0)
			{
				float W = CurrVal - MinValue;
				Weight = W / Range;
				
				if (ValueDistanceMax > ValueDistanceMin)
				{
					Weight = 1 - Weight;
				}
				
				Weight = Mathf.Clamp(Weight, 0,1);
			}
			else
			{
				Weight = 0;
			}
		}
		
		public void AddAffectedBone(string BoneName)
		{
			GameObject GO = GameObject.Find(BoneName);
			// A name that is not found adds null to the list.
			AffectedBoneList.Add(GO);
		}
		
		/// <summary>
		/// Linear lookup by mesh reference; returns null when the modifier has no set for that mesh
		/// yet.
		/// </summary>
		public AnimatedNormalsSet GetAnimatedNormalsSet(Mesh M)
		{
			for (int i = 0; i < MeshVerticesList.Count; i++)
			{
				if (MeshVerticesList[i].AffectedMesh == M)
				{
					return MeshVerticesList[i];
				}
			}
			return null;
		}
		
		/// <summary>
		/// Accepts "X" or "0" and "Y" or "1". Any other text, including "2", maps to Z, and a null
		/// name throws.
		/// </summary>
		public static eReferenceAxis GetReferenceAxis(string Name)
		{
			if (Name.Equals("X") || Name.Equals("0"))
				return eReferenceAxis.X;
			if (Name.Equals("Y") || Name.Equals("1"))
				return eReferenceAxis.Y;
			else
				return eReferenceAxis.Z;
		}
		
		public enum eReferenceAxis
		{
			X, Y, Z
		}

	}
	
	/// <summary>
	/// Data for one skinned mesh gathered by GetAllSkinnedMeshes. Its bone weights are read once so
	/// that every per-bone scan reuses them.
	/// </summary>
	private class MeshReference
	{
		public SkinnedMeshRenderer SMR = null;
		public Mesh Model = null;
		public BoneWeight[] BoneWeights = null;
		public Vector2[] BlendedNormalWeights = null;
	}


	/// <summary>
	/// Vertices of one mesh that a single bone influences.
	/// </summary>
	private class MeshWithBoneVertices
	{
		private SkinnedMeshRenderer SMR = null;
		
		public Mesh Model = null;
		public GameObject Bone = null;
		public List<int> Vertices = new List<int>();
		
		public MeshWithBoneVertices()
		{
			
		}
		
		/// <summary>
		/// Finds the bone's index in the renderer's bone array and collects every vertex whose four
		/// bone-index slots mention it, whatever the weight. Only the first matching bone slot is
		/// scanned because the method returns inside the loop. It returns true only if a vertex was
		/// found. In that case a mesh without uv4 gets a zeroed one sized to its vertex count,
		/// uploaded without marking the mesh unreadable so it can still be changed.
		/// </summary>
		public bool Initialize(MeshReference MR, GameObject BoneObject)
		{
			SkinnedMeshRenderer SMR = MR.SMR;
			Model = SMR.sharedMesh;
			Bone = BoneObject;
			
			bool retVal = false;
			
			for (int i = 0; i < SMR.bones.Length; i++)
			{
				if (SMR.bones[i].gameObject == BoneObject)
				{
					int BoneIndex = i;
					
					BoneWeight[] BoneWeights = MR.BoneWeights;
					for (int j = 0; j < BoneWeights.Length; j++)
					{
						BoneWeight W = BoneWeights[j];
						if (W.boneIndex0 == BoneIndex || 
						    W.boneIndex1 == BoneIndex ||
						    W.boneIndex2 == BoneIndex ||
						    W.boneIndex3 == BoneIndex)
						{
							retVal = true;
							Vertices.Add(j);
						}
					}
					
					if (retVal)
					{
						Vector2[] BlendedNormalWeights = Model.uv4;
						if (BlendedNormalWeights == null || BlendedNormalWeights.Length == 0)
						{
							BlendedNormalWeights = new Vector2[Model.vertexCount];
							for (int j = 0; j < BlendedNormalWeights.Length; j++)
							{
								BlendedNormalWeights[j].x = 0;
								BlendedNormalWeights[j].y = 0;
							}
							Model.uv4 = BlendedNormalWeights;
							Model.UploadMeshData(false);
						}
					}
					
					return retVal;
				}
			}
			return retVal;
		}
	}


	/// <summary>
	/// Modifiers for the current avatar; Initialize clears this list and rebuilds it.
	/// </summary>
	private List<Modifier> ModifiersList = new List<Modifier>();
	/// <summary>
	/// Bone and mesh pairs that share at least one vertex, for every affected bone.
	/// </summary>
	private List<MeshWithBoneVertices> MeshesAndBoneVertices = new List<MeshWithBoneVertices>();
	/// <summary>
	/// Keyed by Mesh, holding the uv4 array first read for that mesh. Clear does not empty this
	/// table.
	/// </summary>
	private Hashtable BlendedNormalWeightsTable = new Hashtable();
	
	private AnimatedNormals()
	{
		THIS = this;
	}
	

	/// <summary>
	/// Prefers a MeshFilter over a SkinnedMeshRenderer. MeshFilter.mesh gives the object its own
	/// mesh instance, while the skinned path returns the shared mesh; returns null when neither
	/// component exists.
	/// </summary>
	public static Mesh GetMesh(GameObject GO)
	{
		if (GO == null)
			return null;
		
		MeshFilter MF = GO.GetComponent<MeshFilter>();
		SkinnedMeshRenderer SMR = GO.GetComponent<SkinnedMeshRenderer>();
		
		Mesh M = null;
		if (MF != null)
		{
			M = MF.mesh;
		}
		else if (SMR != null)
		{
			M = SMR.sharedMesh;
		}
		return M;
	}
	
	private Mesh GetMesh(string Name)
	{
		GameObject GO = GameObject.Find(Name);
		return GetMesh(GO);
	}
	
	private SkinnedMeshRenderer GetSkinnedMeshRenderer(string Name)
	{
		GameObject GO = GameObject.Find(Name);
		
		if (GO == null)
			return null;
		
		return GO.GetComponent<SkinnedMeshRenderer>();
	}
	
	/// <summary>
	/// Depth-first walk of Root and its descendants that adds a MeshReference for each
	/// SkinnedMeshRenderer, each parent before its children.
	/// </summary>
	private void GetAllSkinnedMeshes(GameObject Root, ref List<MeshReference>OutList )
	{
		if (Root == null || OutList == null)
			return;

		SkinnedMeshRenderer SMR = Root.GetComponent<SkinnedMeshRenderer>();
		
		MeshReference MR = null;
		if (SMR != null)
		{
			MR = new MeshReference();
			
			MR.SMR = SMR;
			MR.BoneWeights = SMR.sharedMesh.boneWeights;
			MR.BlendedNormalWeights = SMR.sharedMesh.uv4;
			OutList.Add( MR );
		}
		
		if (Root != null)
		{
			for (int i = 0; i < Root.transform.childCount; i++)
			{
				GameObject GO = Root.transform.GetChild(i).gameObject;
				GetAllSkinnedMeshes(GO, ref OutList);
			}
		}
	}
	
	/// <summary>
	/// Union of all modifiers' affected bones in first-seen order, so each bone is scanned against
	/// the meshes only once.
	/// </summary>
	private void GetAllAffectedBones(ref List<GameObject> AllAffectedBones)
	{
		for (int i = 0; i < ModifiersList.Count; i++)
		{
			Modifier M = ModifiersList[i];
			for (int j = 0; j < M.AffectedBoneList.Count; j++)
			{
				GameObject Bone = M.AffectedBoneList[j];
				if ( !AllAffectedBones.Contains(Bone) )
				{
					AllAffectedBones.Add(M.AffectedBoneList[j]);
				}
			}
		}
	}
	
	/// <summary>
	/// Writes the modifier's current weight into the chosen uv4 component for each of its vertices,
	/// then assigns the array back to the mesh. Because the array comes from
	/// BlendedNormalWeightsTable, the other component and other modifiers' values are kept between
	/// calls.
	/// </summary>
	private void UpdateAnimatedNormals(Modifier Modif)
	{
		float Weight = Modif.Weight;
		float DeltaWeight = Modif.Weight - Modif.PreviousWeight;
		
		for (int i = 0; i < Modif.MeshVerticesList.Count; i++)
		{
			AnimatedNormalsSet Set = Modif.MeshVerticesList[i];
			
			if (Set.AffectedVertices.Count > 0)
			{
				Vector2[] BlendedNormalWeights = null;
	
				BlendedNormalWeights = (Vector2[])BlendedNormalWeightsTable[Set.AffectedMesh];

				if(BlendedNormalWeights == null)
				{
					BlendedNormalWeights = Set.AffectedMesh.uv4;
					BlendedNormalWeightsTable.Add(Set.AffectedMesh,BlendedNormalWeights);
				}

				// If the mesh has no uv4, a zeroed array sized by its bone-weight count is used
				// instead.
				if (BlendedNormalWeights == null || BlendedNormalWeights.Length == 0)
				{
					BlendedNormalWeights = new Vector2[Set.AffectedMesh.boneWeights.Length];
					for (int j = 0; j < BlendedNormalWeights.Length; j++)
					{
						if (Modif.AffectedComponent == 0)
						{
							BlendedNormalWeights[j].x = 0;
							}
						else if (Modif.AffectedComponent == 1)
						{
							BlendedNormalWeights[j].y = 0;
						}
					}
				}
				
				for (int j = 0; j < Set.AffectedVertices.Count; j++)
				{
					int VertexIndex = Set.AffectedVertices[j];
					
					if (Modif.AffectedComponent == 0)
					{
						BlendedNormalWeights[VertexIndex].x = Weight;
						}
					else if (Modif.AffectedComponent == 1)
					{
						BlendedNormalWeights[VertexIndex].y = Weight;
					}
				}
				Set.AffectedMesh.uv4 = BlendedNormalWeights;
			}
		}
	}

	/// <summary>
	/// Reads the value of Property found after StartIndex. With TreatAsString it is the text
	/// between Property=" and the next quote; otherwise it is the text between Property= and the
	/// next comma. StringEnd receives the index of that closing quote or comma, and an empty value
	/// returns null. Example: m_nReferenceAxis=1, yields "1".
	/// </summary>
	private string GetModifierStringProperty(string S, string Property, int StartIndex, ref int StringEnd, bool TreatAsString = true)
	{
		string ParseStr = Property;
		if (TreatAsString)
		{
			ParseStr += "=\"";
		}
		else
		{
			ParseStr += "=";
		}

		int Pos = S.IndexOf(ParseStr, StartIndex);
		Pos += ParseStr.Length;

		if (TreatAsString)
		{
			StringEnd = S.IndexOf( "\"", Pos );
		}
		else
		{
			StringEnd = S.IndexOf( ",", Pos );
		}

		int Length = StringEnd - Pos;
		if (Length == 0)
			return null;

		return S.Substring(Pos, Length);
	}

	/// <summary>
	/// Collects each m_strBoneName value that follows Property=( and lies before the first "))"
	/// found from StartIndex. It moves one character past each closing quote before searching
	/// again, and skips empty names.
	/// </summary>
	private List<string> GetModifierStringArray(string S, string Property, int StartIndex)
	{
		List<string> Array = new List<string>();

		string ParseStr = Property;
		ParseStr += "=(";

		int StartPos = S.IndexOf(ParseStr, StartIndex);
		StartPos += ParseStr.Length;

		int ArrayEndPos = S.IndexOf("))", StartIndex);

		int p = 0;
		while (p < ArrayEndPos)
		{
			int NextBonePos = S.IndexOf("m_strBoneName=\"", StartPos);
			if (NextBonePos == -1 || NextBonePos > ArrayEndPos)
				break;
			string AffectedBoneName = GetModifierStringProperty(S, "m_strBoneName", StartPos, ref p, true);
			p ++;
			if (AffectedBoneName != null && AffectedBoneName.Length > 0)
			{
				Array.Add(AffectedBoneName);
			}
			StartPos = p;
		}

		return Array;
	}
	


	/// <summary>
	/// Every field is searched from ModifierStartIndex rather than from the previous field, so each
	/// value is the first with its name after the modifier's start. Numbers are parsed with the
	/// invariant culture so a dot decimal separator works in any locale. A missing number string
	/// converts to 0.
	/// </summary>
	private void ReadModifierData(string S, Modifier Modif, int ModifierStartIndex)
	{
		int p = 0;

		string ReferenceBoneName = GetModifierStringProperty(S, "m_strReferenceBoneName", ModifierStartIndex, ref p, true);
		string AxisStr           = GetModifierStringProperty(S, "m_nReferenceAxis", ModifierStartIndex, ref p, false);

		string EvaluationBoneName = GetModifierStringProperty(S, "m_strBoneName", ModifierStartIndex, ref p, true);
		string ComponentStr      = GetModifierStringProperty(S, "m_nAffectedComponent", ModifierStartIndex, ref p, false);

		string MinStr           = GetModifierStringProperty(S, "m_fValueDistanceMin", ModifierStartIndex, ref p, false);
		string MaxStr           = GetModifierStringProperty(S, "m_fValueDistanceMax", ModifierStartIndex, ref p, false);

		List<string> AffectedBoneList = GetModifierStringArray(S, "m_arrAffectedBones", ModifierStartIndex);

		Modifier.eReferenceAxis Axis = Modifier.GetReferenceAxis(AxisStr);

		Modif.Initialize(ReferenceBoneName, EvaluationBoneName, Axis);
		
		Modif.AffectedComponent = Convert.ToInt32( ComponentStr );
		
		Modif.ValueDistanceMin = Convert.ToSingle( MinStr, System.Globalization.CultureInfo.InvariantCulture );
		Modif.ValueDistanceMax = Convert.ToSingle( MaxStr, System.Globalization.CultureInfo.InvariantCulture );

		for (int i = 0; i < AffectedBoneList.Count; i++)
		{
			string AffectedBoneName = AffectedBoneList[i];
			Modif.AddAffectedBone( AffectedBoneName );
		}
	}


	/// <summary>
	/// Cuts the name at the first "_base"; for example, Smile_base_v2 becomes Smile.
	/// </summary>
	private string Fix_base( string Name )
	{
		int BasePos = Name.IndexOf("_base");
		if (BasePos != -1)
		{
			Name = Name.Substring(0,BasePos);
		}
		return Name;
	}

	/// <summary>
	/// Walks the text one clip at a time. Each m_strClipName=" opens a clip, and up to two
	/// modifiers, m_arrModifiers(0) and m_arrModifiers(1), are read after it and tagged with that
	/// clip's name. The loop runs while the current clip name precedes the next one, or for the
	/// last clip when it starts past index 0. If no clip name exists, both indices are -1 and
	/// nothing is read.
	/// </summary>
	private void ReadAnimatedNormalsDefinitions(string ResourcePath, ref List<Modifier> Modifiers)
	{
		TextAsset Res = (TextAsset)Resources.Load(ResourcePath);
		if (Res == null)
		{
			VPUtils.Log("File " + ResourcePath + " is not found ! (or extension is not recognized by Unity )", VPUtils.LogType.ERROR);
			return;
		}
		
		string S = Res.text;

		int ClipNameIndex = S.IndexOf("m_strClipName=\"");
		int NextClipNameIndex = S.IndexOf("m_strClipName=\"", ClipNameIndex+1);

		int p = 0;
		while (ClipNameIndex < NextClipNameIndex || (ClipNameIndex > 0 && NextClipNameIndex == -1) )
		{
			string ClipName = GetModifierStringProperty(S, "m_strClipName", ClipNameIndex, ref p, true);
			ClipName = Fix_base( ClipName );

			int Modifier0Index = S.IndexOf("m_arrModifiers(0)",ClipNameIndex);
			int Modifier1Index = S.IndexOf("m_arrModifiers(1)",ClipNameIndex);
			int NextModifier0Index = S.IndexOf("m_arrModifiers(0)",Modifier0Index+1);

			if (Modifier0Index != -1)
			{
				Modifier M0 = new Modifier();
				M0.ClipName = ClipName;
				Modifiers.Add( M0 );
				ReadModifierData(S, M0, Modifier0Index);
			}
			
			if (Modifier1Index != -1)
			{
				// The second modifier is read only if it comes before the next m_arrModifiers(0),
				// so it belongs to the same block.
				if (Modifier1Index < NextModifier0Index || NextModifier0Index == -1)
				{
					Modifier M1 = new Modifier();
					M1.ClipName = ClipName;
					Modifiers.Add( M1 );
					ReadModifierData(S, M1, Modifier1Index);
				}
			}

			ClipNameIndex = NextClipNameIndex;
			if (ClipNameIndex != -1)
			{
				NextClipNameIndex = S.IndexOf("m_strClipName=\"", ClipNameIndex+1);
			}
		}
	}
	
	/// <summary>
	/// Samples each modifier's clip on the avatar model at steps of 1/60 s and records the smallest
	/// and largest measured value, which Evaluate later maps to 0..1. For example, a 0.5 s clip
	/// gives about 30 samples, the last just short of the clip's end. A clip shorter than one step
	/// leaves both values at 0, and a clip that is not found disables the modifier. Sampling poses
	/// the avatar, so it is left at the last sampled frame.
	/// </summary>
	private void EvaluateModifiersMinMaxValues()
	{
		for (int i = 0; i < ModifiersList.Count; i++)
		{
			Modifier M = ModifiersList[i];
			AnimationClip Clip = GetClip(M.ClipName);
			if (Clip != null)
			{
				float ClipLen = Clip.length;
				float TimeInc = 1f / 60f;
				int NumSamples = (int)(ClipLen / TimeInc);
				float MinVal = 0;
				float MaxVal = 0;
				for (int k = 0; k < NumSamples; k++)
				{
					float SampleTime = k * TimeInc;
					GameObject Avatar = BaseAvatarManager.THIS.GetAvatarModelRoot();
					Clip.SampleAnimation(Avatar, SampleTime);
					float CurrVal = M.EvaluateCurrentValue();
					if (k == 0)
					{
						MinVal = CurrVal;
						MaxVal = CurrVal;
					}
					else
					{
						MinVal = Mathf.Min(CurrVal, MinVal);
						MaxVal = Mathf.Max(CurrVal, MaxVal);
					}
				}
				M.MinValue = MinVal;
				M.MaxValue = MaxVal;
			}
			else
			{
				M.Enabled = false;
			}
		}
	}
	
	private bool PlayCustomAnim = false;
	private float CustomAnimTime = 0;

	/// <summary>
	/// Uses the Animator on the first child of the object named AvatarRoot; returns null if that
	/// object is missing or has no children.
	/// </summary>
	private Animator GetAvatarAnimator()
	{
		GameObject AvatarRoot = GameObject.Find("AvatarRoot");
		if(AvatarRoot == null || AvatarRoot.transform.childCount == 0)
		{
			return null;
		}
		GameObject Model = AvatarRoot.transform.GetChild(0).gameObject;
		return Model.GetComponent<Animator>();
	}

	/// <summary>
	/// Exact, case-sensitive name match against the controller's clips; the first match wins.
	/// </summary>
	private AnimationClip GetClip(string name)
	{
		Animator Anim = GetAvatarAnimator();
		if (Anim == null || Anim.runtimeAnimatorController == null)
			return null;

		AnimationClip[] Clips = Anim.runtimeAnimatorController.animationClips;
		
		for (int i = 0; i < Clips.Length; i++)
		{
			if (Clips[i].name.Equals(name))
			{
				return Clips[i];
			}
		}
		return null;
	}
	
	// Use this for initialization
	void Start () 
	{
		Initialize();
	}

	/// <summary>
	/// Rebuilds everything for a newly loaded avatar, the same way Start does.
	/// </summary>
	public void OnPostLoadAvatar()
	{
		Initialize();
	}

	public void Clear()
	{
		ModifiersList.Clear();
		MeshesAndBoneVertices.Clear();
	}

	/// <summary>
	/// Parsing and clip sampling must come before the bone-to-vertex mapping, because the affected
	/// bones come from the parsed modifiers. It stops with empty lists when there is no current
	/// avatar or the avatar names no definition resource.
	/// </summary>
	void Initialize()
	{
		Clear();
		float T0 = Time.realtimeSinceStartup;

		BaseAvatarManager.Avatar A = null;
		if (BaseAvatarManager.THIS != null)
		{
			A = BaseAvatarManager.THIS.GetCurrentAvatar();
		}

		if (A == null)
			return;

		string AnimTree = A.AnimTreeForBlendedNormals;
		if (AnimTree == null)
			return;

		ReadAnimatedNormalsDefinitions(AnimTree, ref ModifiersList);
		
		EvaluateModifiersMinMaxValues();
		
		float T1 = Time.realtimeSinceStartup - T0;

		GameObject Avatar = BaseAvatarManager.THIS.GetAvatarRoot();
		
		float TA0 = Time.realtimeSinceStartup;

		List<MeshReference> AllSkinnedMeshes = new List<MeshReference>();
		List<GameObject> AllAffectedBones = new List<GameObject>();
		GetAllSkinnedMeshes(Avatar, ref AllSkinnedMeshes);
		GetAllAffectedBones(ref AllAffectedBones);
		
		// Every affected bone is tested against every skinned mesh, and only pairs that share a
		// vertex are kept.
		for (int i = 0; i < AllAffectedBones.Count; i++)
		{
			GameObject Bone = AllAffectedBones[i];
			
			for (int j = 0; j < AllSkinnedMeshes.Count; j++)
			{
				MeshReference MR = AllSkinnedMeshes[j];
				
				MeshWithBoneVertices MBV = new MeshWithBoneVertices();
				if (MBV.Initialize(MR, Bone))
				{
					MeshesAndBoneVertices.Add(MBV);
				}
			}
		}
		
		// Groups each modifier's bone vertices by mesh, so a single set per mesh holds the
		// vertices of all its affected bones.
		for (int i = 0; i < ModifiersList.Count; i++)
		{
			Modifier M = ModifiersList[i];
			
			for (int j = 0; j < M.AffectedBoneList.Count; j++)
			{
				GameObject Bone = M.AffectedBoneList[j];
				for (int k = 0; k < MeshesAndBoneVertices.Count; k++)
				{
					MeshWithBoneVertices MBV = MeshesAndBoneVertices[k];
					if (MBV.Bone == Bone)
					{
						AnimatedNormalsSet Set = M.GetAnimatedNormalsSet( MBV.Model );
						if (Set == null)
						{
							Set = new AnimatedNormalsSet();
							M.MeshVerticesList.Add(Set);
						}
						for (int l = 0; l < MBV.Vertices.Count; l++)
						{
							Set.AffectedVertices.Add(MBV.Vertices[l]);
						}
						Set.AffectedMesh = MBV.Model ;
					}
				}
			}
		}
		
		float TA1 = Time.realtimeSinceStartup - TA0;
	}
	
	void TestAnimations()
	{
		// The P key toggles custom cheek-puff playback and restarts its time. Both puff layers get
		// full weight and play at CustomAnimTime.
		if (Input.GetKeyDown("p"))
		{
			PlayCustomAnim = !PlayCustomAnim;
			CustomAnimTime = 0;
		}
		
		if (PlayCustomAnim)
		{
			CustomAnimTime += Time.deltaTime;
		}
		
		if (BaseAvatarManager.THIS == null)
			return;

		BaseAvatarManager.Avatar A = BaseAvatarManager.THIS.GetCurrentAvatar();
		if (A != null && A.Root != null)
		{
			Animator Anim = A.Root.GetComponent<Animator>();
			
			if (Anim != null)
			{
				int LeftPuff = Anim.GetLayerIndex("PuffCheekL");
				int RightPuff = Anim.GetLayerIndex("PuffCheekR");
				
				float BlendWeight = 1;
				if (!PlayCustomAnim)
					BlendWeight = 0;
				
				Anim.SetLayerWeight(LeftPuff, 1);
				Anim.SetLayerWeight(RightPuff, 1);
				
				Anim.Play("CheekPuff_L", LeftPuff, CustomAnimTime);
				Anim.Play("CheekPuff_R", RightPuff, CustomAnimTime);
			}
		}
		
	}


	/// <summary>
	/// LateUpdate runs after animation has posed the bones for the frame. All modifiers are
	/// evaluated before any weights are written, so each write uses this frame's weight.
	/// </summary>
	void LateUpdate()
	{
		for (int i = 0; i < ModifiersList.Count; i++)
		{
			Modifier M = ModifiersList[i];
			if (M.Enabled)
				M.Evaluate();
		}

		for (int i = 0; i < ModifiersList.Count; i++)
		{
			Modifier M = ModifiersList[i];
			if (M.Enabled)
				UpdateAnimatedNormals(M);
		}

	}
}
