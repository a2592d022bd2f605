using UnityEngine;

namespace Matriochka;

//one doll as the 3D model sees it: its parts, the piece each one is attached to, and its pivot.
//
//parent: name of the piece it is attached to: empty = the root piece
internal static class ModelLayout
{
    public const float Split = 0.52f; //the height where the two halves meet
    public const float RadiusMax = 0.268f;

    public static readonly string[] Parts =     {"bottom", "top",  "face0", "face1", "face2", "key"};
    /// <summary>
    /// Parts, Parents and Pivots are matched by index; each parent comes before the pieces attached
    /// to it.
    /// </summary>
    public static readonly string[] Parents =   {"",    "bottom", "top",   "top",   "top",   "bottom"};
    /// <summary>
    /// Unscaled model heights; the top half's pivot equals Split.
    /// </summary>
    public static readonly Vector3[] Pivots =
    {
        new Vector3(0.0f, 0.0f, 0.0f), //base
        new Vector3(0.0f, Split, 0.0f), //top half: above the split
        new Vector3(0.0f, 0.785f, 0.0f), //faces
        new Vector3(0.0f, 0.785f, 0.0f),
        new Vector3(0.0f, 0.785f, 0.0f),
        new Vector3(0.0f, 0.400f, -0.25016f), //key: on the base, behind the body
    };
}
