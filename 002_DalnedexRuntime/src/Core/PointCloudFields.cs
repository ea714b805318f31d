/*
 * Holds the chosen colouring field, its gradient and value ranges, and which fields the data
 * offers. The streamer sets availability when loading and reads the rest when it builds meshes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Dalnedex.Runtime.Core
{
  public enum Field
  {
    None = 1,
    Scalar = 2,
    Distance = 3,
    Ambient = 4,
    Normal = 5
  }

  public class PointCloudFields : MonoBehaviour
  {
    [SerializeField]
    private Field field = Field.None;
    [SerializeField]
    private Gradient colorGradient = new Gradient();

    /// <summary>
    /// Only None starts out available. Every Field value has a key, so lookups never miss.
    /// </summary>
    private readonly Dictionary<Field, bool> _fieldAvailability = new Dictionary<Field, bool>
    {
      [Field.None] = true,
      [Field.Scalar] = false,
      [Field.Distance] = false,
      [Field.Ambient] = false,
      [Field.Normal] = false
    };

    /// <summary>
    /// These ranges are passed to the native distance and scalar colouring calls. They are not
    /// serialized and start at zero.
    /// </summary>
    private float m_minDistance;
    private float m_maxDistance;
    private float m_minScalar;
    private float m_maxScalar;

    public float MinDistance
    {
      get => m_minDistance;
      set => m_minDistance = value;
    }

    public float MaxDistance
    {
      get => m_maxDistance;
      set => m_maxDistance = value;
    }

    public float MinScalar
    {
      get => m_minScalar;
      set => m_minScalar = value;
    }

    public float MaxScalar
    {
      get => m_maxScalar;
      set => m_maxScalar = value;
    }

    /// <summary>
    /// Returns the flag the streamer set on load, or the default from the dictionary above.
    /// </summary>
    public bool GetFieldAvailable(Field p_field)
    {
      return _fieldAvailability[p_field];
    }

    public void SetFieldAvailable(Field p_field, bool availability)
    {
      _fieldAvailability[p_field] = availability;
    }

    public Field Field
    {
      get => field;
      set => field = value;
    }

    public Gradient ColorGradient
    {
      get => colorGradient;
      set => colorGradient = value;
    }
  }
}
