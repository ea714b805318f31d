/*
 * Drives an oriented box over one point cloud and feeds the same box pose to two selections, one
 * for crop export and one for point removal. The constructor reads the crop selection's extent to
 * center and size the box. It then turns both selections' boxes into a unit cube, so position,
 * rotation and scale alone set the world box. Every pose setter calls UpdateBox, which builds one
 * TRS matrix and pushes it to both selections' shader uniforms. Raycast tests the faces that look
 * toward the ray and returns the nearest hit, and Clear and Enable keep the box anchored to the
 * cloud across a disable and enable.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Dalnedex.Runtime.Core;

using UnityEditor;
using UnityEngine;

namespace VeldaRa.Core.Tools.Box
{
    /// <summary>
    /// Class for matching the box selection UI and controls 
    /// </summary>
    public class BoxEdition
    {
        /// <summary>
        /// Selection used by Crop; UpdateBox always gives its box and the removal box the same
        /// matrix.
        /// </summary>
        private BoxCrop m_boxCrop;

        /// <summary>
        /// Box position relative to the cloud's GameObject, saved by Clear and applied by Enable;
        /// it is zero until the first Clear, so an earlier Enable puts the box center on the
        /// cloud's position.
        /// </summary>
        private Vector3 m_offset = Vector3.zero;
        private Vector3 m_position;

        private BoxRemove m_boxRemove;
        private Quaternion m_rotation;
        /// <summary>
        /// Full edge lengths of the box in world units, because both selection boxes are a unit
        /// cube from -0.5 to 0.5 on each axis.
        /// </summary>
        private Vector3 m_scale;

        private Vector3 m_origin;
        /// <summary>
        /// The cloud's GameObject, used as the anchor for m_offset.
        /// </summary>
        private GameObject m_gameObject;

        public BoxEdition(PointCloudStreamer p_pointCloud)
        {
            var pclObject = p_pointCloud.gameObject;
            var pclTransform = p_pointCloud.transform;

            m_boxCrop = new BoxCrop(p_pointCloud);
            m_boxRemove = new BoxRemove(p_pointCloud);
            m_gameObject = pclObject;

            // Extent of the crop selection's box, read before it is reset below; for example
            // Origin (0,0,0) and Top (4,2,8) give sizeBox (4,2,8).
            var sizeBox = m_boxCrop.BoxSelection.Box.Top - m_boxCrop.BoxSelection.Box.Origin;

            // Center of that extent placed relative to the cloud; with the example the box center
            // lands at the cloud's position plus (2,1,4).
            m_position = pclTransform.position + m_boxCrop.BoxSelection.Box.Origin + sizeBox * 0.5f;

            m_rotation = pclTransform.rotation;
            // Start at a quarter of the extent, so the example gives a box with edge lengths (1,
            // 0.5, 2) around that center.
            m_scale = sizeBox * 0.25f;

            // Both boxes become the unit cube around zero, so the matrix from UpdateBox alone
            // decides the world box and Scale equals edge length; this must come after sizeBox was
            // read.
            m_boxCrop.BoxSelection.Box.Origin = -Vector3.one * 0.5f;
            m_boxCrop.BoxSelection.Box.Top = Vector3.one * 0.5f;
            m_boxCrop.BoxSelection.ColorIn = PointCloudTools.InsideColor;
            m_boxCrop.BoxSelection.ColorOut = PointCloudTools.OutsideColor;

            m_boxRemove.BoxSelection.Box.Origin = -Vector3.one * 0.5f;
            m_boxRemove.BoxSelection.Box.Top = Vector3.one * 0.5f;
            m_boxRemove.BoxSelection.ColorIn = PointCloudTools.InsideColor;
            m_boxRemove.BoxSelection.ColorOut = PointCloudTools.OutsideColor;

            // Push the initial pose so the shader shows the box at once.
            UpdateBox();
        }

        public Vector3 Position
        {
            get => m_position;
            set
            {
                // Each setter pushes the new pose to both selections immediately.
                m_position = value;
                UpdateBox();
            }
        }

        public Quaternion Rotation
        {
            get => m_rotation;
            set
            {
                m_rotation = value;
                UpdateBox();
            }
        }

        public Vector3 Scale
        {
            get => m_scale;
            set
            {
                m_scale = value;
                UpdateBox();
            }
        }

        /// <summary>
        /// Local box axes in world space, taken from the rotation only; the face planes and Raycast
        /// build on them.
        /// </summary>
        public Vector3 Forward => m_rotation * Vector3.forward;
        public Vector3 Up => m_rotation * Vector3.up;
        public Vector3 Right => m_rotation * Vector3.right;

        /// <summary>
        /// Face planes have outward normals and lie half an edge from the center; for Position
        /// (0,0,0), Right (1,0,0) and Scale.x 4, RightPlane passes through (2,0,0) and LeftPlane
        /// through (-2,0,0) with normal (-1,0,0).
        /// </summary>
        public Plane RightPlane
        {
            get
            {
                var offset = Right * (Scale.x * 0.5f);
                return new Plane(Right, Position + offset);
            }
        }

        public Plane LeftPlane
        {
            get
            {
                var offset = Right * Scale.x * 0.5f;
                return new Plane(-Right, Position - offset);
            }
        }

        public Plane UpPlane
        {
            get
            {
                var offset = Up * Scale.y * 0.5f;
                return new Plane(Up, Position + offset);
            }
        }

        public Plane DownPlane
        {
            get
            {
                var offset = Up * Scale.y * 0.5f;
                return new Plane(-Up, Position - offset);
            }
        }

        public Plane ForwardPlane
        {
            get
            {
                var offset = Forward * Scale.z * 0.5f;
                return new Plane(Forward, Position + offset);
            }
        }

        public Plane BackwardPlane
        {
            get
            {
                var offset = Forward * Scale.z * 0.5f;
                return new Plane(-Forward, Position - offset);
            }
        }

        /// <summary>
        /// Box crop
        /// </summary>
        public bool Crop(string p_path)
        {
            // A null or empty path exports nothing and returns false.
            if (!string.IsNullOrEmpty(p_path))
            {
                m_boxCrop.BoxSelection.ExportPath = p_path;
                try
                {
                    // The export name is the file name without its extension and leading dots, so
                    // a path ending in .scan.db gives scan.
                    m_boxCrop.Export(Path.GetFileNameWithoutExtension(p_path).TrimStart('.')); // Create PCL
                }
                catch (Exception e)
                {
                    // The exception is logged and rethrown, so callers still see the failure and
                    // true is returned only when Export completes.
                    Debug.LogError(e);
                    throw;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Box removal
        /// </summary>
        public void Remove()
        {
            // Deletes the points inside the current box pose; Vacuum is the separate step that
            // follows.
            m_boxRemove.Remove();
        }

        /// <summary>
        /// Launch vacuum process to clean build mesh and nodes
        /// </summary>
        public void Vacuum()
        {
            m_boxRemove.Vacuum();
        }

        /// <summary>
        /// Update color edition
        /// </summary>
        public void UpdateColor()
        {
            // Only the crop selection's colors are reassigned before both selections push their
            // uniforms again.
            m_boxCrop.BoxSelection.ColorIn = PointCloudTools.InsideColor;
            m_boxCrop.BoxSelection.ColorOut = PointCloudTools.OutsideColor;
            m_boxCrop.UpdateBox();
            m_boxRemove.UpdateBox();
        }


        /// <summary>
        /// Update the UI
        /// </summary>
        public void UpdateBox()
        {
            var boxTRS = Matrix4x4.identity;
            // One translation, rotation and scale matrix maps the unit-cube box to the world; both
            // selections receive it before pushing uniforms, so the crop and removal previews
            // match.
            boxTRS.SetTRS(m_position, m_rotation, m_scale);
            m_boxCrop.BoxSelection.Box.PosWorld = boxTRS;
            m_boxCrop.UpdateBox();

            m_boxRemove.BoxSelection.Box.PosWorld = boxTRS;
            m_boxRemove.UpdateBox();
        }


        /// <summary>
        /// Raycast on the UI controls
        /// </summary>
        public bool Raycast(Ray p_ray, out Vector3 p_hit, out Vector3 p_normal)
        {
            // Outputs stay zero when no face is hit.
            p_hit = Vector3.zero;
            p_normal = Vector3.zero;

            var right = Right;
            var forward = Forward;
            var up = Up;
            var halfSize = Scale * 0.5f;

            float distance;
            List<Tuple<float, Vector3>> hitResults = new List<Tuple<float, Vector3>>();
            Vector3 hitNormal;
            // Each call tests one pair of opposite faces, passing the face normal axis, its half
            // extent and the two in-plane axes with their half extents; this call covers the right
            // and left faces, which span half depth along forward and half height along up.
            if (RaycastFace(p_ray, right, forward, up, halfSize.x, halfSize.z, halfSize.y, out distance,
                    out hitNormal))
            {
                hitResults.Add(new Tuple<float, Vector3>(distance, hitNormal));
            }

            // Up and down faces, spanning half depth along -forward and half width along right.
            if (RaycastFace(p_ray, up, -forward, right, halfSize.y, halfSize.z, halfSize.x, out distance,
                    out hitNormal))
            {
                hitResults.Add(new Tuple<float, Vector3>(distance, hitNormal));
            }

            // Forward and backward faces, spanning half width along -right and half height along
            // up.
            if (RaycastFace(p_ray, forward, -right, up, halfSize.z, halfSize.x, halfSize.y, out distance,
                out hitNormal))
            {
                hitResults.Add(new Tuple<float, Vector3>(distance, hitNormal));
            }

            if (hitResults.Count > 0)
            {
                // When more than one face is hit, the smallest ray distance wins, giving the face
                // nearest the ray origin.
                var firstHit = hitResults.OrderBy(p_tuple => p_tuple.Item1).First();
                p_hit = p_ray.GetPoint(firstHit.Item1);
                p_normal = firstHit.Item2;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tests the one face of a pair that looks toward the ray and reports its distance and
        /// outward normal; p_position is the half extent along p_forward, while p_width and
        /// p_height are half extents along p_right and p_up.
        /// </summary>
        private bool RaycastFace(Ray p_ray, Vector3 p_forward, Vector3 p_right, Vector3 p_up, float p_position,
            float p_width, float p_height, out float p_distance,
            out Vector3 p_normal)
        {
            p_distance = float.PositiveInfinity;
            p_normal = Vector3.zero;

            var faceOffset = p_forward * p_position;
            Vector3 facePosition;
            Plane facePlane;
            // A ray running against p_forward meets the +p_forward face first, otherwise the
            // opposite face, and only that face is tested; for example a ray along -x with
            // p_forward +x uses the face at Position plus halfSize.x on x.
            if (Vector3.Dot(p_ray.direction, p_forward) < 0f)
            {
                facePosition = Position + faceOffset;
                facePlane = new Plane(p_forward, facePosition);
            }
            else
            {
                facePosition = Position - faceOffset;
                facePlane = new Plane(-p_forward, facePosition);
            }

            float distance;
            // Plane.Raycast fails for rays parallel to the plane or hitting behind the ray origin,
            // so those cases return false.
            if (facePlane.Raycast(p_ray, out distance))
            {
                var offsetUp = p_up * p_height;
                var offsetRight = p_right * p_width;

                // Opposite corners of the face rectangle.
                var pointTopRight = facePosition + offsetUp + offsetRight;
                var pointBottomLeft = facePosition - offsetUp - offsetRight;
                var point = p_ray.GetPoint(distance);

                var planeBottomLeftToHit = point - pointTopRight;
                planeBottomLeftToHit.Normalize();

                var planeTopRightToHit = point - pointBottomLeft;
                planeTopRightToHit.Normalize();

                // The hit is inside when it lies below and left of the top-right corner and above
                // and right of the bottom-left one; the strict comparisons reject points on the
                // edges. With both half sizes 1, a hit 1.5 along p_right gives point minus
                // pointTopRight a +0.5 p_right part, so the dot with -p_right is negative and the
                // face is missed.
                if (Vector3.Dot(-p_up, planeBottomLeftToHit) > 0f &&
                    Vector3.Dot(-p_right, planeBottomLeftToHit) > 0f &&
                    Vector3.Dot(p_up, planeTopRightToHit) > 0f && Vector3.Dot(p_right, planeTopRightToHit) > 0f)
                {
                    p_distance = distance;
                    p_normal = facePlane.normal;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Disable the box ( OCTOPCL_BOX_SELECTION )
        /// Saved the offset with the anchored pcl
        /// </summary>
        public void Clear()
        {
            // Store where the box sits relative to the cloud so Enable can follow the cloud if it
            // moved; a box at (5,0,0) and a cloud at (1,0,0) give an offset of (4,0,0).
            m_offset = m_position - m_gameObject.transform.position;

            m_boxCrop.BoxSelection.Disable();
            m_boxRemove.BoxSelection.Disable();
        }

        /// <summary>
        /// Enable the box ( OCTOPCL_BOX_SELECTION ) required for Remove and Crop
        /// Restore the new position with previous offset and the position of the anchored pcl  
        /// </summary>
        public void Enable()
        {
            // With that offset and the cloud moved to (3,0,0), the box returns to (7,0,0), and
            // both selections take the new matrix at once.
            m_position = m_gameObject.transform.position + m_offset;

            m_boxCrop.BoxSelection.Enable();
            m_boxRemove.BoxSelection.Enable();
            UpdateBox();
        }
    
    }
}
