/*
 * Builds a matrix from a known translation, rotation and non-uniform scale with Matrix4x4.TRS,
 * then checks that DecomposeMatrix returns all three within small tolerances.
 */
using UnityEngine;
using Xunit;

// VPUtils' matrix decomposition that FaceMask poses its bones with.
public class VPUtilsTests
{
	[Fact]
	public void DecomposeMatrix_RecoversTranslationRotationAndScale()
	{
		Vector3 position = new Vector3(1f, -2f, 3f);
		Quaternion rotation = Quaternion.Euler(30f, 45f, 60f);
		Vector3 scale = new Vector3(2f, 3f, 4f);
		Matrix4x4 m = Matrix4x4.TRS(position, rotation, scale);

		VPUtils.DecomposeMatrix(ref m, out Vector3 p, out Quaternion r, out Vector3 s);

		Assert.True((p - position).magnitude < 1e-4f, p.ToString());
		// The rotations are compared by angle, so a quaternion and its negation both pass.
		Assert.True(Quaternion.Angle(r, rotation) < 0.01f, r.ToString());
		Assert.True((s - scale).magnitude < 1e-4f, s.ToString());
	}
}
