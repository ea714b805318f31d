/*
 * Turns graphics memory size into a point count, allowing 32 bytes per point and clamping to the
 * uint range.
 */
using UnityEngine;

namespace Dalnedex.Runtime.Core
{
  public static class HardwareDependentPointBudget
  {

    public static uint Budget {
      get {
        const ulong MB = 1000000;
        return (uint) Mathf.Clamp((ulong)SystemInfo.graphicsMemorySize * MB / 32, 0, uint.MaxValue);
      }
    }
  }
}
