// TEMPORARY placeholder declarations (owner: maths helper). Delete a line when its type is written for real.
namespace UnityEngine {
public struct Vector2{} public struct Vector3{} public struct Vector4{} public struct Quaternion{} public struct Matrix4x4{} public struct Color{} public struct Color32{} public struct Rect{} public struct Bounds{} public struct Plane{} public struct Ray{}
}
