/*
 * Supplies the camera used for streaming, read through Current.
 */
using UnityEngine;

public interface ICameraReference
{
  Camera Current { get; }
}
