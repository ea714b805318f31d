/*
 * Lets the user pick a point cloud and either a second point cloud or a scene GameObject, plus a
 * grid size, then runs PointCloudDistance.ComputeDistance on them. InitView finds the template
 * controls, adds the second ObjectField to the "mesh" container, sets defaults, pre-fills from the
 * selection through UpdateFields and then registers change callbacks. The compare-type enum sets
 * which type the second field accepts, and Compare branches on that field's objectType. The
 * compute button stays disabled until both fields hold a value; a successful comparison clears
 * both fields and closes the window.
 */
using System;
using System.Linq;
using VeldaRa.Core;
using VeldaRa.Core.Tools;
using VeldaRa.Menu;
using Dalnedex.Runtime.Core;
using UnityEditor;
using UnityEditor.UIElements;
using UnityEngine;
using UnityEngine.UIElements;

namespace VeldaRa.GUI
{
    public partial class CompareWindow : BaseWindow
    {
        public static void Window()
        {
            var w = GetWindow<CompareWindow>();
            w.titleContent = new GUIContent("Compare");
            w.minSize = new Vector2(400f, 250f);
            w.titleContent.image = EditorGUIUtility.Load(DalnedexTools.DalnedexUIPath + "Resources\\compare.png") as Texture2D;
        }


        protected override void InitView()
        {
            base.InitView();

            m_compareType = Root.Q<EnumField>("compare_type");
            m_container = Root.Q<VisualElement>("MainContainer");
            m_compareButton = m_container.Q<Button>("compute");
            m_pointcloud = m_container.Q<ObjectField>("pcl");
            m_objectContainer = m_container.Q<VisualElement>("mesh");
            m_gridSizeField = m_container.Q<FloatField>("gridsize");
            m_tooltip = m_container.Q<TextElement>("tooltip");
            m_imageTooltip = m_container.Q<Image>("image_tooltip");
            m_loadingImage = m_container.Q<Image>("loading_image");

            m_compareButton.clicked += Compare;

            m_imageTooltip.image = EditorGUIUtility.FindTexture("console.infoicon");

            // The second field is created here and added to the "mesh" container.
            // allowSceneObjects lets it accept objects from the open scene.
            m_scndObject = new ObjectField();
            m_scndObject.allowSceneObjects = true;

            // Starts in POINT_CLOUD mode, which matches the objectType given to both fields just
            // below.
            m_compareType.Init(CompareType.POINT_CLOUD);
            m_objectContainer.Add(m_scndObject);

            m_pointcloud.objectType = typeof(OctopclAbstractTree);
            m_scndObject.objectType = typeof(OctopclAbstractTree);
            // Disabled until both fields hold a value; the field callbacks and UpdateFields enable
            // it again.
            m_compareButton.SetEnabled(false);
            m_gridSizeField.value = 0.1f;
            m_tooltip.text = "Compare 2 the distance between 2 point clouds.";

            // Runs before any callback is registered, so values it sets from the selection do not
            // pass through them. It enables the button itself when both fields end up filled.
            UpdateFields();

            m_compareType.RegisterValueChangedCallback(p_evt =>
            {
                // Changing mode retypes the second field and swaps the explanatory text.
                if (p_evt.newValue.Equals(CompareType.POINT_CLOUD))
                {
                    m_tooltip.text = "Compare the distance between 2 point clouds.";
                    m_scndObject.objectType = typeof(OctopclAbstractTree);
                }
                else if (p_evt.newValue.Equals(CompareType.MODEL))
                {
                    m_tooltip.text = "Compare the distance between a point cloud\n and a 3D geometry.";
                    m_scndObject.objectType = typeof(GameObject);
                }
                // An object chosen for the other mode no longer fits: the field is emptied.
                m_scndObject.value = null;
            });

            m_gridSizeField.RegisterValueChangedCallback(p_evt =>
            {
                // A negative value is replaced by the previous one.
                if (p_evt.newValue >= 0f)
                    m_gridSizeField.value = p_evt.newValue;
                else
                    m_gridSizeField.value = p_evt.previousValue;
            });

            m_scndObject.RegisterValueChangedCallback(p_evt =>
            {
                // The new value is cast to the type the current mode expects. An object of the
                // other type becomes null, which keeps the button disabled.
                if (m_compareType.value.Equals(CompareType.MODEL))
                    m_scndObject.value = p_evt.newValue as GameObject;
                else if (m_compareType.value.Equals(CompareType.POINT_CLOUD))
                    m_scndObject.value = p_evt.newValue as OctopclAbstractTree;

                m_compareButton.SetEnabled(m_scndObject.value != null && m_pointcloud.value != null);
            });

            m_pointcloud.RegisterValueChangedCallback(p_evt =>
            {
                m_pointcloud.value = p_evt.newValue as OctopclAbstractTree;

                m_compareButton.SetEnabled(m_pointcloud.value != null && m_scndObject.value != null);
            });
        }

        private void Compare()
        {
            try
            {
                PointCloudDistance.Report l_report;
                // The mode is read from the second field's objectType, which the enum callback and
                // UpdateFields keep in step with the enum.
                if (m_scndObject.objectType == typeof(OctopclAbstractTree))
                {
                    // Comparing a point cloud with itself is refused with a dialog, and the window
                    // stays open.
                    if ((m_scndObject.value as OctopclAbstractTree) == m_pointcloud.value)
                    {
                        EditorUtility.DisplayDialog("Compare Error", "Cannot compare a point cloud to itself. Please ensure you are comparing two different objects.", "Got it!");
                        return;
                    }
                    // Each ?? throw turns a missing or wrongly typed object into an exception, and
                    // the catch below handles it. The grid size comes from the field; the
                    // remaining arguments are fixed here.
                    PointCloudDistance.ComputeDistance(m_pointcloud.value as OctopclAbstractTree
                                                        ?? throw new NullReferenceException("OnCompute(). Mesh is null"),
                                                       m_scndObject.value as OctopclAbstractTree
                                                        ?? throw new NullReferenceException("OnCompute(). point cloud is null"),
                                                       out l_report, m_gridSizeField.value, 0.1f);
                }
                else if (m_scndObject.objectType == typeof(GameObject))
                    PointCloudDistance.ComputeDistance(m_pointcloud.value as OctopclAbstractTree
                                                        ?? throw new NullReferenceException("OnCompute(). Mesh is null"),
                                                       m_scndObject.value as GameObject
                                                        ?? throw new NullReferenceException("OnCompute(). point cloud is null"),
                                                       out l_report, m_gridSizeField.value, false);

                // Reached only when ComputeDistance returned without throwing; both fields are
                // then cleared and the window closes.
                m_pointcloud.value = null;
                m_scndObject.value = null;
                Close();
            }
            catch (Exception e)
            {
                // Any failure, including the null checks above, is only logged. The button stays
                // disabled until one of the fields changes again.
                Debug.LogError(e.Message);
                m_compareButton.SetEnabled(false);
            }
        }

        /// <summary>
        /// Pre-fills the fields only when more than one GameObject is selected. Example: with A and
        /// B carrying OctopclAbstractTree and C without, POINT_CLOUD mode gives A and B. With only
        /// A and C selected, the window switches to MODEL and gives A and C.
        /// </summary>
        private void UpdateFields()
        {
            if (Selection.gameObjects.Length > 1)
            {
                if (m_compareType.value.Equals(CompareType.POINT_CLOUD))
                {
                    // Try to select a point cloud for the First and a point cloud for the second
                    m_pointcloud.value = Selection.gameObjects.FirstOrDefault(p_go => p_go.GetComponent<OctopclAbstractTree>() != null);
                    // The second is any other selected object that holds a point cloud.
                    m_scndObject.value = Selection.gameObjects.FirstOrDefault(p_go => (m_pointcloud.value == null || p_go.GetComponent<OctopclAbstractTree>() != m_pointcloud.value)
                                                                                        && p_go.GetComponent<OctopclAbstractTree>() != null);

                    if (m_scndObject.value == null) // That mean we don't find a point layer for the second
                    {
                        m_compareType.value = CompareType.MODEL;
                        m_tooltip.text = "Compare the distance between a point cloud\n and a 3D geometry.";
                        m_scndObject.objectType = typeof(GameObject);
                        // Every GameObject has a Transform, so this picks the first selected
                        // object without an OctopclAbstractTree.
                        m_scndObject.value = Selection.gameObjects.FirstOrDefault(p_go => p_go.GetComponent<Transform>() != null
                                                                                          && p_go.GetComponent<OctopclAbstractTree>() == null);
                    }
                }
                else if (m_compareType.value.Equals(CompareType.MODEL))
                {
                    m_scndObject.value = Selection.gameObjects.FirstOrDefault(p_go => p_go.GetComponent<Transform>() != null
                                                                                        && p_go.GetComponent<OctopclAbstractTree>() == null);
                }
            }

            // Needed because the value callbacks were not yet registered when the fields above
            // were set.
            if (m_scndObject.value != null && m_pointcloud.value != null)
                m_compareButton.SetEnabled(true);
        }


        // ReSharper disable once InconsistentNaming
        private VisualElement m_objectContainer;

        private VisualElement m_container;

        private Button m_compareButton;
        private FloatField m_gridSizeField;
        private EnumField m_compareType;

        // ReSharper disable once InconsistentNaming
        private ObjectField m_pointcloud;

        // ReSharper disable once InconsistentNaming
        private ObjectField m_scndObject;

        private TextElement m_tooltip;
        private Image m_imageTooltip;

        /// <summary>
        /// Choices shown by the compare_type field.
        /// </summary>
        private enum CompareType
        {
            MODEL,
            POINT_CLOUD
        }
    }
}
