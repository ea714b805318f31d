/*
 * Runs a scene-view editing mode for point clouds. Activate hooks the scene GUI, selection and
 * scene events, then finds a PointCloudStreamer and attaches a BoxEdition to it; Deactivate
 * unhooks everything. Each repaint draws transform handles, six cone handles that move the box
 * faces, a wireframe, and a toolbar that calls the box's Remove or Crop or closes the mode. All
 * state is static and shared: s_current and s_pointCloud hold the box and cloud being edited, and
 * Boxes keeps one box per cloud so that reactivating resumes earlier edits.
 */
using System;
using System.Collections.Generic;
using System.IO;

using UnityEditor;
using UnityEditor.SceneManagement;
using UnityEngine;
using UnityEngine.SceneManagement;

using Dalnedex.Runtime.Core;
using VeldaRa.Core.Tools.Box;

namespace VeldaRa.Core.Tools
{

    /// <summary>
    /// Point Cloud editing Tools, allow to manipulate a PointCloud within a box and remove or duplicate it.
    /// </summary>
    public static class PointCloudTools
    {
        /// <summary>
        /// Read once in the static constructor; Activate refreshes only the inside and outside
        /// colors, so a changed handle color shows only after the class is initialized again.
        /// </summary>
        private static readonly Color HandleColor;

        /// <summary>
        /// Box being edited; null while the mode is inactive, which makes OnScene draw nothing.
        /// </summary>
        private static BoxEdition s_current;
        /// <summary>
        /// Keyed by the streamer's GetInstanceID. Entries are only added, in UpdateCurrent, so a
        /// box outlives Deactivate and is re-enabled when the same cloud is edited again.
        /// </summary>
        private static readonly Dictionary<int, BoxEdition> Boxes;
        private static PointCloudStreamer s_pointCloud;

        public static Color InsideColor { get; set; }
        public static Color OutsideColor { get; set; }

        /// <summary>
        /// World-space handle size: 15% of HandleUtility's constant-screen-size value at the box
        /// center, recomputed every repaint. It sizes the cone caps and offsets the scale handles
        /// and the toolbar.
        /// </summary>
        private static float s_size = 0.0f;
        /// <summary>
        /// Toolbar area in GUI coordinates, two icon rows high (buttons, then the size label);
        /// DrawToolbar rewrites its position, and AlignSceneCameraOnClick uses it to mask clicks.
        /// </summary>
        private static Rect s_buttonRect;

        /// <summary>
        /// Set by a left-button drag and reset on mouse-down, so releasing after a drag does not
        /// refocus the camera.
        /// </summary>
        private static bool s_isDragging;
        /// <summary>
        /// True once Remove has run since the toolbar was last closed; closing then vacuums the
        /// database once and resets it.
        /// </summary>
        private static bool s_hasRemoved;

        private static readonly float IconSize;
        private static readonly Texture CutIcon;
        private static readonly Texture CopyIcon;
        private static readonly Texture RefreshIcon;
        private static readonly Texture CloseIcon;

        private static readonly float ToolbarSize;
        private static readonly GUIStyle ToolbarLeft;
        private static readonly GUIStyle ToolbarMiddle1;
        private static readonly GUIStyle ToolbarMiddle2;
        private static readonly GUIStyle ToolbarRight;

        private static GUIStyle s_toolbarText;

        /// <summary>
        /// Constructor, initialize All the point cloud parameters and GUI
        /// </summary>
        static PointCloudTools()
        {
            var pref = DalnedexPreferences.GetDalnedexPreferences();

            s_current = null;
            Boxes = new Dictionary<int, BoxEdition>();
            s_pointCloud = null;

            //Color inside
            InsideColor = pref.ColorIn;
            //Color outside
            OutsideColor = pref.ColorOut;
            //Color handles
            HandleColor = pref.HandleColor;

            s_size = 0.0f;

            s_isDragging = false;
            s_hasRemoved = false;

            IconSize = 26.0f;
            CutIcon = AssetDatabase.LoadAssetAtPath<Texture2D>(DalnedexTools.DalnedexUIPath + "Resources\\CutIcon.png");
            CopyIcon = AssetDatabase.LoadAssetAtPath<Texture2D>(DalnedexTools.DalnedexUIPath + "Resources\\CopyIcon.png");
            RefreshIcon = AssetDatabase.LoadAssetAtPath<Texture2D>(DalnedexTools.DalnedexUIPath + "Resources\\RefreshIcon.png");
            CloseIcon = AssetDatabase.LoadAssetAtPath<Texture2D>(DalnedexTools.DalnedexUIPath + "Resources\\CloseIcon.png");

            var buttonWidth = 48.0f;
            // 4 × 48 + 5 = 197 pixels; DrawToolbar can widen the area for a long size label but
            // never narrows it below this.
            ToolbarSize = buttonWidth * 4.0f + 5.0f;
            ToolbarLeft = new GUIStyle(EditorStyles.miniButtonLeft);
            ToolbarMiddle1 = new GUIStyle(EditorStyles.miniButtonMid);
            ToolbarMiddle2 = new GUIStyle(EditorStyles.miniButtonMid);
            ToolbarRight = new GUIStyle(EditorStyles.miniButtonRight);
            s_toolbarText = null;

            ToolbarLeft.fixedHeight = IconSize;
            ToolbarLeft.fixedWidth = buttonWidth;
            ToolbarMiddle1.fixedHeight = IconSize;
            ToolbarMiddle1.fixedWidth = buttonWidth;
            ToolbarMiddle2.fixedHeight = IconSize;
            ToolbarMiddle2.fixedWidth = buttonWidth;
            ToolbarRight.fixedHeight = IconSize;
            ToolbarRight.fixedWidth = buttonWidth;

            ToolbarLeft.margin = new RectOffset(0, 4, 0, 0);
            ToolbarMiddle1.margin = new RectOffset(0, 1, 0, 0);
            ToolbarMiddle2.margin = new RectOffset(0, 1, 0, 0);
            ToolbarRight.margin = new RectOffset(0, 0, 0, 0);

            s_buttonRect = new Rect(0, 0, ToolbarSize, IconSize * 2.0f);
        }

        #region Left Panel functions
        /// <summary>
        /// Setting the built-in tool to None hides Unity's own transform gizmo, so only the box
        /// handles respond. Colors are reread here so preference edits apply on each activation.
        /// </summary>
        public static void Activate()
        {
            var pref = DalnedexPreferences.GetDalnedexPreferences();
            InsideColor = pref.ColorIn;
            OutsideColor = pref.ColorOut;

            SceneView.duringSceneGui += OnScene;
            UnityEditor.Tools.current = Tool.None;
            Selection.selectionChanged += OnSelectionChanged;
            EditorSceneManager.sceneClosing += OnSceneClosing;
            EditorSceneManager.sceneSaved += OnSceneSaved;

            if (Selection.activeGameObject != null)
                s_pointCloud = Selection.activeGameObject.GetComponent<PointCloudStreamer>();

            UpdateCurrent();
        }

        public static void Deactivate()
        {
            SceneView.duringSceneGui -= OnScene;
            UnityEditor.Tools.current = Tool.Move;

            EditorSceneManager.sceneClosing -= OnSceneClosing;
            EditorSceneManager.sceneSaved -= OnSceneSaved;
            Selection.selectionChanged -= OnSelectionChanged;

            Clear();
        }

        private static void OnSceneSaved(Scene scene)
        {
            Deactivate();
        }


        private static void OnSceneClosing(Scene scene, bool removingScene)
        {
            Deactivate();
        }

        private static void OnSelectionChanged()
        {
            // An empty selection, such as a click on empty space, reselects the edited cloud and
            // then ends the mode; any other selection resets the current box and looks the cloud
            // up again.
            if (Selection.activeGameObject == null)
            {
                if (s_pointCloud != null)
                {
                    Selection.objects = new UnityEngine.Object[] { s_pointCloud };
                    Selection.activeGameObject = s_pointCloud.gameObject;
                }
                Deactivate();
            }
            else
            {
                s_current.Clear();
                UpdateCurrent();
            }
        }
        #endregion
        #region SceneView functions

        private static void OnScene(SceneView p_sceneview)
        {
            if (s_current == null) return;

            // Example: if HandleUtility reports 2.0 at the box center, s_size is 0.3 world units.
            // It is computed first because the handles and toolbar below read it.
            s_size = HandleUtility.GetHandleSize(s_current.Position) * 0.15f;

            InitStyles();
            AlignSceneCameraOnClick();
            DrawTransformHandles();
            DrawScaleHandles(HandleColor);

            DrawCube(s_current.Position, s_current.Scale, HandleColor, 3.0f);
            

            DrawToolbar();
        }

        /// <summary>
        /// For every stored box, UpdateBox, Clear and UpdateColor run in that order; the dictionary
        /// entries remain so edits can be resumed.
        /// </summary>
        private static void Clear()
        {
            foreach (var box in Boxes.Values)
            {
                box.UpdateBox();
                box.Clear();
                box.UpdateColor();
            }

            s_current?.Clear();
            s_current = null;
            s_pointCloud = null;
        }



        #region Functions
        /// <summary>
        /// Prefers the selected object's streamer. Otherwise it scans the scene: the first result
        /// is taken, then each one whose name lacks "crop" overwrites it. So [a_crop, b, c] gives
        /// c, and [x_crop, y_crop] gives x_crop; the result is null when none exist.
        /// </summary>
        private static PointCloudStreamer FindOctopcl()
        {
            PointCloudStreamer pc = null;

            // Find in the selection
            if (Selection.activeGameObject != null)
                pc = Selection.activeGameObject.GetComponent<PointCloudStreamer>();

            // Find in the scene
            if (pc == null)
            {
                PointCloudStreamer[] pcs = UnityEngine.Object.FindObjectsOfType<PointCloudStreamer>();
                if (pcs.Length > 0)
                    pc = pcs[0];

                foreach (var p in pcs)
                {
                    if (!p.name.Contains("crop"))
                        pc = p;
                }
            }
            return pc;
        }

        /// <summary>
        /// Resolves the cloud and ends the mode with a dialog if there is none. Otherwise it reuses
        /// the box stored for that cloud's instance id, re-enabling it, or creates and registers
        /// one, then frames the scene view on it.
        /// </summary>
        private static void UpdateCurrent()
        {
            s_pointCloud = FindOctopcl();
            if (s_pointCloud == null)
            {
                EditorUtility.DisplayDialog("[Point Cloud Toolbox]", "No point cloud found in the scene.", "ok");
                Deactivate();
            }
            else
            {
                if (Boxes.ContainsKey(s_pointCloud.GetInstanceID()))
                {
                    s_current = Boxes[s_pointCloud.GetInstanceID()];
                    s_current.Enable();
                }
                else
                {
                    s_current = CreateBox();
                    Boxes.Add(s_pointCloud.GetInstanceID(), s_current);
                }

                // Keeps the view's rotation and size, so only the pivot moves to the box center.
                SceneView.lastActiveSceneView.LookAt(s_current.Position, SceneView.lastActiveSceneView.rotation, SceneView.lastActiveSceneView.size);
                s_current.UpdateColor();
                s_current.UpdateBox();
            }
        }

        private static BoxEdition CreateBox()
        {
            return new BoxEdition(s_pointCloud);
        }

        private static void InitStyles()
        {
            // Built lazily on the first repaint because GUI.skin can only be read during GUI
            // calls, not in the static constructor.
            if (s_toolbarText == null)
            {
                s_toolbarText = new GUIStyle(UnityEngine.GUI.skin.box)
                {
                    alignment = TextAnchor.MiddleCenter,
                    margin = new RectOffset(0, 0, 0, 0),
                    fixedHeight = IconSize
                };
            }
        }

        /// <summary>
        /// Focuses the scene camera on the box surface under a plain left click: Alt (scene-view
        /// orbit) is excluded, and a drag between press and release cancels it.
        /// </summary>
        private static void AlignSceneCameraOnClick()
        {
            // The rect still holds the position computed by the previous repaint's DrawToolbar,
            // which runs later in OnScene, so clicks on the toolbar never refocus the camera.
            if (s_buttonRect.Contains(Event.current.mousePosition)) return;

            if (Event.current.button == 0 && !Event.current.alt)
            {
                switch (Event.current.type)
                {
                    case EventType.MouseDown:
                        s_isDragging = false;
                        break;
                    case EventType.MouseUp:
                    // Used is accepted too, so a release that another control already consumed
                    // still counts as a click.
                    case EventType.Used:
                        if (!s_isDragging)
                        {
                            var mouseRay = HandleUtility.GUIPointToWorldRay(Event.current.mousePosition);
                            if (s_current.Raycast(mouseRay, out var hitPosition, out var hitNormal))
                            {
                                // Looks into the hit face (LookRotation of the reversed normal)
                                // and keeps the current size. It switches the view to orthographic
                                // and animates rather than jumping.
                                SceneView.lastActiveSceneView.LookAt(hitPosition, Quaternion.LookRotation(-hitNormal), SceneView.lastActiveSceneView.size, true, false);
                            }
                        }
                        break;
                    case EventType.MouseDrag:
                        s_isDragging = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Draws a debug rectangle in the plane offset p_position along p_forward from the box
        /// center, with one diagonal and a red forward ray. p_width and p_height are half-extents:
        /// a width of 1 gives a 2-unit-wide rectangle.
        /// </summary>
        private static void DrawPlane(Vector3 p_forward, Vector3 p_right, Vector3 p_up, float p_position, float p_width, float p_height)
        {
            var depth = p_forward * p_position;
            var heightAxis = p_up * p_height;
            var widthAxis = p_right * p_width;

            var center = s_current.Position + depth;

            var topRight = center + heightAxis + widthAxis;
            var bottomLeft = center - heightAxis - widthAxis;
            var bottomRight = center - heightAxis + widthAxis;
            var topLeft = center + heightAxis - widthAxis;

            Debug.DrawLine(topRight, bottomRight, Color.blue);
            Debug.DrawLine(bottomRight, bottomLeft, Color.blue);
            Debug.DrawLine(bottomLeft, topLeft, Color.blue);
            Debug.DrawLine(topLeft, topRight, Color.blue);
            Debug.DrawLine(bottomLeft, topRight, Color.blue);
            Debug.DrawRay(center, p_forward * 100f, Color.red);
        }

        /// <summary>
        /// Rotation is applied before the position handle is built, so the move arrows follow the
        /// new orientation in the same repaint. The change checks keep untouched handles from
        /// writing back.
        /// </summary>
        private static void DrawTransformHandles()
        {

            EditorGUI.BeginChangeCheck();
            var rotation = Handles.RotationHandle(s_current.Rotation, s_current.Position);
            if (EditorGUI.EndChangeCheck()) s_current.Rotation = rotation;

            EditorGUI.BeginChangeCheck();
            var position = Handles.PositionHandle(s_current.Position, s_current.Rotation);
            if (EditorGUI.EndChangeCheck()) s_current.Position = position;
        }

        /// <summary>
        /// Slides two cones placed at the center ± p_axis·p_length in opposite directions. Their
        /// midpoint becomes the new center, and their distance minus s_size becomes the new size
        /// along that axis.
        /// </summary>
        private static void ScaleHandle(Vector3 p_axis, float p_length, Func<float, Vector3> p_changeScale)
        {
            EditorGUI.BeginChangeCheck();

            var width = p_axis * p_length;
            var newTopWidth = Handles.Slider(s_current.Position + width, p_axis, s_size, Handles.ConeHandleCap, .5f);
            var newBottomWidth = Handles.Slider(s_current.Position - width, -p_axis, s_size, Handles.ConeHandleCap, .5f);

            if (EditorGUI.EndChangeCheck())
            {
                s_current.Position = (newTopWidth + newBottomWidth) / 2;
                s_current.Scale = p_changeScale(Vector3.Distance(newTopWidth, newBottomWidth) - s_size);
            }
        }

        /// <summary>
        /// Projects the box center onto the face plane and pushes it half a handle size along the
        /// plane normal, so the cone sits just off the face.
        /// </summary>
        private static Vector3 ScaleHandlePosition(Plane p_plane)
        {
            return p_plane.ClosestPointOnPlane(s_current.Position) + p_plane.normal * s_size * 0.5f;
        }

        /// <summary>
        /// Example: faces at x = ±1 (scale 2) with s_size 0.2 put the cones at ±1.1. Dragging the
        /// right cone to 1.6 gives center 0.25 and size 2.7 − 0.2 = 2.5, placing the faces at −1
        /// and 1.5. The untouched face stays put, because subtracting s_size removes both half-size
        /// offsets.
        /// </summary>
        private static void ScaleHandle2(Plane p_maxPlane, Plane p_minPlane, Func<float, Vector3> p_changeScale)
        {
            EditorGUI.BeginChangeCheck();

            var newTopWidth = Handles.Slider(ScaleHandlePosition(p_maxPlane), p_maxPlane.normal, s_size, Handles.ConeHandleCap, .5f);
            var newBottomWidth = Handles.Slider(ScaleHandlePosition(p_minPlane), p_minPlane.normal, s_size, Handles.ConeHandleCap, .5f);

            if (EditorGUI.EndChangeCheck())
            {
                s_current.Position = (newTopWidth + newBottomWidth) / 2;
                s_current.Scale = p_changeScale(Vector3.Distance(newTopWidth, newBottomWidth) - s_size);
            }
        }
        /// <summary>
        /// Each lambda copies the current scale and replaces only its own axis, so resizing one
        /// pair of faces leaves the other two sizes unchanged.
        /// </summary>
        private static void DrawScaleHandles(Color p_color)
        {
            Handles.color = p_color;

            ScaleHandle2(s_current.RightPlane, s_current.LeftPlane, p_value =>
            {
                var scale = s_current.Scale;
                scale.x = p_value;
                return scale;
            });

            ScaleHandle2(s_current.UpPlane, s_current.DownPlane, p_value =>
            {
                var scale = s_current.Scale;
                scale.y = p_value;
                return scale;
            });

            ScaleHandle2(s_current.ForwardPlane, s_current.BackwardPlane, p_value =>
            {
                var scale = s_current.Scale;
                scale.z = p_value;
                return scale;
            });
        }

        private static void DrawCube(Vector3 p_center, Vector3 p_scale, Color p_color)
        {
            Handles.color = p_color;
            Handles.DrawWireCube(p_center, p_scale);
        }

        /// <summary>
        /// The 16 points form one polyline: a loop around the −x face, a loop around the +x face,
        /// then hops that add the four remaining edges. All 12 edges are drawn, a few of them
        /// twice, after rotating the corners by the box rotation about p_center.
        /// </summary>
        private static void DrawCube(Vector3 p_center, Vector3 p_scale, Color p_color, float p_thickness)
        {
            var halfWidth = p_scale.x / 2;
            var halfHeight = p_scale.y / 2;
            var halfDepth = p_scale.z / 2;

            var points = new[]
            {
                new Vector3(-halfWidth, -halfHeight, -halfDepth),
                new Vector3(-halfWidth, -halfHeight, halfDepth),
                new Vector3(-halfWidth, halfHeight, halfDepth),
                new Vector3(-halfWidth, halfHeight, -halfDepth),
                new Vector3(-halfWidth, -halfHeight, -halfDepth),
                new Vector3(halfWidth, -halfHeight, -halfDepth),
                new Vector3(halfWidth, -halfHeight, halfDepth),
                new Vector3(halfWidth, halfHeight, halfDepth),
                new Vector3(halfWidth, halfHeight, -halfDepth),
                new Vector3(halfWidth, -halfHeight, -halfDepth),
                new Vector3(halfWidth, halfHeight, -halfDepth),
                new Vector3(-halfWidth, halfHeight, -halfDepth),
                new Vector3(-halfWidth, halfHeight, halfDepth),
                new Vector3(halfWidth, halfHeight, halfDepth),
                new Vector3(halfWidth, -halfHeight, halfDepth),
                new Vector3(-halfWidth, -halfHeight, halfDepth)
            };

            for (var i = 0; i < points.Length; i++)
            {
                points[i] = p_center + (s_current.Rotation) * points[i];
            }

            Handles.color = p_color;
            Handles.DrawAAPolyLine(p_thickness, points);
        }
        #endregion

        #region GUI Toolbar
        /// <summary>
        /// Anchors the toolbar above the box top: the world point sits at center + Up·(Scale.y +
        /// s_size)/2 and is projected to screen space.
        /// </summary>
        private static void DrawToolbar()
        {
            Handles.BeginGUI();

            var camera = SceneView.lastActiveSceneView.camera;
            var worldPosition = s_current.Position + s_current.Up * (s_current.Scale.y + s_size) * 0.5f;
            var screenPosition = camera.WorldToScreenPoint(worldPosition);
            var offset = 20.0f;
            var maxHeight = SceneView.lastActiveSceneView.camera.pixelHeight;
            // Up to two decimals, with trailing zeros dropped: scale (2.5, 1, 3.333) reads "2.5m x
            // 1m x 3.33m".
            var labelContent = $"{s_current.Scale.x:0.##}m x {s_current.Scale.y:0.##}m x {s_current.Scale.z:0.##}m";
            var size = s_toolbarText.CalcSize(new GUIContent(labelContent));
            s_buttonRect.width = Math.Max(ToolbarSize, size.x);
            // Centers the button row when the label widens the area: a 257-pixel label gives a
            // 30-pixel lead space.
            var xpos = (float)Math.Round((s_buttonRect.width - ToolbarSize) * 0.5);

            // Screen y grows upward and GUI y downward, so the value is flipped with the pixel
            // height, then raised by the rect height and 20 pixels. Example: height 600, screen y
            // 400 and rect height 52 give GUI y 128.
            s_buttonRect.position = new Vector2(screenPosition.x - s_buttonRect.width * 0.5f, maxHeight - screenPosition.y - s_buttonRect.height - offset);
            GUILayout.BeginArea(s_buttonRect);
            GUILayout.BeginHorizontal(GUILayout.Height(ToolbarLeft.fixedHeight));

            GUILayout.Space(xpos);

            if (GUILayout.Button(CutIcon, ToolbarLeft, GUILayout.ExpandHeight(true)))
                Remove();
            if (GUILayout.Button(CopyIcon, ToolbarMiddle1, GUILayout.ExpandHeight(true)))
                Crop();
            // The layout groups are closed before returning because every Begin call must be
            // matched even when the frame ends early.
            if (GUILayout.Button(CloseIcon, ToolbarRight, GUILayout.ExpandHeight(true)))
            {
                if (s_hasRemoved) CleanDatabase();
                s_hasRemoved = false;
                Deactivate();
                GUILayout.EndHorizontal();
                GUILayout.EndArea();
                Handles.EndGUI();
                return;
            }

            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();


            GUILayout.Box(labelContent, s_toolbarText, GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
            Handles.EndGUI();
        }

        private static void Crop()
        {
            if (s_current == null)
            {
                Debug.LogError("[PointCloud] Select a Point Cloud");
                return;
            }

            // The new file sits beside the cloud's database: the path loses its extension and
            // gains "_crop_", a timestamp and ".db", so crops made in different seconds get
            // distinct files.
            var database = Path.ChangeExtension(s_pointCloud.FilePath, null) + "_crop_"
                + GetTimestamp(DateTime.Now) + ".db";

            if (s_current.Crop(database))
            {
                Debug.Log($"[PointCloud] {s_pointCloud.name} successfully cropped. New database created in {database}");
            }
        }

        private static void Remove()
        {
            if (s_current == null)
            {
                Debug.LogError("[PointCloud] Select a Point Cloud");
                return;
            }

            s_hasRemoved = true;
            s_current.Remove();
        }

        private static void CleanDatabase()
        {
            if (s_current == null)
            {
                Debug.LogError("[PointCloud] Select a Point Cloud");
                return;
            }


            // The bar is fixed at 5% while Vacuum runs synchronously, and it is cleared right
            // after.
            EditorUtility.DisplayProgressBar("[Point Cloud Toolbox]", "Reorganizing point cloud database", 0.05f);
            s_current.Vacuum();
            EditorUtility.ClearProgressBar();

            return;
        }

        #endregion
        #endregion

        #region string functions
        /// <summary>
        /// Zero-padded, 24-hour and 15 characters long, so timestamps sort lexically in time order.
        /// </summary>
        private static string GetTimestamp(DateTime p_value)
        {
            return p_value.ToString("yyyyMMdd_HHmmss");
        }
        #endregion
    }
}
