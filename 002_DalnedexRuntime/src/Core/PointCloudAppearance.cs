/*
 * Rendering-style and colouring enums with explicit values. The streamer enables shadows only when
 * Colors is Lit.
 */
using UnityEngine;

namespace Dalnedex.Runtime.Core
{
  public enum Appearance
  {
    Point = 1,
    Splat = 2,
    ConeSplat = 3,
    Normal = 4,
    AdaptativeConeSplat = 6,
    Custom = 7
  }

  public enum Colors
  {
    [InspectorName("Raw Colors")] RGB = 1,
    [InspectorName("Height Gradient")] Gradient = 2,
    [InspectorName("Uniform Color")] UniformColor = 3,
    [InspectorName("Lit Colors")] Lit = 4

  }
}
