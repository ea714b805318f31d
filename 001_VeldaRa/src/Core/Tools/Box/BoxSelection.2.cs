using System.IO;
using Dalnedex.Runtime.Core;
using UnityEngine;

namespace VeldaRa.Core.Tools.Box
{
	public class BoxSelection
	{
		private OctopclAbstractTree m_pcl;
		private OctopclAbstractAppearance m_appearance;
		public Box m_box;
		private Color m_colorIn;
		private Color m_colorOut;
		private string m_exportPath;

		public string ExportPath
		{
			get => m_exportPath;
			set => m_exportPath = value;
		}

		public OctopclAbstractTree Pcl
		{
			get => m_pcl;
			set => m_pcl = value;
		}

		public OctopclAbstractAppearance Appearance
		{
			get => m_appearance;
			set => m_appearance = value;
		}

		public Box Box
		{
			get => m_box;
			set => m_box = value;
		}

		public Color ColorIn
		{
			get => m_colorIn;
			set => m_colorIn = value;
		}

		public Color ColorOut
		{
			get => m_colorOut;
			set => m_colorOut = value;
		}

		public BoxSelection(OctopclAbstractTree p_tree)
		{
			m_pcl = p_tree;
			m_box = new Box();
		}

		internal void Init()
		{
			m_colorIn = new Color(1.0f, 1.0f, 1.0f, 1.0f);
			m_colorOut = new Color(1.0f, 1.0f, 1.0f, 1.0f);
			
			m_appearance = m_pcl.gameObject.GetComponent<OctopclAbstractAppearance>();

			m_appearance.material.EnableKeyword("OCTOPCL_BOX_SELECTION");

			m_exportPath = Path.GetFileNameWithoutExtension(m_pcl.file_path) + "_crop.db";

			InitBoxBounds();
		}

		private void InitBoxBounds()
		{
			m_box.Origin = m_pcl.origin;
			m_box.Top = m_pcl.top;
			m_box.PosWorld = Matrix4x4.identity;
		}

		private static readonly int BoxOrigin = Shader.PropertyToID("_BoxOrigin");
		private static readonly int BoxTop = Shader.PropertyToID("_BoxTop");
		private static readonly int BoxWorld = Shader.PropertyToID("_BoxWorld");
		private static readonly int SelectionColorIn = Shader.PropertyToID("_selectionColorIn");
		private static readonly int SelectionColorOut = Shader.PropertyToID("_selectionColorOut");

		public void UpdateBox()
		{
			m_appearance.material.SetVector(BoxOrigin, m_box.Origin);
			m_appearance.material.SetVector(BoxTop, m_box.Top);
			m_appearance.material.SetMatrix(BoxWorld, m_box.PosWorld);
			m_appearance.material.SetColor(SelectionColorIn, m_colorIn);
			m_appearance.material.SetColor(SelectionColorOut, m_colorOut);
		}

		public void Disable()
		{
			m_appearance.material.DisableKeyword("OCTOPCL_BOX_SELECTION");
		}

		public void Enable()
		{
			m_appearance.material.EnableKeyword("OCTOPCL_BOX_SELECTION");
		}
	}
}
