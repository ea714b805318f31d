/*
 * Holds an editable selection box and sends it to the point cloud material every frame. Init
 * resets the box to the cube from -1 to 1, then InitBounds fits it to the data component found;
 * when several are present, the streamer beats the tree, which beats the filter. OnEnable and
 * OnDisable switch the OCTOPCL_BOX_SELECTION shader keyword, and Update pushes corners, world
 * matrix and colours. Subclasses read the box to crop or remove points.
 */
using UnityEngine;

namespace Dalnedex.Runtime.Core {
    [ExecuteInEditMode]
    [AddComponentMenu("")]
    public class OctopclBoxSelection : MonoBehaviour {
        /// <summary>
        /// origin and top are the min and max corners in the cloud's units, and pos_world places,
        /// rotates and scales them.
        /// </summary>
        public struct Box {
            public Vector3 origin;
            public Vector3 top;
            public Matrix4x4 pos_world;
        }

        [HideInInspector]
        public Box box;

        [SerializeField]
        public Color colorIn = new Color(1, 1, 1, 1);

        [SerializeField]
        public Color colorOut = new Color(1, 1, 1, 1);

        /// <summary>
        /// This is set in Init and used without a null check by OnEnable, OnDisable and UpdateBox,
        /// so an OctopclAbstractAppearance must be on the object.
        /// </summary>
        OctopclAbstractAppearance appearance;

        void Awake() {
            Init();
        }

        void OnEnable() {
            appearance.Material.EnableKeyword("OCTOPCL_BOX_SELECTION");
        }

        void OnDisable() {
            appearance.Material.DisableKeyword("OCTOPCL_BOX_SELECTION");
        }

        public virtual void Init() {
            box.origin = new Vector3(-1.0f, -1.0f, -1.0f);
            box.top = new Vector3(1.0f, 1.0f, 1.0f);
            box.pos_world = Matrix4x4.identity;

            appearance = GetComponent<OctopclAbstractAppearance>();

            InitBounds();
        }

        /// <summary>
        /// Each block overwrites the box, so the last component present decides its bounds, and
        /// pos_world is reset to identity each time.
        /// </summary>
        void InitBounds() {
            var filter = GetComponent<PointCloudFilter>();
            if (filter != null) {
                box.origin = filter.bounds().min;
                box.top = filter.bounds().max;
                box.pos_world = Matrix4x4.identity;
            }

            var tree = GetComponent<OctopclTree>();
            if (tree != null) {
                box.origin = tree.origin;
                box.top = tree.top;
                box.pos_world = Matrix4x4.identity;
            }

            var streamer = GetComponent<PointCloudStreamer>();
            if (streamer != null) {
                box.origin = streamer.origin;
                box.top = streamer.top;
                box.pos_world = Matrix4x4.identity;
            }
        }

        public void UpdateBox() {
            appearance.Material.SetVector("_BoxOrigin", box.origin);
            appearance.Material.SetVector("_BoxTop", box.top);
            appearance.Material.SetMatrix("_BoxWorld", box.pos_world);
            appearance.Material.SetColor("_selectionColorIn", colorIn);
            appearance.Material.SetColor("_selectionColorOut", colorOut);
        }

        void Update() {
            UpdateBox();
        }
    }
}
