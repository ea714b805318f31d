/*
 * The camera reference the program provides to CameraReferenceFactory: the camera that is rendering
 * now, so streaming follows whichever camera draws the cloud.
 */
using UnityEngine;

namespace Dalnedex.Runtime.Core
{
  public class RenderingCameraReference : ICameraReference
  {
    public Camera Current => Camera.current;
  }
}
