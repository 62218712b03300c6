/*
 * Stateless static helpers: logging by level, a recursive Transform search by name, linear
 * interpolation, colour and UI colour-block tweaks, and resetting file attributes over a directory
 * tree. They also cover matrix axis, translation and rotation extraction, barycentric coordinates,
 * debug line drawing for boxes and matrices, and small math utilities. Each call works only on its
 * arguments and on the scene or file system they name.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public static class VPUtils
{
    public enum LogType
    {
        INFO,
        WARNING,
        ERROR
    }

    public static void Log(string message, LogType type)
    {
        switch (type)
        {
            case LogType.WARNING:
                Debug.LogWarning(message);
                break;
            case LogType.ERROR:
                Debug.LogError(message);
                break;
            default:
                Debug.Log(message);
                break;
        }
    }

    /// <summary>
    /// Depth-first and pre-order: the parent is tested first, then each child subtree in child
    /// order. The first exact, case-sensitive name match wins.
    /// </summary>
    public static Transform FindInChildren(Transform parent, string name)
    {
        if (parent == null)
            return null;

        if (parent.name == name)
            return parent;

        for (int i = 0; i < parent.childCount; i++)
        {
            Transform found = FindInChildren(parent.GetChild(i), name);
            if (found != null)
                return found;
        }

        return null;
    }

    /// <summary>
    /// Line through (x0,y0) and (x1,y1), not clamped. With (0,10) and (2,20), x=1 gives 15 and x=4
    /// gives 30. When x0 equals x1, y0 is returned instead of dividing by zero.
    /// </summary>
    public static float LinearFunc(float x0, float y0, float x1, float y1, float x)
    {
        if (x1 == x0)
            return y0;

        return y0 + (x - x0) * (y1 - y0) / (x1 - x0);
    }

    public static Color GetColor(Color color, float alpha)
    {
        return new Color(color.r, color.g, color.b, alpha);
    }

    /// <summary>
    /// ColorBlock is a struct, so this returns a changed copy; it only takes effect once assigned
    /// back to a Selectable's colors.
    /// </summary>
    public static ColorBlock NewColors(ColorBlock colors, Color normalColor)
    {
        ColorBlock newColors = colors;
        newColors.normalColor = normalColor;
        return newColors;
    }

    /// <summary>
    /// Sets each file in the tree to Normal attributes, clearing flags such as read-only. The
    /// directories' own attributes are left unchanged. Directory.GetFiles throws if dirname does
    /// not exist.
    /// </summary>
    public static void ChangeDirectoryPermissions(string dirname)
    {
        // set the attributes of each file
        foreach (string file in Directory.GetFiles(dirname))
        {
            File.SetAttributes(file, FileAttributes.Normal);
        }

        // recursively set the attributes of each sub directory
        foreach (string subDir in Directory.GetDirectories(dirname))
        {
            ChangeDirectoryPermissions(subDir);
        }
    }

    public static void Fill<T>(T[] array, T value)
    {
        if (array == null)
            return;

        for (int i = 0; i < array.Length; i++)
        {
            array[i] = value;
        }
    }

    public static Vector3 AXEX(Transform t)
    {
        return t.right;
    }

    public static Vector3 AXEY(Transform t)
    {
        return t.up;
    }

    public static Vector3 AXEZ(Transform t)
    {
        return t.forward;
    }

    public static Vector3 AXEZ(Vector3 eulerAngles)
    {
        // The world forward direction of a rotation given as Euler angles in degrees.
        return Quaternion.Euler(eulerAngles) * Vector3.forward;
    }

    public static Vector3 AXEZ(ref Matrix4x4 m)
    {
        // Column 2 is the local z axis in world space, scaled by the z scale; the Vector4's w is
        // dropped in the conversion.
        return m.GetColumn(2);
    }

    public static Vector3 POS(ref Matrix4x4 m)
    {
        // In Unity's column-vector matrices the translation sits in column 3.
        return m.GetColumn(3);
    }

    public static Vector3 ExtractTranslationFromMatrix(ref Matrix4x4 m)
    {
        return m.GetColumn(3);
    }

    public static Quaternion ExtractRotationFromMatrix(ref Matrix4x4 m)
    {
        // LookRotation uses only the directions of the z and y columns, so axis scales do not
        // change the rotation.
        return Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
    }

    public static void DecomposeMatrix(ref Matrix4x4 m, out Vector3 position, out Quaternion rotation, out Vector3 scale)
    {
        position = ExtractTranslationFromMatrix(ref m);
        rotation = ExtractRotationFromMatrix(ref m);
        // Each scale is a column length, so it is never negative.
        scale = new Vector3(m.GetColumn(0).magnitude, m.GetColumn(1).magnitude, m.GetColumn(2).magnitude);
    }

    public static Matrix4x4 TranslationMatrix(Vector3 position)
    {
        Matrix4x4 m = Matrix4x4.identity;
        m.SetColumn(3, new Vector4(position.x, position.y, position.z, 1.0f));
        return m;
    }

    // Barycentric coordinates (u, v, w) of p projected on the plane of the triangle a, b, c
    public static Vector3 GetBarycentricCoords(Vector3 a, Vector3 b, Vector3 c, Vector3 p)
    {
        Vector3 v0 = b - a;
        Vector3 v1 = c - a;
        Vector3 v2 = p - a;

        float d00 = Vector3.Dot(v0, v0);
        float d01 = Vector3.Dot(v0, v1);
        float d11 = Vector3.Dot(v1, v1);
        float d20 = Vector3.Dot(v2, v0);
        float d21 = Vector3.Dot(v2, v1);
        float denom = d00 * d11 - d01 * d01;
        // denom is zero when the triangle is degenerate (collinear points); all weight then goes
        // to a.
        if (denom == 0.0f)
            return new Vector3(1.0f, 0.0f, 0.0f);

        // Example: a=(0,0,0), b=(1,0,0), c=(0,1,0), p=(0.25,0.5,0) gives d00=1, d01=0, d11=1,
        // d20=0.25, d21=0.5 and denom=1. So v=0.25, w=0.5, and the result is (0.25,0.25,0.5).
        float v = (d11 * d20 - d01 * d21) / denom;
        float w = (d00 * d21 - d01 * d20) / denom;
        return new Vector3(1.0f - v - w, v, w);
    }

    public static int UnixTimeStampUTC()
    {
        // Whole seconds since the Unix epoch in UTC; the cast to int drops the fraction.
        return (int)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
    }

    public static void SetButtonAlpha(string name, float alpha)
    {
        // GameObject.Find only finds active objects, so an inactive button is silently skipped.
        GameObject go = GameObject.Find(name);
        if (go == null)
            return;

        Image image = go.GetComponent<Image>();
        if (image != null)
            image.color = GetColor(image.color, alpha);
    }

    public static void DrawBox(Bounds bounds, Color color)
    {
        Vector3 min = bounds.min;
        Vector3 max = bounds.max;

        Vector3[] corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z, so corner 0 is min and corner 7
            // is max.
            corners[i] = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
        }

        for (int i = 0; i < 8; i++)
        {
            // Each edge joins two corners that differ in one bit. Drawing only from the corner
            // where that bit is clear draws each of the 12 edges once.
            for (int bit = 1; bit < 8; bit <<= 1)
            {
                if ((i & bit) == 0)
                    Debug.DrawLine(corners[i], corners[i | bit], color);
            }
        }
    }

    public static void DrawMatrix(Matrix4x4 m, float size)
    {
        Vector3 origin = m.GetColumn(3);
        // Axis lengths are the matrix's column lengths times size: red for x, green for y, blue
        // for z.
        Debug.DrawLine(origin, origin + (Vector3)m.GetColumn(0) * size, Color.red);
        Debug.DrawLine(origin, origin + (Vector3)m.GetColumn(1) * size, Color.green);
        Debug.DrawLine(origin, origin + (Vector3)m.GetColumn(2) * size, Color.blue);
    }

    public static float DecelerateInterpolator(float t)
    {
        t = Mathf.Clamp01(t);
        // Ease-out curve: t=0.5 gives 0.75, the slope is 2 at the start and 0 at the end, and t
        // outside 0..1 is clamped.
        return 1.0f - (1.0f - t) * (1.0f - t);
    }

    public static void Swap<T>(ref T a, ref T b)
    {
        T temp = a;
        a = b;
        b = temp;
    }

    // Horizontal field of view (degrees) from a vertical one and an aspect ratio
    public static float ScaleFov(float fov, float aspect)
    {
        // Example: a vertical 60 degrees at aspect 16/9 gives tan(30°)·1.778 ≈ 1.026, atan ≈
        // 45.7°, so about 91.5 degrees horizontal.
        return 2.0f * Mathf.Atan(Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * aspect) * Mathf.Rad2Deg;
    }

    public static Vector3 Abs(Vector3 v)
    {
        return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
    }

    public static Material GetMaterial(GameObject go)
    {
        Renderer renderer = go.GetComponent<Renderer>();
        // renderer.material gives this renderer its own material instance. Null is returned when
        // the object has no Renderer; a null go throws.
        return renderer != null ? renderer.material : null;
    }

    public static Material[] GetMaterials(GameObject go)
    {
        Renderer renderer = go.GetComponent<Renderer>();
        return renderer != null ? renderer.materials : null;
    }
}
