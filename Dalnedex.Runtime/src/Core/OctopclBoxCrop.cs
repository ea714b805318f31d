/*
 * Crops a point cloud to the selection box and builds a new GameObject that holds the cropped copy
 * next to the source. Export moves the inherited box into the source's object space and loads it
 * into a native box handle. For each filter, octree or streamer component found, it fills a
 * matching component on the new object, and it deletes the handle after all three. ExportPath,
 * defaulted in Init from the streamer's file, is both where the streamer crop writes and what the
 * new streamer loads. Vacuum does nothing without a streamer.
 */
using System.IO;
using UnityEngine;

namespace Dalnedex.Runtime.Core {
    [ExecuteInEditMode]
    [AddComponentMenu("")]
    public class OctopclBoxCrop : OctopclBoxSelection {
        [SerializeField]
        public string ExportPath = null;

        void Awake() {
            Init();
        }

        /// <summary>
        /// Init is virtual, so Awake runs this override, and ExportPath is derived only after the
        /// base class has fitted the box.
        /// </summary>
        public override void Init() {
            base.Init();

            var streamer = GetComponent<PointCloudStreamer>();
            if (streamer != null) {
                // A path that was set beforehand is kept. Otherwise the extension is swapped, so a
                // FilePath of scan.db becomes scan_crop.db.
                if (ExportPath == null) {
                    ExportPath = streamer.FilePath;
                    var extension = Path.GetExtension(ExportPath);
                    ExportPath = ExportPath.Substring(0, ExportPath.Length - extension.Length);
                    ExportPath += "_crop.db";
                }
            }
        }

        public GameObject Export(string name) {
            // transform the bounding box into the object space
            var bbTranslation = transform.InverseTransformPoint(TransformUtils.translation(box.pos_world));
            // Multiplying by the inverse of the object's world rotation gives the box rotation
            // relative to this object, matching the translation above.
            var bbRotation = Quaternion.Inverse(transform.rotation) * TransformUtils.rotation(box.pos_world);
            // Scale comes from the box matrix alone and is folded into the corners below. For
            // example, a corner of (-1,-1,-1) with scale 2 becomes (-2,-2,-2).
            var bbScale = TransformUtils.scale(box.pos_world);

            // create box
            var box_handle = BoxSelection.create_box();
            // The arguments are passed as min corner, max corner, translation, then rotation
            // quaternion as x, y, z, w.
            BoxSelection.set_box(box_handle,
                box.origin.x * bbScale.x, box.origin.y * bbScale.y, box.origin.z * bbScale.z,
                box.top.x * bbScale.x, box.top.y * bbScale.y, box.top.z * bbScale.z,
                bbTranslation.x, bbTranslation.y, bbTranslation.z,
                bbRotation.x, bbRotation.y, bbRotation.z, bbRotation.w
                );

            var go = new GameObject(name);
            // The new object copies the source's parent and local transform, so the cropped data,
            // kept in the same object space, lines up in the scene.
            go.transform.parent = gameObject.transform.parent;
            go.transform.localPosition = gameObject.transform.localPosition;
            go.transform.localRotation = gameObject.transform.localRotation;
            go.transform.localScale = gameObject.transform.localScale;

            // crop point cloud
            var filter = GetComponent<PointCloudFilter>();
            if (filter != null) {
                var dest_filter = go.AddComponent<PointCloudFilter>();
                go.GetComponent<PointCloudSimpleAppearance>().UpdateMaterial();
                // The destination filter is initialized before crop writes into its Manager, and
                // ImportPointCloud then loads the cropped result.
                dest_filter.Initialize();
                BoxSelection.crop(dest_filter.Manager, filter.Manager, box_handle);
                dest_filter.ImportPointCloud();
            }

            // crop octree
            var tree = GetComponent<OctopclTree>();
            if (tree != null) {
                // ExportAll runs on the source tree before octree_crop reads its Manager.
                tree.ExportAll();
                var dest_tree = go.AddComponent<OctopclTree>();
                go.GetComponent<PointCloudAppearance>().UpdateMaterial();
                dest_tree.Initialize();
                BoxSelection.octree_crop(dest_tree.Manager, tree.Manager, box_handle);
                dest_tree.ImportOctree();
            }

            // crop server
            var streamer = GetComponent<PointCloudStreamer>();
            if (streamer != null) {
                // server_crop writes the cropped data to ExportPath, and the new streamer is then
                // pointed at that same file and loaded.
                BoxSelection.server_crop(ExportPath, streamer.Manager, box_handle);
                var dest_streamer = go.AddComponent<PointCloudStreamer>();
                dest_streamer.AbsoluteFilePath = ExportPath;
                dest_streamer.Reload();
                dest_streamer.LoadFile();
            }

            // deallocate box
            BoxSelection.delete_box(box_handle);


            var appearance = GetComponent<PointCloudAppearance>();
            var destAppearance = go.GetComponent<PointCloudAppearance>();
            // If either object lacks a PointCloudAppearance, go is returned with that component's
            // own settings.
            if (appearance == null || destAppearance == null) return go;
            destAppearance._splat_size = appearance._splat_size;
            destAppearance._gradientTx = appearance._gradientTx;
            destAppearance._gradientSize = appearance._gradientSize;
            destAppearance._edlMagnitude = appearance._edlMagnitude;
            destAppearance._edlRadius = appearance._edlRadius;
            destAppearance.appearance = appearance.appearance;
            destAppearance.colors = appearance.colors;
            destAppearance.postProcess = appearance.postProcess;
            return go;
        }

        public void Vacuum() {
            var streamer = GetComponent<PointCloudStreamer>();
            if (streamer == null) return;

            OctreeServer.vacuum(streamer.Manager);
        }
    }
}
