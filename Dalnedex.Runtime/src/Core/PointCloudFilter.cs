/*
 * In-core point cloud: Initialize creates a native point-cloud manager, LoadFile reads the whole file
 * into it through a plain importer, and ImportPointCloud builds one point mesh from it, drawn with the
 * PointCloudSimpleAppearance material. The box tools crop or remove points on the same manager.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace Dalnedex.Runtime.Core
{
  [ExecuteInEditMode]
  [RequireComponent(typeof(PointCloudSimpleAppearance))]
  [RequireComponent(typeof(MeshFilter))]
  [RequireComponent(typeof(MeshRenderer))]
  public class PointCloudFilter : OctopclAbstractTree
  {
    [DllImport("octopcl", EntryPoint = "octopcl_create_pointcloud")]
    private static extern IntPtr create_pointcloud();
    [DllImport("octopcl", EntryPoint = "octopcl_delete_pointcloud")]
    private static extern void delete_pointcloud(IntPtr manager);
    [DllImport("octopcl", EntryPoint = "octopcl_pointcloud_get_size")]
    private static extern ulong get_size(IntPtr manager);
    [DllImport("octopcl", EntryPoint = "octopcl_pointcloud_get_points")]
    private static extern void get_points(IntPtr manager, IntPtr dst);
    [DllImport("octopcl", EntryPoint = "octopcl_pointcloud_get_RGBA32")]
    private static extern void get_RGBA32(IntPtr manager, IntPtr dst);

    /// <summary>
    /// Replaces any previous manager with an empty one.
    /// </summary>
    public bool Initialize()
    {
      DestroyManager();
      manager = create_pointcloud();
      return manager != IntPtr.Zero;
    }

    public bool LoadFile()
    {
      if (manager == IntPtr.Zero || String.IsNullOrEmpty(FilePath) || !Importer.IsValidExtension(FilePath))
        return false;

      IntPtr l_importer = Importer.Create();
      Importer.ImportFilePath(l_importer, manager, FilePath);
      Importer.Delete(l_importer);
      return true;
    }

    /// <summary>
    /// Rebuilds the mesh from the manager's points and colours, one index per point.
    /// </summary>
    public void ImportPointCloud()
    {
      if (manager == IntPtr.Zero) return;

      pointCount = get_size(manager);
      Vector3[] l_points = new Vector3[pointCount];
      Color32[] l_colors = new Color32[pointCount];
      GCHandle l_pointsHandle = GCHandle.Alloc(l_points, GCHandleType.Pinned);
      get_points(manager, l_pointsHandle.AddrOfPinnedObject());
      l_pointsHandle.Free();
      GCHandle l_colorsHandle = GCHandle.Alloc(l_colors, GCHandleType.Pinned);
      get_RGBA32(manager, l_colorsHandle.AddrOfPinnedObject());
      l_colorsHandle.Free();

      Mesh l_mesh = new Mesh();
      if (pointCount >= UInt16.MaxValue - 1)
        l_mesh.indexFormat = IndexFormat.UInt32;
      l_mesh.vertices = l_points;
      l_mesh.colors32 = l_colors;
      l_mesh.SetIndices(Enumerable.Range(0, (int)pointCount).ToArray(), MeshTopology.Points, 0);
      l_mesh.RecalculateBounds();

      GetComponent<MeshFilter>().sharedMesh = l_mesh;
      GetComponent<MeshRenderer>().sharedMaterial = GetComponent<PointCloudSimpleAppearance>().Material;
    }

    /// <summary>
    /// Bounds of the imported points in the object's space; empty before ImportPointCloud.
    /// </summary>
    public Bounds bounds()
    {
      Mesh l_mesh = GetComponent<MeshFilter>().sharedMesh;
      return l_mesh != null ? l_mesh.bounds : new Bounds();
    }

    private void DestroyManager()
    {
      if (manager != IntPtr.Zero)
        delete_pointcloud(manager);
      manager = IntPtr.Zero;
    }

    private void OnDestroy()
    {
      DestroyManager();
    }
  }
}
