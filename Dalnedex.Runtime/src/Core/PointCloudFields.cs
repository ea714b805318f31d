/*
 * Holds the chosen colouring field, its gradient, colour map and value ranges, and which fields the
 * data offers. The streamer sets availability when loading and reads the rest when it builds meshes.
 * The Show methods choose a field and have the cloud's own component rebuild its colours.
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

  /// <summary>
  /// Native colour maps for distance colours: GRAYSCALE writes the position in r, g and b,
  /// GRADIENT only in r, which the streamer reads as a position in the field's gradient.
  /// </summary>
  public enum COLORMAP
  {
    GRAYSCALE = 0,
    GRADIENT = 1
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
    /// These ranges are passed to the native distance and scalar colouring calls. They start at
    /// zero.
    /// </summary>
    [SerializeField]
    private float m_minDistance;
    [SerializeField]
    private float m_maxDistance;
    [SerializeField]
    private float m_minScalar;
    [SerializeField]
    private float m_maxScalar;
    [SerializeField]
    [ShowOnly]
    private float m_reportedMaxDistance;
    [SerializeField]
    [HideInInspector]
    private COLORMAP m_colormap = COLORMAP.GRADIENT;

    private static readonly COLORMAP[] s_supportedColormaps = { COLORMAP.GRAYSCALE, COLORMAP.GRADIENT };

    /// <summary>
    /// Every field, in the order of the Field enum.
    /// </summary>
    public IEnumerable<Field> m_supportedField => _fieldAvailability.Keys;

    public COLORMAP[] _supported_colormaps => s_supportedColormaps;

    public COLORMAP colormap
    {
      get => m_colormap;
      set => m_colormap = value;
    }

    public int ColorMapIndex(COLORMAP p_colormap) => System.Array.IndexOf(s_supportedColormaps, p_colormap);

    /// <summary>
    /// Keeps the largest distance the last distance computation reported.
    /// </summary>
    public void SetReportedMaxDistance(float p_maxDistance)
    {
      m_reportedMaxDistance = p_maxDistance;
    }

    public void ShowOriginalColors() => ShowField(Field.None);
    public void ShowDistanceColors() => ShowField(Field.Distance);
    public void ShowAmbientColors() => ShowField(Field.Ambient);
    public void ShowNormals() => ShowField(Field.Normal);
    public void ShowScalarColors() => ShowField(Field.Scalar);

    /// <summary>
    /// A streamer drops its meshes, which the next render rebuilds with this field; an in-core
    /// tree recolours its meshes at once.
    /// </summary>
    private void ShowField(Field p_field)
    {
      field = p_field;
      PointCloudStreamer l_streamer = GetComponent<PointCloudStreamer>();
      if (l_streamer != null && l_streamer.Reload())
        l_streamer.LoadFile();

      OctopclTree l_tree = GetComponent<OctopclTree>();
      if (l_tree == null) return;
      switch (p_field)
      {
        case Field.None: l_tree.GetOriginalColors(); break;
        case Field.Distance: l_tree.GetDistanceColors(m_minDistance, m_maxDistance, m_colormap); break;
        case Field.Ambient: l_tree.GetAmbientColors(); break;
      }
    }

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
      get => this.field;
      set => this.field = value;
    }

    public Gradient ColorGradient
    {
      get => colorGradient;
      set => colorGradient = value;
    }
  }
}
