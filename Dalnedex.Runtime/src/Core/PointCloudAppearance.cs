/*
 * Rendering-style and colouring enums with explicit values, and the appearance component of streamed
 * and in-core octrees. The streamer enables shadows only when Colors is Lit. UpdateMaterial pushes
 * the chosen appearance, colours, splat sizes, gradient (baked into a texture), post-process and shadow
 * settings to the material that OctopclAbstractAppearance owns.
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
    ExtraScalarField = 5,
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

  public enum PostProcess
  {
    NONE,
    EDL
  }

  [ExecuteInEditMode]
  public class PointCloudAppearance : OctopclAbstractAppearance
  {
    /// <summary>
    /// Every appearance but Custom, which only setCustomShader selects.
    /// </summary>
    public static readonly Appearance[] SupportedAppearances =
    {
      Appearance.Point, Appearance.Splat, Appearance.ConeSplat, Appearance.Normal, Appearance.ExtraScalarField,
      Appearance.AdaptativeConeSplat
    };

    [SerializeField] [HideInInspector] private float m_splatSize = 0.5f;
    [SerializeField] [HideInInspector] private int m_minDepthSplatSize = 2;
    [SerializeField] [HideInInspector] private float m_gradientSize = 10.0f;
    [SerializeField] [HideInInspector] private Gradient m_gradient = new Gradient();
    [SerializeField] [HideInInspector] private Color m_uniformColor = Color.white;
    [SerializeField] [HideInInspector] private bool m_castShadows = true;
    [SerializeField] [HideInInspector] private bool m_receiveShadows = true;
    [SerializeField] [HideInInspector] private bool m_orientSplatToCamera = false;
    [SerializeField] [HideInInspector] private PostProcess m_postProcess = PostProcess.NONE;
    [SerializeField] [HideInInspector] private float m_edlRadius = 1.4f;
    [SerializeField] [HideInInspector] private float m_edlMagnitude = 100.0f;
    private Texture2D m_gradientTexture;

    public bool ReceiveShadows => m_receiveShadows;
    public bool CastShadows => m_castShadows;

    public float _splat_size { get => m_splatSize; set => m_splatSize = value; }
    /// <summary>
    /// The gradient baked by UpdateMaterial into the material's gradient texture.
    /// </summary>
    public Texture2D _gradientTx { get => m_gradientTexture; set => m_gradientTexture = value; }
    public float _gradientSize { get => m_gradientSize; set => m_gradientSize = value; }
    public float _edlMagnitude { get => m_edlMagnitude; set => m_edlMagnitude = value; }
    public float _edlRadius { get => m_edlRadius; set => m_edlRadius = value; }
    public PostProcess postProcess { get => m_postProcess; set => m_postProcess = value; }

    public override bool IsSupported(Appearance p_appearance) => AppearanceIndex(p_appearance) >= 0;

    /// <summary>
    /// Position of the appearance in SupportedAppearances, -1 when it is not supported.
    /// </summary>
    public int AppearanceIndex(Appearance p_appearance) => System.Array.IndexOf(SupportedAppearances, p_appearance);

    protected override string ShaderName() => "Dalnedex/PointCloud";

    /// <summary>
    /// Sets the gradient size to the height of the cloud's points, so the gradient spans it once.
    /// </summary>
    public void GradientAutoSize()
    {
      var l_tree = GetComponent<OctopclAbstractTree>();
      if (l_tree == null) return;

      float l_ox = 0, l_oy = 0, l_oz = 0, l_tx = 0, l_ty = 0, l_tz = 0;
      if (l_tree is PointCloudStreamer)
      {
        OctreeServer.pc_origin(l_tree.Manager, ref l_ox, ref l_oy, ref l_oz);
        OctreeServer.pc_top(l_tree.Manager, ref l_tx, ref l_ty, ref l_tz);
      }
      else
      {
        Octree.pc_origin(l_tree.Manager, ref l_ox, ref l_oy, ref l_oz);
        Octree.pc_top(l_tree.Manager, ref l_tx, ref l_ty, ref l_tz);
      }
      m_gradientSize = l_ty - l_oy;
      UpdateMaterial();
    }

    public override void UpdateMaterial()
    {
      if (m_material == null) return;

      m_material.SetInt("_Appearance", (int)appearance);
      m_material.SetInt("_Colors", (int)colors);
      m_material.SetFloat("_SplatSize", m_splatSize);
      m_material.SetInt("_MinDepthSplatSize", m_minDepthSplatSize);
      m_material.SetFloat("_GradientSize", m_gradientSize);
      m_material.SetColor("_UniformColor", m_uniformColor);
      m_material.SetInt("_OrientSplatToCamera", m_orientSplatToCamera ? 1 : 0);
      m_material.SetInt("_PostProcess", (int)m_postProcess);
      m_material.SetFloat("_EdlRadius", m_edlRadius);
      m_material.SetFloat("_EdlMagnitude", m_edlMagnitude);
      if (m_gradientTexture == null)
        m_gradientTexture = new Texture2D(256, 1);
      for (int i = 0; i < m_gradientTexture.width; i++)
        m_gradientTexture.SetPixel(i, 0, m_gradient.Evaluate(i / (m_gradientTexture.width - 1.0f)));
      m_gradientTexture.Apply();
      m_material.SetTexture("_GradientTex", m_gradientTexture);
    }
  }
}
