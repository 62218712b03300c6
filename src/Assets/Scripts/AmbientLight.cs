using UnityEngine;

/// <summary>
/// Holds ambient cubemaps and colours for other code to read; Start and Update do nothing.
/// </summary>
public class AmbientLight : MonoBehaviour
{
	public Cubemap BlurryCube = null;
	public Cubemap SharpCube = null;
	
	public Color Specular = new Color(0.25f, 0.25f, 0.25f, 0.25f);
	public Color Diffuse = new Color(0.25f, 0.25f, 0.25f, 0.25f);
	[Range(0f,5f)]
	public float DiffuseIntensity = 1.0f;

	// Use this for initialization
	void Start ()
	{
	
	}
	
	// Update is called once per frame
	void Update ()
	{
	}
}
