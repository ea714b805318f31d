/*
 * Spawns a cutting plane as a child and each frame publishes its plane equation as a global shader
 * vector; a global flag turns cutting on while enabled and off when disabled or destroyed.
 */
namespace Dalnedex.Runtime.Core
{
	using UnityEngine;

	[ExecuteInEditMode]
	public class PointCloudCrossSection : MonoBehaviour
	{
		private static readonly int CuttingOn = Shader.PropertyToID("_cuttingOn");
		private static readonly int PlaneEquation = Shader.PropertyToID("_planeEquation");

		private GameObject m_plane;

		void Awake()
		{	
			m_plane = Instantiate(Resources.Load("CuttingPlane"), transform, true) as GameObject;
			m_plane.transform.localPosition = Vector3.zero;	
			// Turning 180 degrees about z makes the plane's up axis point opposite the parent's
			// up.
			m_plane.transform.localEulerAngles = new Vector3(0f, 0f, -180f);
			Shader.SetGlobalInt(CuttingOn, 1);
		}

		void OnEnable()
		{
			Shader.SetGlobalInt(CuttingOn, 1);
		}

		void OnDisable()
		{
			Shader.SetGlobalInt(CuttingOn, 0);
		}

		private void Update()
		{
			var equation = GetPlaneEquation();
			Shader.SetGlobalVector(PlaneEquation, equation);
		}

		private Vector4 GetPlaneEquation()
		{
			Vector3 normal = m_plane.transform.up;
			// Holds the normal n and d = n·p, so points x on the plane satisfy n·x = d; a plane at
			// height 2 facing up gives (0, 1, 0, 2).
			return new Vector4(
				normal.x, normal.y, normal.z,
				Vector3.Dot(normal, m_plane.transform.position));
		}

		public void Disable()
		{
			Destroy(m_plane);
			enabled = false;
		}

		void OnDestroy()
		{
			Shader.SetGlobalInt(CuttingOn, 0);

			// cleanup
			DestroyImmediate(m_plane);
		}
	}
}
