/*
 * Attaches prop prefabs from Resources to bones of the current avatar, and offers a
 * keyboard-driven mode for picking a bone with the mouse. LoadProp resolves a prop by short name,
 * replaces any prop in the same type slot and passes the new instance to AttachProp, which places
 * nose props between the eye bones and head props where a ray meets the head. Pressing T makes the
 * avatar half transparent, marks each bone with a sphere and moves a test prop onto the bone
 * nearest the mouse hit each frame. R exits and discards the prop, a left click exits and keeps
 * it; both restore shaders and remove the spheres.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.EventSystems;
using System.Collections.Generic;

public class PropsManager : MonoBehaviour
{
	/// <summary>
	/// Values double as indexes into AttachedProps; MAX_PROP_TYPES sizes that array and must stay
	/// last.
	/// </summary>
	public enum PropType
	{
		PT_NOSE = 0,
		PT_HEAD,
		PT_EARRINGS,
		MAX_PROP_TYPES,
	};

	/// <summary>
	/// Catalog entry: a Resources path and the slot it occupies; Root holds the most recent
	/// instance created from it.
	/// </summary>
	public class Prop
	{
		public PropType Type;
		public string Prefab;
		public GameObject Root;
		public Prop( PropType pType, string pPrefab )
		{
			Type = pType; Prefab = pPrefab; Root = null;
		}
		/// <summary>
		/// Text after the first '/', or the whole path if there is none: "Props/top_hat" gives
		/// "top_hat". GetProp matches against this short name.
		/// </summary>
		public string GetName()
		{
			char[] Chars = Prefab.ToCharArray();
			for( int i = 0; i < Chars.Length; i++ )
			{
				if( Chars[i] == '/' )
				{
					return Prefab.Substring( i + 1 );
				}
			}
			return Prefab;
		}
	}

	public static PropsManager THIS;

	public GameObject ChoosePropUIRoot;
	public GameObject SphereTemplate;

	private bool BoneSelectMode = false;
	private GameObject PropObject = null;

	/// <summary>
	/// Only these entries can be found by GetProp; none of them uses PT_EARRINGS.
	/// </summary>
	private Prop[] Props = 
	{
		new Prop( PropType.PT_NOSE, "Props/glasses" ),
		new Prop( PropType.PT_HEAD, "Props/top_hat" ),
	};

	/// <summary>
	/// One slot per prop type, so loading a prop replaces the one already attached in its slot.
	/// </summary>
	private Prop[] AttachedProps = new Prop[(int)PropType.MAX_PROP_TYPES];

	/// <summary>
	/// Maps each GameObject whose shader was swapped to its previous shader, for RevertShaders.
	/// </summary>
	private Hashtable OriginalShaderTable = new Hashtable();
	/// <summary>
	/// Spheres created in bone-select mode, kept so they can be destroyed together.
	/// </summary>
	private List<GameObject> BoneVisualizations = new List<GameObject>();

	private void Start()
	{
		THIS = this;
		if( ChoosePropUIRoot != null )
		{
			ChoosePropUIRoot.SetActive( false );
		}
	}

	/// <summary>
	/// Linear search by short name; returns null when no entry matches.
	/// </summary>
	private Prop GetProp( string Name )
	{
		for( int i = 0; i < Props.Length; i++ )
		{
			var Item = Props[i];
			var PropName = Item.GetName();
			if( PropName.Equals( Name ) )
			{
				return Item;
			}
		}
		return null;
	}

	public void LoadProp( string Name )
	{
		var Prop = GetProp( Name );
		// Resources.Load takes a path relative to a Resources folder and returns null when nothing
		// is there, which is logged.
		var Obj = ( GameObject )Resources.Load( Prop.Prefab );
		if( Obj == null )
		{
			VPUtils.Log( "Resources.Load( " + Prop.Prefab + " ) failed !", VPUtils.LogType.ERROR );
			return;
		}

		// The previous instance in this slot is destroyed before the new one is made; the Prop
		// object itself is shared, so its Root is overwritten with the new instance.
		var AttachedProp = AttachedProps[( int )Prop.Type];
		if( AttachedProp != null )
		{
			Destroy( AttachedProp.Root );
		}
		Prop.Root = GameObject.Instantiate( Obj );
		AttachProp( Prop.Type, Prop.Root );

		AttachedProps[( int )Prop.Type] = Prop;
	}

	/// <summary>
	/// Parents Root to the head bone with placement that depends on type; bones are found by name
	/// across the whole scene, and types other than nose and head get no placement.
	/// </summary>
	public void AttachProp( PropType Type, GameObject Root )
	{
		if( Type == PropType.PT_NOSE )
		{
			GameObject AvatarRoot = BaseAvatarManager.THIS.GetAvatarRoot();
			GameObject Left = GameObject.Find( "BipLEye" );
			GameObject Right = GameObject.Find( "BipREye" );
			GameObject Head = GameObject.Find( "BipHead" );
			// If any bone is missing, the prop stays unparented where it was instantiated.
			if( Left == null || Right == null || Head == null )
			{
				return;
			}
			Vector3 LeftPos = Left.transform.position;
			Vector3 RightPos = Right.transform.position;

			// Eye positions in the head's local space, so the midpoint and offset below are
			// head-relative.
			LeftPos = Head.transform.InverseTransformPoint( LeftPos );
			RightPos = Head.transform.InverseTransformPoint( RightPos );

			// Nouse position
			Vector3 Nouse = ( LeftPos + RightPos ) / 2f;

			// false keeps the prefab's local values, which are now read relative to the head.
			Root.transform.SetParent( Head.transform, false );

			// Dividing local by world scale cancels the head's scale: with head world scale 0.01
			// and local 1, lossy is 0.01, the new local scale is 100 and the prop is back to world
			// size 1.
			Vector3 PN_Scale = Root.transform.lossyScale;
			PN_Scale.x = Root.transform.localScale.x / PN_Scale.x;
			PN_Scale.y = Root.transform.localScale.y / PN_Scale.y;
			PN_Scale.z = Root.transform.localScale.z / PN_Scale.z;

			Root.transform.localScale = PN_Scale;
			// Fixed offset from the eye midpoint, in head local units.
			Vector3 Temp = Nouse + new Vector3( 0.1f, 0.4f, 0 );
			Root.transform.localPosition = Temp;
			Root.transform.localRotation = Quaternion.Euler( 90, 0, 90 );
		}
		else if( Type == PropType.PT_HEAD )
		{
			Vector3 Ray_Offset = new Vector3( 0, 0, 0 );
			// Closer is 1 for one avatar name and 0.5 otherwise, and is passed to AttachHeadProp
			// along with a zero offset.
			float Closer = 0.5f;
			var Avatar = BaseAvatarManager.THIS.GetCurrentAvatar();
			var Name = Avatar.GetName();
			if( Name.Equals( "AvatarMidori" ) )
			{
				Closer = 0.5f;
			}
			else if( Name.Equals( "AvatarYvone" ) )
			{
				Closer = 1f;
			}
			AttachHeadProp( Root, Ray_Offset, Closer );
		}
	}

	/// <summary>
	/// Returns one axis of the transform's world rotation as a unit vector: column 0, 1 or 2 is its
	/// right, up or forward direction.
	/// </summary>
	private Vector3 AXE( Transform Trans, int index )
	{
		Matrix4x4 Mat = new Matrix4x4();
		Mat.SetTRS( Vector3.zero, Trans.rotation, Vector3.one );
		Vector4 Row = Mat.GetColumn( index );
		return new Vector3( Row.x, Row.y, Row.z );
	}

	public void AttachHeadProp( GameObject Root, Vector3 RayOffset, float Closer )
	{
		GameObject Head = GameObject.Find( "BipHead" );
		// Out is the head's backward direction; the ray starts 10 units out along it and points
		// back toward the head, so the 20-unit range reaches 10 units past the head's origin.
		Vector3 Out = AXE( Head.transform, 2 ) * -1;
		Vector3 In = Out * -1;
		Vector3 p_OutSide = Head.transform.position + Out * 10f;
		Vector3 p_dir = In;
		p_dir.Normalize();
		Ray Ray = new Ray( p_OutSide, p_dir );
		RaycastHit Hit;
		// Whatever collider the ray meets first counts as the hit, not only the head's.
		if( Physics.Raycast( Ray, out Hit, 20f ) )
		{
			// World distance from the head origin to the hit point; dividing by the head's x scale
			// turns it into local units, so 0.12 with scale 0.01 gives -12 on local x.
			float Magnitude = ( Hit.point - Head.transform.position ).magnitude;

			Root.transform.SetParent( Head.transform, false );

			Vector3 Head_Scale = Head.transform.lossyScale;

			Root.transform.localPosition = new Vector3( -Magnitude / Head_Scale.x, 0, 0 );
			Root.transform.localRotation = Quaternion.Euler( 90, 0, 90 );

			// A local scale of one over the head's world scale leaves the prop at roughly world
			// size 1.
			Vector3 Final_Scale = new Vector3( 0, 0, 0 );
			Final_Scale.x = 1.0f / Head_Scale.x;
			Final_Scale.y = 1.0f / Head_Scale.y;
			Final_Scale.z = 1.0f / Head_Scale.z;
			Root.transform.localScale = Final_Scale;
		}
		else
		{
			// On a miss the prop is left unparented where it was instantiated.
			VPUtils.Log( "Ray did not hit head !", VPUtils.LogType.ERROR );
			return;
		}
    }

    /// <summary>
    /// Toggles the prop chooser; HidePropWidow only closes it.
    /// </summary>
    public void OnAddProp()
    {
        if( ChoosePropUIRoot != null )
        {
            ChoosePropUIRoot.SetActive( !ChoosePropUIRoot.activeSelf );
        }
    }

    public void HidePropWidow()
    {
        if( ChoosePropUIRoot != null )
        {
            ChoosePropUIRoot.SetActive( false );
        }
    }

    /// <summary>
    /// Tries MeshRenderer, then SkinnedMeshRenderer. Reading renderer.material gives that renderer
    /// its own material instance, so changes made through it affect that object only.
    /// </summary>
    private Material GetMaterial( GameObject Obj )
    {
        var rend = Obj.GetComponent<MeshRenderer>();
        if( rend != null )
        {
            return rend.material;
        }
        var srend = Obj.GetComponent<SkinnedMeshRenderer>();
        if( srend != null )
        {
            return srend.material;
        }
        return null;
    }

    /// <summary>
    /// Walks all descendants of Root, not Root itself, recording each renderer's current shader
    /// before replacing it. Hashtable.Add throws on a key already present, so the table has to be
    /// cleared before each use.
    /// </summary>
    private void ChangeShader( GameObject Root, Shader NewShader, Hashtable OriginalShaderTable )
    {
        for( int i = 0; i < Root.transform.childCount; i++ )
        {
            var Item = Root.transform.GetChild( i ).gameObject;
            var material = GetMaterial( Item );
            if( material != null )
            {
                OriginalShaderTable.Add( Item, material.shader );
                material.shader = NewShader;
            }

            ChangeShader( Item, NewShader, OriginalShaderTable );
        }
    }

    /// <summary>
    /// Changes only the alpha of a colour property on every descendant that has it, keeping RGB.
    /// </summary>
    private void SetAlphaMaterialProperty( GameObject Root, string PropertyName, float Alpha )
    {
        for( int i = 0; i < Root.transform.childCount; i++ )
        {
            var Item = Root.transform.GetChild( i ).gameObject;
            var material = GetMaterial( Item );
            if( material != null && material.HasProperty( PropertyName ) )
            {
                var color = material.GetColor( PropertyName );
                color.a = Alpha;
                material.SetColor( PropertyName, color );
            }

            SetAlphaMaterialProperty( Item, PropertyName, Alpha );
        }
    }

    /// <summary>
    /// Unlike the two walkers above, this also covers Root itself; children are set once by this
    /// loop and again by their own recursive call.
    /// </summary>
    private void SetColorProperty( GameObject Root, string PropertyName, Color NewColor )
    {
        var material = GetMaterial( Root );
        if( material != null && material.HasProperty( PropertyName ) )
        {
            material.SetColor( PropertyName, NewColor );
        }

        for( int i = 0; i < Root.transform.childCount; i++ )
        {
            var Item = Root.transform.GetChild( i ).gameObject;
            material = GetMaterial( Item );
            if( material != null && material.HasProperty( PropertyName ) )
            {
                material.SetColor( PropertyName, NewColor );
            }

            SetColorProperty( Item, PropertyName, NewColor );
        }
    }

    /// <summary>
    /// Restores each recorded shader through whichever renderer type the object has; objects with
    /// neither are left alone.
    /// </summary>
    private void RevertShaders( Hashtable OriginalShaderTable )
    {
        var Enum = OriginalShaderTable.GetEnumerator();
        bool value = true;
        Enum.MoveNext();
        while( value )
        {
            if( Enum.Current == null )
            {
                break;
            }
            GameObject GO = ( GameObject )Enum.Key;
            Shader OldShader = ( Shader )Enum.Value;
            var rend = GO.GetComponent<MeshRenderer>();
            if( rend != null )
            {
                rend.material.shader = OldShader;
            }
            else 
            {
                var srend = GO.GetComponent<SkinnedMeshRenderer>();
                if( srend != null )
                {
                    srend.material.shader = OldShader;
                }
            }
            value = Enum.MoveNext();
        }
    }

    private void AddBoneVisualizations( GameObject Root )
    {
        for( int i = 0; i < Root.transform.childCount; i++ )
        {
            var Item = Root.transform.GetChild( i ).gameObject;
            if( Item.name.Contains( "@hairBangs" ) )
            {
                continue;
            }
            // Recursion runs before the sphere is parented to Item, so the walk never visits the
            // spheres it creates.
            AddBoneVisualizations( Item );

            var Sphere = GameObject.Instantiate( SphereTemplate );
            BoneVisualizations.Add( Sphere );
            Sphere.transform.position = Item.transform.position;
            float Scale = 0.05f;
            Sphere.transform.parent = Item.transform;
            Vector3 ParentScale = Item.transform.lossyScale;
            // Compensates for the bone's scale so each sphere ends up about 0.05 world units
            // across.
            Sphere.transform.localScale = new Vector3( Scale / ParentScale.x, Scale / ParentScale.y, Scale / ParentScale.z );
        }
    }

    private void RemoveBoneVisualizations()
    {
        for( int i = 0; i < BoneVisualizations.Count; i++ )
        {
            Destroy( BoneVisualizations[i] );
        }
        BoneVisualizations.Clear();
    }

    /// <summary>
    /// Depth-first search for the descendant whose origin is nearest Point. The starting
    /// MinDistance of 0 never acts as a bound, because a null ClosestObject makes the first child
    /// win; on ties the earlier bone is kept.
    /// </summary>
    private void GetClosestBone( Vector3 Point, GameObject Root, ref float MinDistance, ref GameObject ClosestObject )
    {
        for( int i = 0; i < Root.transform.childCount; i++ )
        {
            var Item = Root.transform.GetChild( i ).gameObject;
            var Position = Item.transform.position;
            var Distance = ( Point - Position ).magnitude;
            if( Distance < MinDistance || ClosestObject == null )
            {
                MinDistance = Distance;
                ClosestObject = Item;
            }
            GetClosestBone( Point, Item, ref MinDistance, ref ClosestObject );
        }
    }

    /// <summary>
    /// Returns null when the avatar root has no children.
    /// </summary>
    private GameObject GetClosestBone( Vector3 Point )
    {
        float MinDistance = 0;
        GameObject ClosestObject = null;
        var Parent = BaseAvatarManager.THIS.GetAvatarRoot();
        GetClosestBone( Point, Parent, ref MinDistance, ref ClosestObject );
        return ClosestObject;
    }

    /// <summary>
    /// Resets every sphere to gray, then marks the one nearest Intersection red and moves
    /// PropObject onto that sphere's parent bone.
    /// </summary>
    private void HighlightBoneVisualization( Vector3 Intersection )
    {
        float ClosestDistance = 0;
        int ClosestIndex = -1;
        float RegularGray = 0.19607843f;
        var RegularColor = new Color( RegularGray, RegularGray, RegularGray, 1 );
        var HighLightColor = new Color( 1, 0, 0, 1 );
        for( int i = 0; i < BoneVisualizations.Count; i++ )
        {
            var Vis = BoneVisualizations[i];
            SetColorProperty( Vis, "_Color", RegularColor );
            var Position = Vis.transform.position;
            var Distance = ( Intersection - Position ).magnitude;
            // A ClosestIndex of -1 makes the first sphere the initial candidate, so the starting
            // distance of 0 never blocks it.
            if( Distance < ClosestDistance || ClosestIndex == -1 )
            {
                ClosestDistance = Distance;
                ClosestIndex = i;
            }
        }
        if( ClosestIndex != -1 )
        {
            var Vis = BoneVisualizations[ClosestIndex];
            SetColorProperty( Vis, "_Color", HighLightColor );
            if( PropObject != null )
            {
                GameObject ClosestBone = Vis.transform.parent.gameObject;
                // With false the prop keeps its local position; since it was created at the local
                // origin, it lands on the bone origin, and its world rotation is then zeroed.
                PropObject.transform.SetParent( ClosestBone.transform, false );
                PropObject.transform.eulerAngles = new Vector3( 0, 0, 0 );
                // Same scale compensation as for nose props: local over world scale cancels the
                // new bone's scale.
                Vector3 PN_Scale = PropObject.transform.lossyScale;
                PN_Scale.x = PropObject.transform.localScale.x / PN_Scale.x;
                PN_Scale.y = PropObject.transform.localScale.y / PN_Scale.y;
                PN_Scale.z = PropObject.transform.localScale.z / PN_Scale.z;
                PropObject.transform.localScale = PN_Scale;
            }
        }
    }

    /// <summary>
    /// Does nothing if the mode is already active.
    /// </summary>
    private void EnterBoneSelectMode()
    {
        if( !BoneSelectMode )
        {
            var AvatarRoot = BaseAvatarManager.THIS.GetAvatarRoot();
            // Cleared first because ChangeShader's Add throws on duplicate keys.
            OriginalShaderTable.Clear();
            // Shaders are swapped before the spheres and prop exist, so those keep their own
            // shaders and are not recorded.
            ChangeShader( AvatarRoot, Shader.Find( "Custom/FRStandardTransparent" ), OriginalShaderTable );
            SetAlphaMaterialProperty( AvatarRoot, "_MainColor", 0.5f );

            AddBoneVisualizations( AvatarRoot );

            // Always the glasses prefab, whatever LoadProp attached.
            GameObject Obj = ( GameObject )Resources.Load( "Props/glasses" );
            PropObject = GameObject.Instantiate( Obj );
            PropObject.transform.position = new Vector3( 0, 0, 0 );
            // Sits at the avatar root's local origin until a bone is highlighted.
            PropObject.transform.SetParent( AvatarRoot.transform, false );

            BoneSelectMode = true;
        }
    }

    /// <summary>
    /// KeepProp false destroys the prop; true leaves it on the last highlighted bone, or at the
    /// avatar root if none was highlighted.
    /// </summary>
    private void ExitBoneSelectMode( bool KeepProp )
    {
        if( BoneSelectMode )
        {
            if( !KeepProp )
            {
                Destroy( PropObject );
            }
            var AvatarRoot = BaseAvatarManager.THIS.GetAvatarRoot();
            // Shaders are restored before the table that records them is cleared.
            RevertShaders( OriginalShaderTable );
            OriginalShaderTable.Clear();
            RemoveBoneVisualizations();
            BoneSelectMode = false;
        }
    }

    /// <summary>
    /// Draws a gizmo line from each object to each of its children, down the whole tree.
    /// </summary>
    private void DrawHierarchy( GameObject Root )
    {
        if( Root == null )
        {
            return;
        }
        for( int i = 0; i < Root.transform.childCount; i++ )
        {
            var Item = Root.transform.GetChild( i ).gameObject;
            Gizmos.DrawLine( Root.transform.position, Item.transform.position );
            DrawHierarchy( Item );
        }
    }

    /// <summary>
    /// T enters the mode and R leaves it, discarding the prop. While active, a ray from the main
    /// camera through the mouse, up to 25 units long, drives the highlight each frame, and a left
    /// click leaves the mode keeping the prop.
    /// </summary>
    private void Update()
    {
        if( Input.GetKeyDown( KeyCode.T ) )
        {
            EnterBoneSelectMode();
        }
        if( Input.GetKeyDown( KeyCode.R ) )
        {
            ExitBoneSelectMode( false );
        }

        // Checked after the key handling, so the highlight already runs in the frame T is pressed.
        if( BoneSelectMode )
        {
            Ray ray = Camera.main.ScreenPointToRay( Input.mousePosition );
            RaycastHit hit;
            if( Physics.Raycast( ray, out hit, 25.0f ) )
            {
                HighlightBoneVisualization( hit.point );
            }
            if( Input.GetMouseButtonDown( 0 ) )
            {
                ExitBoneSelectMode( true );
            }
        }
    }
}
