/*
 * Removes the points of a cloud that fall inside the selection box, and compacts the stored data
 * afterwards. The BoxSelection made in the constructor holds the box and drives its shader
 * preview. Remove converts the box's world matrix into the cloud's local space, builds a native
 * box handle from it, asks the cloud's manager to remove the points inside, then rebuilds or
 * reloads the cloud. Vacuum is a separate later call on the same manager.
 */
using JetBrains.Annotations;
using Dalnedex.Runtime.Core;

using UnityEngine;


namespace VeldaRa.Core.Tools.Box
{
    public class BoxRemove
    {
        /// <summary>
        /// The box selection self and all his methods
        /// </summary>
        [CanBeNull] private BoxSelection m_boxSelection;

        /// <summary>
        /// Accessor of the box remove member 
        /// </summary>
        public BoxSelection BoxSelection
        {
            get => m_boxSelection;
        }

        /// <summary>
        /// Constructor
        /// Instantiate the box remove 
        /// Create the box shader material
        /// </summary>
        public BoxRemove(OctopclAbstractTree p_pcl)
        {
            m_boxSelection = new BoxSelection(p_pcl);
            // Init binds the cloud's appearance material and sets the box bounds, so UpdateBox can
            // run afterwards.
            Init();
        }

        /// <summary>
        /// Update the shader material uniform 
        /// </summary>
        public void UpdateBox()
        {
            m_boxSelection.UpdateBox();
        }

        /// <summary>
        /// Create new box material
        /// Bind the options for the box 
        /// </summary>
        private void Init()
        {
            m_boxSelection.Init();
        }

        /// <summary>
        /// This method create a box in the .NET core and pass the max and min corners to contain the boundaries calculated
        /// Define the matrix 4x4 for the box's parameters
        /// Call the C++ method to create a new box
        /// Convert the hash table in an array and pass this array to the remove method of the box selection to effectively
        /// remove the points in the box 
        /// </summary>
        public void Remove()
        {
            GameObject pointCloudGameObject = this.BoxSelection.Pcl.gameObject;

            // Box pose in the cloud's local space: the box's world matrix followed by the cloud's
            // inverse transform.
            var matrix = pointCloudGameObject.transform.worldToLocalMatrix * this.m_boxSelection.Box.PosWorld;

            var translation = TransformUtils.translation(matrix);
            var rotation = TransformUtils.rotation(matrix);
            var scale = TransformUtils.scale(matrix);

            var selection = Dalnedex.Runtime.Core.BoxSelection.create_box();
            // The native box gets scaled corners plus a translation and rotation, with no scale of
            // its own, so the scale taken from the matrix is folded into Origin and Top; unit
            // corners of ±0.5 with scale (4,2,8) become (-2,-1,-4) and (2,1,4).
            Dalnedex.Runtime.Core.BoxSelection.set_box(selection, m_boxSelection.Box.Origin.x * scale.x,
                m_boxSelection.Box.Origin.y * scale.y,
                m_boxSelection.Box.Origin.z * scale.z, m_boxSelection.Box.Top.x * scale.x,
                m_boxSelection.Box.Top.y * scale.y, m_boxSelection.Box.Top.z * scale.z,
                translation.x, translation.y, translation.z, rotation.x, rotation.y, rotation.z, rotation.w);

            // Points are removed from an in-core filter or tree, or from a streamer's database,
            // then the cloud is rebuilt from what is left.
            if (this.m_boxSelection.Pcl is PointCloudFilter pointCloudFilter)
            {
                Dalnedex.Runtime.Core.BoxSelection.remove_points(pointCloudFilter.Manager, selection);
                pointCloudFilter.ImportPointCloud();
            }

            if (this.m_boxSelection.Pcl is OctopclTree octopclTree)
            {
                octopclTree.ExportOctree();
                octopclTree.ExportNodes();
                Dalnedex.Runtime.Core.BoxSelection.octree_remove_points(octopclTree.Manager, selection);
                octopclTree.Clear();
                octopclTree.ImportOctree();
            }

            if (this.m_boxSelection.Pcl is PointCloudStreamer pointCloudStreamer)
            {
                Dalnedex.Runtime.Core.BoxSelection.server_remove_points(this.m_boxSelection.Pcl.Manager, selection);
                // Reload then LoadFile, so the streamer shows the edited data.
                pointCloudStreamer.Reload();
                pointCloudStreamer.LoadFile();
            }

            // The native handle is released on every path that reaches this line.
            Dalnedex.Runtime.Core.BoxSelection.delete_box(selection);
        }

        /// <summary>
        /// Clean the points removed from the GPU and realtime the mesh this update is launched by the remove method
        /// the vacuum depend on the remove method 
        /// </summary>
        public void Vacuum()
        {
            // We use the build server to find nodes that need to update their build mesh
            OctreeServer.vacuum(this.m_boxSelection.Pcl.Manager);
        }
    }
}
