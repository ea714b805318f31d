/*
 * Crops a point cloud to an oriented box and builds a new GameObject that holds the result. The
 * constructor links the selection to the tree, and Init sets the export path. Export moves the
 * box's world pose into the source object's local space and builds a native box from it. It then
 * runs the crop that matches the source's component: a filter, an octree, or a streamer that
 * writes a database and loads it. Finally it frees the native box and copies appearance settings
 * onto the new object.
 */
using System;
using Dalnedex.Runtime.Core;
using UnityEngine;

namespace VeldaRa.Core.Tools.Box
{
	public class BoxCrop
	{
		private OctopclAbstractTree m_pcl;
		private BoxSelection m_boxSelection;

		public BoxSelection BoxSelection => m_boxSelection;

		public BoxCrop(OctopclAbstractTree p_pcl)
		{
			m_pcl = p_pcl;
			m_boxSelection = new BoxSelection(p_pcl);
			Init();
		}

		public void UpdateBox()
		{
			m_boxSelection.UpdateBox();
		}

		public void Init()
		{
			m_boxSelection.ExportPath = m_pcl.FilePath;
			// Drops the directory and extension and appends "_crop.db", so "data/scan.las" gives
			// the relative path "scan_crop.db".
			m_boxSelection.ExportPath = System.IO.Path.GetFileNameWithoutExtension(m_boxSelection.ExportPath);
			m_boxSelection.ExportPath += "_crop.db";
			m_boxSelection.Init();
		}

        public GameObject Export(string p_name)
		{
            GameObject gameObject = new GameObject(p_name);

            GameObject originalObj = BoxSelection.Pcl.gameObject;
            // InverseTransformPoint undoes the source's position, rotation and scale, which places
            // the box centre in the cloud's local space.
            Vector3 translation = originalObj.transform.InverseTransformPoint(TransformUtils.translation(m_boxSelection.Box.PosWorld));
            Quaternion quaternion = Quaternion.Inverse(originalObj.transform.rotation) * TransformUtils.rotation(m_boxSelection.Box.PosWorld);
            Vector3 scale = TransformUtils.scale(m_boxSelection.Box.PosWorld);

            IntPtr box = Dalnedex.Runtime.Core.BoxSelection.create_box();

            // Scale is applied to the Origin and Top corners here rather than passed to the native
            // call; for example, an Origin x of -0.5 with a scale x of 2 gives -1.
            Dalnedex.Runtime.Core.BoxSelection.set_box(box, m_boxSelection.Box.Origin.x * scale.x, m_boxSelection.Box.Origin.y * scale.y, m_boxSelection.Box.Origin.z * scale.z,
                       m_boxSelection.Box.Top.x * scale.x, m_boxSelection.Box.Top.y * scale.y, m_boxSelection.Box.Top.z * scale.z, translation.x, translation.y, translation.z,
                       quaternion.x, quaternion.y, quaternion.z, quaternion.w);

            // The new object copies the source's parent and local transform, so the cropped
            // points, which stay in the same local space, appear in the same place.
            gameObject.transform.parent = originalObj.transform.parent;
            gameObject.transform.localPosition = originalObj.transform.localPosition;
            gameObject.transform.localRotation = originalObj.transform.localRotation;
            gameObject.transform.localScale = originalObj.transform.localScale;


            //PCL
            var originalPcl = originalObj.GetComponent<PointCloudFilter>();
            if (originalPcl != null)
            {
	            m_boxSelection?.Appearance.UpdateMaterial();

				PointCloudFilter pointCloudFilter = gameObject.AddComponent<PointCloudFilter>();
				pointCloudFilter.Initialize();

				Dalnedex.Runtime.Core.BoxSelection.crop(pointCloudFilter.Manager, originalPcl.Manager, box);

                pointCloudFilter.ImportPointCloud();
			}

			// OCTREE
			var octopclTree = originalObj.GetComponent<OctopclTree>();
            if (octopclTree != null)
            {
                octopclTree.ExportAll();

				OctopclTree newOctree = gameObject.AddComponent<OctopclTree>();
				gameObject.GetComponent<OctopclAbstractAppearance>().UpdateMaterial();
                newOctree.Initialize();

                Dalnedex.Runtime.Core.BoxSelection.octree_crop(newOctree.Manager, octopclTree.Manager, box);

                newOctree.ImportOctree();
            }

			// STREAMER
			var pointCloudStreamer = m_boxSelection.Pcl as PointCloudStreamer;
			if (pointCloudStreamer != null)
			{
				Dalnedex.Runtime.Core.BoxSelection.server_crop(m_boxSelection.ExportPath, pointCloudStreamer.Manager, box);

				PointCloudStreamer newStreamer = gameObject.AddComponent<PointCloudStreamer>();
				newStreamer.AbsoluteFilePath = m_boxSelection.ExportPath;
				newStreamer.Reload();
				newStreamer.LoadFile();
			}
            // The box is freed only after every crop branch has used it.
            Dalnedex.Runtime.Core.BoxSelection.delete_box(box);

            PointCloudAppearance pointCloudAppearance = m_boxSelection.Appearance as PointCloudAppearance;
			PointCloudAppearance appearance = gameObject.GetComponent<PointCloudAppearance>();
			if (appearance == null) appearance = gameObject.AddComponent<PointCloudAppearance>();
			// Settings are copied only when the selection's appearance is a PointCloudAppearance.
			if (pointCloudAppearance != null && appearance != null)
			{
				appearance._splat_size = pointCloudAppearance._splat_size;
				appearance._gradientTx = pointCloudAppearance._gradientTx;
				appearance._gradientSize = pointCloudAppearance._gradientSize;
				appearance._edlMagnitude = pointCloudAppearance._edlMagnitude;
				appearance._edlRadius = pointCloudAppearance._edlRadius;
				appearance.appearance = pointCloudAppearance.appearance;
				appearance.colors = pointCloudAppearance.colors;
				appearance.postProcess = pointCloudAppearance.postProcess;
			}

			return gameObject;
        }

    }
}
