using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalnedex.Runtime.Core;
using UnityEditor;
using UnityEngine;

namespace VeldaRa.Core.Tools.Box
{
	public class BoxEdition
	{
		private BoxCrop m_boxCrop;
		private Vector3 m_position;
		private BoxRemove m_boxRemove;
		private Quaternion m_rotation;
		private Vector3 m_scale;

		public BoxEdition(PointCloudStreamer p_pointCloud)
		{
			GameObject go = p_pointCloud.gameObject;
			Transform transform = p_pointCloud.transform;

			m_boxCrop = new BoxCrop(p_pointCloud);
			m_boxRemove = new BoxRemove(p_pointCloud);

			Vector3 boxDimension = m_boxCrop.BoxSelection.Box.Top - m_boxCrop.BoxSelection.Box.Origin;

			m_position = transform.position + m_boxCrop.BoxSelection.Box.Origin + boxDimension * 0.5f;
			m_rotation = transform.rotation;

			m_scale = boxDimension * 0.25f;

			m_boxCrop.BoxSelection.Box.Origin = -Vector3.one * 0.5f;
			m_boxCrop.BoxSelection.Box.Top = Vector3.one * 0.5f;
			m_boxCrop.BoxSelection.ColorIn = PointCloudTools.InsideColor;
			m_boxCrop.BoxSelection.ColorOut = PointCloudTools.OutsideColor;

			m_boxRemove.BoxSelection.Box.Origin = -Vector3.one * 0.5f;
			m_boxRemove.BoxSelection.Box.Top = Vector3.one * 0.5f;
			m_boxRemove.BoxSelection.ColorIn = PointCloudTools.InsideColor;
			m_boxRemove.BoxSelection.ColorOut = PointCloudTools.OutsideColor;

			UpdateBox();
		}

		public Vector3 Position
		{
			get => m_position;
			set
			{
				m_position = value;
				Undo.GetCurrentGroup();
				UpdateBox();
			}
		}

		public Quaternion Rotation
		{
			get => m_rotation;
			set
			{
				m_rotation = value;
				Undo.GetCurrentGroup();
				UpdateBox();
			}
		}

		public Vector3 Scale
		{
			get => m_scale;
			set
			{
				m_scale = value;
				Undo.GetCurrentGroup();
				UpdateBox();
			}
		}

		public Vector3 Forward => m_rotation * Vector3.forward;
		public Vector3 Up => m_rotation * Vector3.up;
		public Vector3 Right => m_rotation * Vector3.right;

		public Plane RightPlane
		{
			get
			{
				Vector3 offset = Right * (Scale.x * 0.5f);
				return new Plane(Right, Position + offset);
			}
		}

		public Plane LeftPlane
		{
			get
			{
				Vector3 offset = Right * Scale.x * 0.5f;
				return new Plane(-Right, Position - offset);
			}
		}

		public Plane UpPlane
		{
			get
			{
				Vector3 offset = Up * Scale.y * 0.5f;
				return new Plane(Up, Position + offset);
			}
		}

		public Plane DownPlane
		{
			get
			{
				Vector3 offset = Up * Scale.y * 0.5f;
				return new Plane(-Up, Position - offset);
			}
		}

		public Plane ForwardPlane
		{
			get
			{
				Vector3 offset = Forward * Scale.z * 0.5f;
				return new Plane(Forward, Position + offset);
			}
		}

		public Plane BackwardPlane
		{
			get
			{
				Vector3 offset = Forward * Scale.z * 0.5f;
				return new Plane(-Forward, Position - offset);
			}
		}

		public bool Crop(string p_path)
		{
			if (!string.IsNullOrEmpty(p_path))
			{
				m_boxCrop.BoxSelection.ExportPath = p_path;
				GameObject instance = null;
				try
				{
					instance = m_boxCrop.Export(Path.GetFileNameWithoutExtension(p_path).TrimStart('.'));
				}
				catch (Exception e)
				{
					Debug.LogError(e);
					throw;
				}

				return true;
			}

			return false;
		}

		public void Remove()
		{
			m_boxRemove.Remove();
		}

		public void Vacuum()
		{
			m_boxRemove.Vacuum();
		}

		public void UpdateColor()
		{
			m_boxCrop.BoxSelection.ColorIn = PointCloudTools.InsideColor;
			m_boxCrop.BoxSelection.ColorOut = PointCloudTools.OutsideColor;

			m_boxCrop.UpdateBox();
			m_boxRemove.UpdateBox();
		}

        public void UpdateBox()
		{
			Matrix4x4 boxMatrix4X4 = Matrix4x4.identity;
			boxMatrix4X4.SetTRS(m_position, m_rotation, m_scale);
			m_boxCrop.BoxSelection.Box.PosWorld = boxMatrix4X4;
			m_boxCrop.UpdateBox();

			m_boxRemove.BoxSelection.Box.PosWorld = boxMatrix4X4;
			m_boxRemove.UpdateBox();
		}

		public bool Raycast(Ray p_ray, out Vector3 p_hit, out Vector3 p_normal)
		{
			p_hit = Vector3.zero;
			p_normal = Vector3.zero;

			Vector3 right = Right;
			Vector3 forward = Forward;
			Vector3 up = Up;
			Vector3 dimension = Scale * 0.5f;

			float distance;
			Vector3 normal;
			List<Tuple<float, Vector3>> results = new List<Tuple<float, Vector3>>();
			if (RaycastFace(p_ray, right, forward, up, dimension.x, dimension.z, dimension.y, out distance, out normal))
				results.Add(new Tuple<float, Vector3>(distance, normal));
			if (RaycastFace(p_ray, up, -forward, right, dimension.y, dimension.z, dimension.x, out distance, out normal))
				results.Add(new Tuple<float, Vector3>(distance, normal));
			if (RaycastFace(p_ray, forward, -right, up, dimension.z, dimension.x, dimension.y, out distance, out normal))
				results.Add(new Tuple<float, Vector3>(distance, normal));

			if (results.Count > 0)
			{
				Tuple<float, Vector3> first = results.OrderBy(p_tuple => p_tuple.Item1).First();
				p_hit = p_ray.GetPoint(first.Item1);
				p_normal = first.Item2;
				return true;
			}

			return false;
		}

		private bool RaycastFace(Ray p_ray, Vector3 p_forward, Vector3 p_right, Vector3 p_up, float p_position, float p_width, float p_height, out float p_distance, out Vector3 p_normal)
		{
			p_distance = float.PositiveInfinity;
			p_normal = Vector3.zero;

			Vector3 projectedForward = p_forward * p_position;

			Vector3 plane_pos;
			Plane plane;

			if (Vector3.Dot(p_ray.direction, p_forward) < 0)
			{
				plane_pos = Position + projectedForward;
				plane = new Plane(p_forward, plane_pos);
			}
			else
			{
				plane_pos = Position - projectedForward;
				plane = new Plane(-p_forward, plane_pos);
			}

			float hitDistance;
			if (plane.Raycast(p_ray, out hitDistance))
			{
				Vector3 projectedHeightVector = p_up * p_height;
				Vector3 projectedWidthVector = p_right * p_width;

				Vector3 topCorner = plane_pos + projectedHeightVector + projectedWidthVector;
				Vector3 botCorner = plane_pos - projectedHeightVector - projectedWidthVector;

				Vector3 hitPosition = p_ray.GetPoint(hitDistance);

				Vector3 vertU = hitPosition - topCorner;
				vertU.Normalize();

				Vector3 vertD = hitPosition - botCorner;
				vertD.Normalize();

				float extentX = Vector3.Dot(-p_up, vertU);
				float extentY = Vector3.Dot(-p_right, vertU);

				float extentUUp = Vector3.Dot(p_up, vertD);
				float extentUDown = Vector3.Dot(p_right, vertD);

				if (extentX > 0 && extentY > 0 && extentUUp > 0 && extentUDown > 0)
				{
					p_distance = hitDistance;
					p_normal = plane.normal;
					return true;
				}
			}

			return false;
		}

		public void Clear()
		{
			m_boxCrop.BoxSelection.Disable();
			m_boxRemove.BoxSelection.Disable();
		}

        public void Enable()
		{
            m_boxCrop.BoxSelection.Enable();
			m_boxRemove.BoxSelection.Enable();
		}
	}
}
