/*
 * Plain record of a ray hit: transform, point, normal and distance.
 */
using UnityEngine;

namespace Dalnedex.Runtime.Core
{
  public struct RaycastHit
  {
    public Transform transform;
    public Vector3 point;
    public Vector3 normal;
    public float distance;
  }
}
