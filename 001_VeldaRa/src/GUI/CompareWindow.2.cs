using System;
using System.Linq;
using VeldaRa.Core;
using VeldaRa.Core.Tools;
using Dalnedex.Runtime.Core;
using UnityEditor;
using UnityEditor.UIElements;
using UnityEngine;
using UnityEngine.UIElements;

namespace VeldaRa.GUI {
    public class CompareWindow : BaseWindow {
        private enum CompareType { MODEL, POINT_CLOUD }

        private ObjectField m_pointcloud;
        private ObjectField m_scndObject;
        private VisualElement m_objectContainer;
        private VisualElement m_container;
        private Button m_compareButton;
        private FloatField  m_gridSizeField;
        private EnumField m_compareType;
        private TextElement m_tooltip;
        private Image m_imageTooltip;
        private Image m_loadingImage;
        private int m_imageNb = 150;
        private int m_currentImage = 0;

        public static void Window() {
            CompareWindow l_wnd = GetWindow<CompareWindow>();
            l_wnd.titleContent = new GUIContent("Compare");
            l_wnd.minSize = new Vector2(400, 250);

            l_wnd.titleContent.image = EditorGUIUtility.Load(DalnedexTools.DalnedexUIPath + "Resources\\compare.png") as Texture2D;

        }

        protected override void InitView() {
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

            m_scndObject = new ObjectField();
            m_scndObject.allowSceneObjects = true;
            
            m_compareType.Init(CompareType.POINT_CLOUD);

            m_objectContainer.Add(m_scndObject);
            m_pointcloud.objectType = typeof(OctopclAbstractTree);
            m_scndObject.objectType = typeof(OctopclAbstractTree);

            m_compareButton.SetEnabled(false);
            m_gridSizeField.value = 0.1f;

            m_tooltip.text = "Compare 2 the distance between 2 point clouds.";
            UpdateFields();

            m_compareType.RegisterValueChangedCallback(p_evt => {
                if (Equals(p_evt.newValue, CompareType.POINT_CLOUD)) {
                    m_tooltip.text = "Compare the distance between 2 point clouds.";
                    m_scndObject.objectType = typeof(OctopclAbstractTree);
                }
                else if (Equals(p_evt.newValue, CompareType.MODEL)) {
                    m_tooltip.text = "Compare the distance between a point cloud\n and a 3D geometry.";
                    m_scndObject.objectType = typeof(GameObject);
                }
            });

            m_gridSizeField.RegisterValueChangedCallback(p_evt => {
                if (p_evt.newValue >= 0.0f) {
                    m_gridSizeField.value = p_evt.newValue;
                }
            });

            m_scndObject.RegisterValueChangedCallback(p_evt => {
                if (Equals(m_compareType.value, CompareType.MODEL)) {
                    m_scndObject.value = p_evt.newValue as GameObject;
                }
                else if (Equals(m_compareType.value, CompareType.POINT_CLOUD)) {
                    m_scndObject.value = p_evt.newValue as OctopclAbstractTree;
                }

                if (m_scndObject.value != null && m_pointcloud.value != null) {
                    m_compareButton.SetEnabled(true);
                }
                else {
                    m_compareButton.SetEnabled(false);
                }
            });

            m_pointcloud.RegisterValueChangedCallback(p_evt => {
                m_pointcloud.value = p_evt.newValue as OctopclAbstractTree;
                if (m_pointcloud.value != null && m_scndObject.value != null) {
                    m_compareButton.SetEnabled(true);
                }
                else {
                    m_compareButton.SetEnabled(false);
                }
            });
        }

        private void Compare() {
            try {
                if (m_scndObject.objectType == typeof(OctopclAbstractTree)) {
                    PointCloudDistance.ComputeDistance(m_pointcloud.value as OctopclAbstractTree ?? throw new NullReferenceException("OnCompute(). Mesh is null"),
                                                       m_scndObject.value as OctopclAbstractTree ?? throw new NullReferenceException("OnCompute(). point cloud is null"),
                                                       out _, m_gridSizeField.value);
                }
                else if (m_scndObject.objectType == typeof(GameObject)) {
                    PointCloudDistance.ComputeDistance(m_pointcloud.value as OctopclAbstractTree ?? throw new NullReferenceException("OnCompute(). Mesh is null"),
                                                       m_scndObject.value as GameObject ?? throw new NullReferenceException("OnCompute(). point cloud is null"),
                                                       out _, m_gridSizeField.value);
                }

            m_pointcloud.value = null;
            m_scndObject.value = null;

                Close();
            }
            catch (Exception l_e) {
                Debug.LogError(l_e.Message);
                m_compareButton.SetEnabled(false);
            }
        }

        private void UpdateFields() {
            if (Selection.gameObjects.Length > 1) {
                if (Equals(m_compareType.value, CompareType.POINT_CLOUD)) {
                    m_pointcloud.value = Selection.gameObjects.FirstOrDefault(p_go => p_go.GetComponent<OctopclAbstractTree>() != null);
                    m_scndObject.value = Selection.gameObjects.FirstOrDefault(p_go => m_pointcloud.value != null
                                                                                      && p_go.name != m_pointcloud.value.name
                                                                                      && p_go.GetComponent<OctopclAbstractTree>() != null);

                    if (m_scndObject.value == null) {
                        m_compareType.value = CompareType.MODEL;
                        m_scndObject.objectType = typeof(GameObject);
                        m_scndObject.value = Selection.gameObjects.FirstOrDefault(p_go => p_go.GetComponent<Transform>() != null 
                                                                                          && p_go.GetComponent<OctopclAbstractTree>() == null);
                    }
                }
                else if (Equals(m_compareType.value, CompareType.MODEL)) {
                    m_scndObject.value = Selection.gameObjects.FirstOrDefault(p_go => p_go.GetComponent<Transform>() != null 
                                                                                      && p_go.GetComponent<OctopclAbstractTree>() == null);
                }
            }

            if (m_scndObject.value != null && m_pointcloud.value != null)
                m_compareButton.SetEnabled(true);
        }

        private void LoadingSpinner() {
            if (m_imageNb == m_currentImage)
                m_currentImage = 0;
            m_loadingImage.image = EditorGUIUtility.Load($"Packages\\com.dalralix.dalnedex\\Editor\\Menu\\Resources\\loading\\animation-dalnedex-chargement_00{m_currentImage}.png") as Texture2D;
            m_currentImage++;
        }
    }
}
