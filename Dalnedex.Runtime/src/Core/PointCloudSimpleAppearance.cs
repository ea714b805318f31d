/*
 * Appearance component of the in-core PointCloudFilter: a point or splat style with a splat size and
 * an optional post-process, pushed to the material that OctopclAbstractAppearance owns.
 */
using UnityEngine;

namespace Dalnedex.Runtime.Core
{
  [ExecuteInEditMode]
  public class PointCloudSimpleAppearance : OctopclAbstractAppearance
  {
    private static readonly Appearance[] s_supportedAppearances =
      { Appearance.Point, Appearance.Splat, Appearance.AdaptativeConeSplat };

    [SerializeField] [HideInInspector] private float m_splatSize = 0.5f;
    [SerializeField] [HideInInspector] private PostProcess m_postProcess = PostProcess.NONE;

    public Appearance[] supported_appearance => s_supportedAppearances;

    public float _splat_size { get => m_splatSize; set => m_splatSize = value; }
    public PostProcess postProcess { get => m_postProcess; set => m_postProcess = value; }

    public override bool IsSupported(Appearance p_appearance) => AppearanceIndex(p_appearance) >= 0;

    /// <summary>
    /// Position of the appearance in supported_appearance, -1 when it is not supported.
    /// </summary>
    public int AppearanceIndex(Appearance p_appearance) => System.Array.IndexOf(s_supportedAppearances, p_appearance);

    protected override string ShaderName() => "Dalnedex/SimplePointCloud";

    public override void UpdateMaterial()
    {
      if (m_material == null) return;

      m_material.SetInt("_Appearance", (int)appearance);
      m_material.SetInt("_Colors", (int)colors);
      m_material.SetFloat("_SplatSize", m_splatSize);
      m_material.SetInt("_PostProcess", (int)m_postProcess);
    }
  }
}
