using UnityEngine;
using Xunit;

// VPUtils' maths and hierarchy search that the tracking, retargeting and loading code rests on.
public class VPUtilsTests
{
	// the line through (x0, y0) and (x1, y1), not clamped; a vertical line gives y0
	[Theory]
	[InlineData(0f, 0f, 1f, 10f, 2f, 20f)]
	[InlineData(1f, 0f, 0f, 0.5f, 0.25f, 0.375f)]
	[InlineData(3f, 7f, 3f, 9f, 5f, 7f)]
	public void LinearFunc_ExtendsTheLineInItsDirection(float x0, float y0, float x1, float y1, float x, float expected)
	{
		Assert.Equal(expected, VPUtils.LinearFunc(x0, y0, x1, y1, x), 0.0001f);
	}

	[Fact]
	public void GetBarycentricCoords_WeighsTheCornersOfTheProjectedPoint()
	{
		Vector3 a = new Vector3(1f, 1f, 0f), b = new Vector3(4f, 1f, 0f), c = new Vector3(1f, 3f, 1f);
		Vector3 normal = Vector3.Cross(b - a, c - a).normalized;

		Vector3 inside = VPUtils.GetBarycentricCoords(a, b, c, 0.2f * a + 0.3f * b + 0.5f * c + 0.7f * normal);
		Vector3 outside = VPUtils.GetBarycentricCoords(a, b, c, -0.5f * a + 1f * b + 0.5f * c);
		Vector3 degenerate = VPUtils.GetBarycentricCoords(a, b, 2f * b - a, b);

		Assert.True((inside - new Vector3(0.2f, 0.3f, 0.5f)).magnitude < 1e-4f, inside.ToString());
		Assert.True((outside - new Vector3(-0.5f, 1f, 0.5f)).magnitude < 1e-4f, outside.ToString());
		Assert.Equal(new Vector3(1f, 0f, 0f), degenerate);
	}

	[Fact]
	public void DecomposeMatrix_RecoversTranslationRotationAndScale()
	{
		Vector3 position = new Vector3(1f, -2f, 3f);
		Quaternion rotation = Quaternion.Euler(30f, 45f, 60f);
		Vector3 scale = new Vector3(2f, 3f, 4f);
		Matrix4x4 m = Matrix4x4.TRS(position, rotation, scale);

		VPUtils.DecomposeMatrix(ref m, out Vector3 p, out Quaternion r, out Vector3 s);

		Assert.True((p - position).magnitude < 1e-4f, p.ToString());
		Assert.True(Quaternion.Angle(r, rotation) < 0.01f, r.ToString());
		Assert.True((s - scale).magnitude < 1e-4f, s.ToString());
		Assert.True(Quaternion.Angle(VPUtils.ExtractRotationFromMatrix(ref m), rotation) < 0.01f);
		Assert.Equal(p, VPUtils.ExtractTranslationFromMatrix(ref m));
	}

	// depth-first: the first child's whole subtree before the next child; the parent itself counts
	[Fact]
	public void FindInChildren_SearchesDepthFirst()
	{
		UnityHost.Reset(Support.NewDataFolder(), Support.NewDataFolder());
		Transform root = new GameObject("Root").transform;
		Transform first = new GameObject("First").transform;
		first.SetParent(root, false);
		Transform deep = new GameObject("Target").transform;
		deep.SetParent(new GameObject("Middle").transform, false);
		deep.parent.SetParent(first, false);
		Transform shallow = new GameObject("Target").transform;
		shallow.SetParent(root, false);

		Assert.Same(deep, VPUtils.FindInChildren(root, "Target"));
		Assert.Same(root, VPUtils.FindInChildren(root, "Root"));
		Assert.Null(VPUtils.FindInChildren(root, "Missing"));
		Assert.Null(VPUtils.FindInChildren(null, "Target"));
	}
}
