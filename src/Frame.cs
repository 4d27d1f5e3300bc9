using UnityEngine;

namespace PotatoPainter;

/// <summary>One surface point: where it is, the surface's normal, which way is up, and whether the
/// hit was a tree.</summary>
internal struct Frame
{
  /// <summary>
  /// The hit point the painting is centred on.
  /// </summary>
  internal Vector3 Center;
  /// <summary>The normal of the surface the painting rests on.</summary>
  internal Vector3 Normal;
  /// <summary>Which way up the painting is.</summary>
  internal Vector3 Up;
  /// <summary>
  /// True when the hit was a tree.
  /// </summary>
  internal bool Tree;
}
