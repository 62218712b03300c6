/*
 * Reads a texture or text from disk, or text from an AssetBundle. It returns null when the file or
 * asset is missing, when an image can't be decoded, or when loading text throws, logging the last
 * two.
 */
using System;
using System.IO;
using UnityEngine;

public static class FileManager
{
    public static Texture2D LoadTexture(string path)
    {
        if (!File.Exists(path))
            return null;

        // LoadImage replaces the 2x2 size with the decoded image's size; a failed decode logs a
        // warning and returns null.
        Texture2D texture = new Texture2D(2, 2);
        if (!texture.LoadImage(File.ReadAllBytes(path)))
        {
            VPUtils.Log("Could not decode image " + path, VPUtils.LogType.WARNING);
            return null;
        }
        return texture;
    }

    public static string LoadString(string path, AssetBundle bundle)
    {
        try
        {
            // A bundle takes precedence: path is then the asset name, and the disk is not read.
            if (bundle != null)
            {
                TextAsset asset = bundle.LoadAsset<TextAsset>(path);
                return asset != null ? asset.text : null;
            }

            if (!File.Exists(path))
                return null;

            return File.ReadAllText(path);
        }
        catch (Exception e)
        {
            VPUtils.Log("Could not load " + path + ": " + e.Message, VPUtils.LogType.ERROR);
            return null;
        }
    }
}
