/*
 * Deletes the points inside the selection box from the cloud on this same object, in place. Remove
 * builds the box handle the same way the crop export does, then for each filter, octree or
 * streamer component present calls the matching native removal and reloads that component. The
 * handle is released once all three are done. Vacuum forwards the streamer's Manager to
 * OctreeServer.vacuum and does nothing without a streamer.
 */
using UnityEngine;

namespace Dalnedex.Runtime.Core {
    [ExecuteInEditMode]
    [AddComponentMenu("")]
    public class OctopclBoxRemove : OctopclBoxSelection {
        void Awake() {
            Init();
        }


        public void Remove() {
            // convert box to object space
            var bbTranslation = transform.InverseTransformPoint(TransformUtils.translation(box.pos_world));
            var bbRotation = Quaternion.Inverse(transform.rotation) * TransformUtils.rotation(box.pos_world);
            var bbScale = TransformUtils.scale(box.pos_world);

            // create box
            var box_handle = BoxSelection.create_box();
            BoxSelection.set_box(box_handle,
                box.origin.x * bbScale.x, box.origin.y * bbScale.y, box.origin.z * bbScale.z,
                box.top.x * bbScale.x, box.top.y * bbScale.y, box.top.z * bbScale.z,
                bbTranslation.x, bbTranslation.y, bbTranslation.z,
                bbRotation.x, bbRotation.y, bbRotation.z, bbRotation.w
                );

            // delete from asset
            var filter = GetComponent<PointCloudFilter>();
            if (filter != null) {
                // The filter's points are removed inside its Manager, and ImportPointCloud then
                // reloads the shown cloud from it.
                BoxSelection.remove_points(filter.Manager, box_handle);
                filter.ImportPointCloud();
            }

            var tree = GetComponent<OctopclTree>();
            if (tree != null) {
                // The octree and nodes are exported before removal. The tree is then cleared and
                // re-imported so that it shows the edited Manager.
                tree.ExportOctree();
                tree.ExportNodes();
                BoxSelection.octree_remove_points(tree.Manager, box_handle);
                tree.Clear();
                tree.ImportOctree();
            }

            var streamer = GetComponent<PointCloudStreamer>();
            if (streamer != null) {
                BoxSelection.server_remove_points(streamer.Manager, box_handle);
                // Reload followed by LoadFile makes the streamer pick up the points removed on the
                // server side.
                streamer.Reload();
                streamer.LoadFile();
            }

            // delete box        
            BoxSelection.delete_box(box_handle);
        }

        public void Vacuum() {
            var streamer = GetComponent<PointCloudStreamer>();
            if (streamer == null) return;

            OctreeServer.vacuum(streamer.Manager);
        }
    }
}
