/*
 * An attribute with no members, serving only as a marker on fields.
 */
using UnityEngine;

namespace Dalnedex.Runtime.Core
{
  public class ShowOnlyAttribute : PropertyAttribute
  {

  }
}
