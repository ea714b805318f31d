/*
 * Keeps one selection box with its inside and outside colors and a default export path, and
 * mirrors them into the cloud's appearance material as shader uniforms. The constructor only
 * stores the tree and an empty Box. Init must run before UpdateBox, Enable or Disable, because it
 * binds the appearance component whose material they all use. Enable and Disable toggle the
 * OCTOPCL_BOX_SELECTION keyword, while UpdateBox pushes the bounds, world matrix and colors.
 */
using System.IO;
using JetBrains.Annotations;
using Dalnedex.Runtime.Core;
using UnityEngine;

namespace VeldaRa.Core.Tools.Box
{
    public class BoxSelection
    {
        private OctopclAbstractTree m_pcl;
        private OctopclAbstractAppearance m_appearance;

        //! Cropping box
        [NotNull]
        public Box m_box;

        private Color m_colorIn;
        private Color m_colorOut;
        private string m_exportPath;

        public string ExportPath
        {
            get => m_exportPath;
            set => m_exportPath = value;
        }
        
        /// <summary>
        /// Property IDs are looked up once and shared by all instances, which saves string lookups
        /// on every UpdateBox.
        /// </summary>
        private static readonly int BoxOrigin = Shader.PropertyToID("_BoxOrigin");
        private static readonly int BoxTop = Shader.PropertyToID("_BoxTop");
        private static readonly int BoxWorld = Shader.PropertyToID("_BoxWorld");
        private static readonly int SelectionColorIn = Shader.PropertyToID("_selectionColorIn");
        private static readonly int SelectionColorOut = Shader.PropertyToID("_selectionColorOut");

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



        /// <summary>
        /// Initiation of the box selection 
        /// Bind the colors for the off and on
        /// Bind the appearance component
        /// Enable the shader for the box 
        /// Inite the bounds of the box 
        /// </summary>
        internal void Init()
        {
            // Both colors start white until the owner assigns its own.
            m_colorIn = new Color(1, 1, 1, 1);
            m_colorOut = new Color(1, 1, 1, 1);

            // If the GameObject has no OctopclAbstractAppearance, GetComponent returns null and
            // the next line throws.
            m_appearance = m_pcl.gameObject.GetComponent<OctopclAbstractAppearance>();
            m_appearance.Material.EnableKeyword("OCTOPCL_BOX_SELECTION");
            // Default export name from the cloud's file name: a FilePath of scan.db gives
            // scan_crop.db.
            m_exportPath = Path.GetFileNameWithoutExtension(m_pcl.FilePath) + "_crop.db";
            InitBoxBounds();
        }

        /// <summary>
        /// Parent method to pass the shaders uniform for the origin and top of the box 
        /// </summary>
        private void InitBoxBounds()
        {
            // Bounds start as the tree's origin and top, with an identity world matrix until the
            // owner sets PosWorld.
            m_box.Origin = m_pcl.origin;
            m_box.Top = m_pcl.top;
            m_box.PosWorld = Matrix4x4.identity;
        }

        /// <summary>
        /// Update the matching uniform for the box in the shaders
        /// </summary>
        public void UpdateBox()
        {
            // Setting uniforms does not change whether the box shows; that depends on the keyword
            // toggled by Enable and Disable.
            m_appearance.Material.SetVector(BoxOrigin, m_box.Origin);
            m_appearance.Material.SetVector(BoxTop, m_box.Top);
            m_appearance.Material.SetMatrix(BoxWorld, m_box.PosWorld);
            m_appearance.Material.SetColor(SelectionColorIn, m_colorIn);
            m_appearance.Material.SetColor(SelectionColorOut, m_colorOut);
        }

        public void Disable()
        {
            m_appearance.Material.DisableKeyword("OCTOPCL_BOX_SELECTION");
        }

        public void Enable()
        {
            m_appearance.Material.EnableKeyword("OCTOPCL_BOX_SELECTION");
        }
    }
}
