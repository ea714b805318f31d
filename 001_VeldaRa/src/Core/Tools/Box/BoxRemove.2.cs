using Dalnedex.Runtime.Core;
using UnityEngine;

namespace VeldaRa.Core.Tools.Box
{
	public class BoxRemove
	{
		private BoxSelection m_boxSelection;
		public BoxSelection BoxSelection => m_boxSelection;

		public BoxRemove(OctopclAbstractTree p_pcl)
		{
			m_boxSelection = new BoxSelection(p_pcl);
			Init();
		}

		public void UpdateBox()
		{
			m_boxSelection.UpdateBox();
		}

		private void Init()
		{
			m_boxSelection.Init();
		}

		public void Remove()
		{
            GameObject originalObj = BoxSelection.Pcl.gameObject;
            Vector3 translation = originalObj.transform.InverseTransformPoint(TransformUtils.translation(m_boxSelection.Box.PosWorld));
            Quaternion quaternion = Quaternion.Inverse(originalObj.transform.rotation) * TransformUtils.rotation(m_boxSelection.Box.PosWorld);
            Vector3 scale = TransformUtils.scale(m_boxSelection.Box.PosWorld);

            System.IntPtr box = Dalnedex.Runtime.Core.BoxSelection.create_box();

            Dalnedex.Runtime.Core.BoxSelection.set_box(box, m_boxSelection.Box.Origin.x * scale.x, m_boxSelection.Box.Origin.y * scale.y, m_boxSelection.Box.Origin.z * scale.z,
                       m_boxSelection.Box.Top.x * scale.x, m_boxSelection.Box.Top.y * scale.y, m_boxSelection.Box.Top.z * scale.z, translation.x, translation.y, translation.z,
                       quaternion.x, quaternion.y, quaternion.z, quaternion.w);

            //PCL
            var originalPcl = originalObj.GetComponent<PointCloudFilter>();
            if (originalPcl != null)
            {
                Dalnedex.Runtime.Core.BoxSelection.remove_points(originalPcl.Manager, box);
                originalPcl.ImportPointCloud();
			}

			// OCTREE
			var octopclTree = originalObj.GetComponent<OctopclTree>();
            if (octopclTree != null)
            {
                octopclTree.ExportOctree();
                octopclTree.ExportNodes();

                Dalnedex.Runtime.Core.BoxSelection.octree_remove_points(octopclTree.Manager, box);

                octopclTree.Clear();
                octopclTree.ImportOctree();
            }

			// STREAMER
			var pointCloudStreamer = m_boxSelection.Pcl as PointCloudStreamer;
			if (pointCloudStreamer != null)
			{
				Dalnedex.Runtime.Core.BoxSelection.server_remove_points(BoxSelection.Pcl.Manager, box);

                pointCloudStreamer.Initialize();
				pointCloudStreamer.LoadFile();
			}
            Dalnedex.Runtime.Core.BoxSelection.delete_box(box);
        }

        public void Vacuum()
        {
            OctreeServer.vacuum(m_boxSelection.Pcl.Manager);
        }
    }
}
