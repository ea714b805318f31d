/*
 * Streams an octree point database into pooled mesh objects, re-running its selection on every
 * render. Reload creates the native manager, the object pool and the shader buffers. LoadFile then
 * imports the file and reads the octree bounds, and Initialize caps the point budget, in that
 * order. Each OnRenderObject passes the camera pose to the manager and despawns recycled nodes. It
 * then builds meshes for newly visible nodes, toggles existing ones, and uploads the visible
 * hierarchy to the material. The manager handle and the node-to-pool map are shared state. Clear
 * and DestroyManager must both run before they are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Serialization;
using Vector3 = UnityEngine.Vector3;

using System.IO;
using UnityEngine.Assertions;
using Debug = UnityEngine.Debug;


namespace Dalnedex.Runtime.Core
{
  [ExecuteInEditMode]
  [RequireComponent(typeof(PointCloudAppearance))]
  [RequireComponent(typeof(PointCloudFields))]
  public class PointCloudStreamer : OctopclAbstractTree
  {
    /// <summary>
    /// Shader property IDs are looked up once and reused on every frame.
    /// </summary>
    private static readonly int Orthographic = Shader.PropertyToID("_orthographic");
    private static readonly int Buffer = Shader.PropertyToID("_Buffer");
    private static readonly int Extend = Shader.PropertyToID("_Extend");

    /// <summary>
    /// This is the number of points requested from build_visibility each frame. Initialize lowers it
    /// to at most pointCount and the hardware budget.
    /// </summary>
    [SerializeField] [FormerlySerializedAs("pointBudget")]
    private ulong m_pointBudget = 0;

    [SerializeField] private Camera m_camera = null;
    /// <summary>
    /// When true, m_camera is used in place of the camera from viewCamera.
    /// </summary>
    [SerializeField] private bool m_forceCamera = false;
    /// <summary>
    /// UpdateRenderer overwrites this every frame with 1.5 times the point budget, so a value set
    /// in the Inspector does not last.
    /// </summary>
    public ulong pointBudgetMem = 10000000;
    public float minProjectedSize = 80;
    public int downstreamChunk = 5;
    private ICameraReference viewCamera = null;
    private ComputeBuffer m_octreeComputeBuffer;
    private float[] m_octreeBuffer;
    private PointCloudAppearance m_appearance;
    private OctopclPool m_pcPool = null;

    /// <summary>
    /// Maps an octree node key to one pool id per point cloud in that node. If a key is present,
    /// meshes for that node already exist and are not rebuilt.
    /// </summary>
    private readonly Dictionary<ulong, int[]>
      m_pcKeyToPoolid = new Dictionary<ulong, int[]>();
    /// <summary>
    /// This is the node capacity of the compute buffer and of m_octreeBuffer. UpdateShader grows it
    /// and nothing shrinks it.
    /// </summary>
    private int m_maxNodes = 1000;

    public Material ActiveMaterial => GetComponent<PointCloudAppearance>().Material;

    public ulong PointBudget { get => m_pointBudget; set => m_pointBudget = value; }
    /// <summary>
    /// Application.dataPath and FilePath are joined with no separator added between them.
    /// </summary>
    public string FilePathAbs => (Application.dataPath + FilePath);
    public Camera ViewCamera => viewCamera?.Current;

    /// <summary>
    /// m_appearance is assigned in Awake, which Unity runs before OnEnable.
    /// </summary>
    public void OnEnable()
    {
      viewCamera = CameraReferenceFactory.Get();
      m_appearance.Material.DisableKeyword("OCTOPCL_BOX_SELECTION");
      m_appearance.UpdateMaterial();
    }

    private IntPtr CreateManager() => OctreeServer.create_manager();

    /// <summary>
    /// Zeroing the handle makes ValidManager false afterwards, so a second call does nothing.
    /// </summary>
    private void DestroyManager()
    {
      if (ValidManager())
      {
        OctreeServer.delete_manager(Manager);
        manager = IntPtr.Zero;
      }
    }

    private bool ValidManager() => manager != IntPtr.Zero;

    /// <summary>
    /// Only the pool and the key map are released. The native manager is left to DestroyManager.
    /// </summary>
    private void Clear()
    {
      if (m_pcPool != null)
        m_pcPool.Dispose();

      m_pcPool = null;
      m_pcKeyToPoolid.Clear();
    }

    /// <summary>
    /// A missing file clears the stored paths and the point count. An unsupported extension
    /// destroys this whole GameObject.
    /// </summary>
    private bool IsValidPointCloud()
    {
      if (String.IsNullOrEmpty(FilePath))
        return false;
      else if (!File.Exists(FilePath))
      {
        Debug.LogWarning(
          "Point cloud file '" + FilePath + "' not found. " +
          "Please retarget gameObject " + name + ".");
        // When a project is moved between 2 different machines it can lead to the 
        // point cloud file being recognized as invalid if the machines have different local path
        // Thus we clear the associated AbsoluteFilePath
        AbsoluteFilePath = null;
        pointCount = 0;
        return false;
      }

      else if (!DBImporter.IsValidExtension(FilePath))
      {
        DestroyImmediate(gameObject);
        Debug.LogWarning(FilePath + ": Unsupported file extension. GameObject has been destroyed");
        return false;
      }

      // Avoid file duplicates in scene
      var all_objects = FindObjectsOfType<PointCloudStreamer>();
      foreach (PointCloudStreamer pcs in all_objects)
      {
        if (pcs.name != name)
          if (pcs.FilePath == FilePath)
          {
            Debug.LogWarning("Point cloud file " + FilePath +
                           " is already loaded in scene and might cause crashes. Consider deleting one of the two instances.");
            return false;
          }
      }

      return true;
    }

    /// <summary>
    /// The old pool and manager are torn down before a new manager is created, so node keys never
    /// outlive their manager. The file is not loaded here, so callers follow this with LoadFile.
    /// </summary>
    public bool Reload()
    {
      if (!IsValidPointCloud()) return false;

      Clear();
      DestroyManager();
      manager = CreateManager();

      if (!ValidManager()) // Important since we Reload (that sets a new manager) in the Editor
      {
        return false;
      }

      m_pcPool = new OctopclPool(200, 10000, ActiveMaterial);
      if (m_octreeComputeBuffer != null) m_octreeComputeBuffer.Dispose();
      // The stride is 8 bytes, two 4-byte values per node, which matches the two floats per node
      // in m_octreeBuffer.
      m_octreeComputeBuffer = new ComputeBuffer(m_maxNodes, 4 + 4, ComputeBufferType.Default);
      m_octreeComputeBuffer.SetCounterValue(0);
      m_octreeBuffer = new float[2 * m_maxNodes];
      return true;
    }

    // Replacement of Start suited to the Editor (since Start is not called at loading in Editor)
    public void Initialize()
    {
      // Example: pointCount is 5,000,000, the hardware budget is 256,000,000 and m_pointBudget is
      // 10,000,000. The limit is 5,000,000 and so is the budget. The budget can only go down here.
      ulong point_budget_limit = Math.Min(pointCount, HardwareDependentPointBudget.Budget);

      m_pointBudget = Math.Min(m_pointBudget, point_budget_limit);
    }

    /// <summary>
    /// Runs LoadFile and drops its result.
    /// </summary>
    public void LoadDB()
    {
      LoadFile();
    }

    /// <summary>
    /// Each of these field queries returns false while no manager exists.
    /// </summary>
    public bool HasDistanceField()
    {
      if (manager == IntPtr.Zero)
        return false;

      return OctreeServer.has_distance_field(manager);
    }

    public bool HasAmbientField()
    {
      if (manager == IntPtr.Zero)
        return false;

      return OctreeServer.has_ambient_field(manager);
    }

    public bool HasNormalField()
    {
      if (manager == IntPtr.Zero)
        return false;

      return OctreeServer.has_normal_field(manager);
    }

    /// <summary>
    /// This needs the manager from Reload. Fields found in the data are marked available, and no
    /// field is ever marked unavailable here.
    /// </summary>
    public bool LoadFile()
    {
      if (!IsValidPointCloud())
        return false;
      else if (!ValidManager())
        return false;

      DBImporter.Import(Manager, FilePath);

      octree_origin = Vector3.zero;
      // The native call writes each component straight into octree_origin through ref.
      OctreeServer.origin(Manager, ref octree_origin.x, ref octree_origin.y, ref octree_origin.z);

      octree_top = Vector3.zero;
      OctreeServer.top(Manager, ref octree_top.x, ref octree_top.y, ref octree_top.z);

      octree_extend = OctreeServer.extend(Manager);
      pointCount = OctreeServer.get_size(Manager);

      PointCloudFields pcFields = GetComponent<PointCloudFields>();
      if (pcFields)
      {
        if (HasDistanceField())
        {
          pcFields.SetFieldAvailable(Field.Distance, true);
        }

        if (HasAmbientField())
        {
          pcFields.SetFieldAvailable(Field.Ambient, true);
        }

        if(HasNormalField())
        {
          pcFields.SetFieldAvailable(Field.Normal, true);
        }
      }

      return true;
    }

    /// <summary>
    /// Moves the object so the midpoint of the cloud's bounds lands at the world origin. Example:
    /// origin (0,0,0) and top (10,4,2) give position (-5,-2,-1). It assumes a valid manager.
    /// </summary>
    public void CenterOrigin()
    {
      float ox = 0, oy = 0, oz = 0;
      float tx = 0, ty = 0, tz = 0;
      OctreeServer.pc_origin(Manager, ref ox, ref oy, ref oz);
      OctreeServer.pc_top(Manager, ref tx, ref ty, ref tz);
      Vector3 local_origin = new Vector3(ox, oy, oz);
      Vector3 local_top = new Vector3(tx, ty, tz);
      Vector3 translation_vect = (local_origin + local_top) / 2;
      gameObject.transform.position = -translation_vect;

      PointCloudAppearance appearance = gameObject.GetComponent<PointCloudAppearance>();
      appearance.UpdateMaterial();
    }

    /// <summary>
    /// Lifts or lowers the object so the cloud's lowest y sits at zero, keeping x and z. Example:
    /// an origin y of 3 gives a position y of -3.
    /// </summary>
    public void AlignFloor()
    {
      float ox = 0, oy = 0, oz = 0;
      OctreeServer.pc_origin(Manager, ref ox, ref oy, ref oz);
      Vector3 local_origin = new Vector3(ox, oy, oz);
      gameObject.transform.position = new Vector3(gameObject.transform.position.x, -local_origin.y, gameObject.transform.position.z);

      PointCloudAppearance appearance = gameObject.GetComponent<PointCloudAppearance>();
      appearance.UpdateMaterial();
    }

    /// <summary>
    /// Arrays are pinned so native code can write directly into them. Each handle is freed as soon
    /// as its call returns. The pooled mesh is cleared first, so nothing from a previous node
    /// remains.
    /// </summary>
    private void BuildPointCloudMesh(ref GameObject go, ulong key, int id)
    {
      if (!ValidManager()) return;

      Mesh mesh = go.GetComponent<MeshFilter>().sharedMesh;
      mesh.Clear();

      uint pc_size = OctreeServer.get_pc_size(Manager, key, id);
      // A mesh's default 16-bit indices cannot address this many points, so 32-bit indices are
      // used from 65,534 points up.
      if (pc_size >= UInt16.MaxValue - 1)
        mesh.indexFormat = IndexFormat.UInt32;

      Vector3[] positions = new Vector3[pc_size];
      GCHandle positions_handle = GCHandle.Alloc(positions, GCHandleType.Pinned);
      OctreeServer.get_pc_point(Manager, key, id, positions_handle.AddrOfPinnedObject());

      positions_handle.Free();

      mesh.vertices = positions;

      if (OctreeServer.has_normal_field(Manager))
      {
        Vector3[] normals = new Vector3[pc_size];
        GCHandle normals_handle = GCHandle.Alloc(normals, GCHandleType.Pinned);
        OctreeServer.get_pc_normal(Manager, key, id, normals_handle.AddrOfPinnedObject());
        normals_handle.Free();
        mesh.normals = normals;
      }

      PointCloudFields pcFields = GetComponent<PointCloudFields>();

      Color32[] colors = new Color32[pc_size];
      GCHandle colors_handle =
        GCHandle.Alloc(colors, GCHandleType.Pinned);

      switch (pcFields.Field)
      {
        case Field.None:
          OctreeServer.get_pc_RGBA32(Manager, key, id, colors_handle.AddrOfPinnedObject()); break;
        case Field.Distance:
          OctreeServer.get_pc_distanceRGBA32(Manager, key, id, (int)COLORMAP.GRADIENT, pcFields.MinDistance, pcFields.MaxDistance, colors_handle.AddrOfPinnedObject()); break;
        case Field.Ambient: OctreeServer.get_pc_ambientRGBA32(Manager, key, id, colors_handle.AddrOfPinnedObject()); break;
        case Field.Scalar: OctreeServer.get_pc_scalarRGBA32(Manager, key, id, pcFields.MinScalar, pcFields.MaxScalar, colors_handle.AddrOfPinnedObject()); break;
      }

      colors_handle.Free();

      // For distance and scalar colouring, the red channel is read as the gradient position, and
      // alpha is forced to 255. Example: r = 51 evaluates the gradient at 0.2.
      if (pcFields.Field == Field.Distance || pcFields.Field == Field.Scalar)
      {
        Gradient l_gradient = GetComponent<PointCloudFields>().ColorGradient;
        Color32[] color_gradient = colors.Select(p_color =>
        {
          Color pc_col = l_gradient.Evaluate(p_color.r / 255.0f);
          return new Color32((byte)(pc_col.r * 255), (byte)(pc_col.g * 255), (byte)(pc_col.b * 255), 255);
        }).ToArray();
        mesh.colors32 = color_gradient;
      }
      else
      {
        mesh.colors32 = colors;
      }

      // Each point gets its own index, 0 to n-1, drawn with point topology.
      int[] indices = Enumerable.Range(0, (int)pc_size).ToArray();
      mesh.SetIndices(indices, MeshTopology.Points, 0);

      float[] bounds_pos = new float[4];
      GCHandle bounds_handle = GCHandle.Alloc(bounds_pos, GCHandleType.Pinned);
      OctreeServer.get_aabb(Manager, key, bounds_handle.AddrOfPinnedObject());
      bounds_handle.Free();
      // The native box gives a centre (x, y, z) and one size used on all three axes, so the bounds
      // are a cube.
      mesh.bounds = new Bounds(new Vector3(bounds_pos[0], bounds_pos[1], bounds_pos[2]),
        new Vector3(bounds_pos[3], bounds_pos[3], bounds_pos[3]));
    }

    /// <summary>
    /// This releases only the manager and the compute buffer. OnDisable, which runs before this,
    /// has already disposed the pool.
    /// </summary>
    private void OnDestroy()
    {
      DestroyManager();

      m_octreeComputeBuffer?.Release();
      m_octreeComputeBuffer = null;
    }

    protected override void Awake()
    {
      base.Awake();

      m_appearance = gameObject.GetComponent<PointCloudAppearance>();

      m_appearance.UpdateMaterial();
    }

    /// <summary>
    /// Initialize uses the pointCount that LoadFile sets, so it must run last.
    /// </summary>
    private void Start()
    {
      if (Reload())
        LoadFile();

      Initialize();
    }

    private void UpdateRenderer()
    {
      // After OnDisable, or after a failed start, the manager is rebuilt here on the next render.
      if (!ValidManager())
      {
        Clear();
        if (Reload())
          LoadFile();
        else
          return;
      }

      if (ActiveMaterial == null) return;

      Camera camera;
      // A forced camera takes priority. Otherwise the current camera from viewCamera is used, and
      // nothing is streamed without one.
      if (m_forceCamera)
      {
        camera = m_camera;
      }
      else if (viewCamera != null && viewCamera.Current != null)
      {
        camera = viewCamera.Current;
      }
      else
      {
        return;
      }

      // Preview and reflection cameras are skipped, so they do not drive which nodes load.
      if (camera.cameraType == CameraType.Preview || camera.cameraType == CameraType.Reflection)
        return;

      ViewFrustum.set_camera_intrinsics(Manager, camera.fieldOfView, camera.aspect);
      if (camera.orthographic)
      {
        ActiveMaterial.SetInt(Orthographic, 1);
        ViewFrustum.set_camera_orthographic(Manager, true);
        ViewFrustum.set_camera_orthographic_size(Manager, camera.orthographicSize);
      }
      else
      {
        ActiveMaterial.SetInt(Orthographic, 0);
        ViewFrustum.set_camera_orthographic(Manager, false);
      }

      ViewFrustum.set_camera_clip_plane(Manager, camera.nearClipPlane, camera.farClipPlane);
      ViewFrustum.set_camera_pixel_size(Manager, camera.pixelHeight, camera.pixelWidth);

      // The camera pose is expressed in the cloud's local space, relative to octree_origin,
      // because that is where the native octree coordinates live.
      Quaternion orientation = Quaternion.Inverse(gameObject.transform.rotation) * camera.transform.rotation;
      Vector3 origin = gameObject.transform.InverseTransformPoint(camera.transform.position) - octree_origin;
      ViewFrustum.set_camera_position(Manager, origin.x, origin.y, origin.z, orientation.x, orientation.y,
        orientation.z, orientation.w);

      // Example: a point budget of 4,000,000 lets the native side hold 6,000,000 points before it
      // recycles nodes.
      pointBudgetMem = (ulong)(m_pointBudget * 1.5);
      OctreeServer.recycle(Manager, (int)pointBudgetMem);

      uint nb_recycled_nodes = OctreeServer.get_nb_recycle_nodes(Manager);
      ulong[] recycled_node_keys = new ulong[nb_recycled_nodes];
      GCHandle recycle_keys_handle = GCHandle.Alloc(recycled_node_keys, GCHandleType.Pinned);
      OctreeServer.get_recycle_node_keys(Manager, recycle_keys_handle.AddrOfPinnedObject());
      recycle_keys_handle.Free();
      // Meshes for recycled nodes are despawned and their keys removed, so they are rebuilt if the
      // nodes become visible again.
      foreach (ulong key in recycled_node_keys)
      {
        if (m_pcKeyToPoolid.ContainsKey(key))
        {
          foreach (int pool_node in m_pcKeyToPoolid[key])
          {
            m_pcPool.Despawn(pool_node);
          }

          m_pcKeyToPoolid.Remove(key);
        }
      }

      OctreeServer.set_downstream_chunk(Manager, downstreamChunk);
      OctreeServer.build_visibility(Manager, (int)PointBudget, minProjectedSize);
      uint nb_visible_nodes = OctreeServer.get_nb_visible_nodes(Manager);
      ulong[] visible_node_keys = new ulong[nb_visible_nodes];
      GCHandle visibleNodeKeysHandle = GCHandle.Alloc(visible_node_keys, GCHandleType.Pinned);
      OctreeServer.get_visible_node_keys(Manager, visibleNodeKeysHandle.AddrOfPinnedObject());
      visibleNodeKeysHandle.Free();
      foreach (ulong key in visible_node_keys)
      {
        // A node can hold several point clouds, and each gets its own pooled object. Children sit
        // at octree_origin in local space, so native positions line up.
        if (!m_pcKeyToPoolid.ContainsKey(key))
        {
          uint pc_nb = OctreeServer.get_nb_pc(Manager, key);
          m_pcKeyToPoolid[key] = new int[pc_nb];
          for (uint i = 0; i < pc_nb; ++i)
          {
            OctopclPool.Object obj = m_pcPool.Spawn();
            GameObject go = obj.go;
            go.transform.parent = transform;
            go.transform.localPosition = octree_origin;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            BuildPointCloudMesh(ref go, key, (int)i);
            m_pcKeyToPoolid[key][i] = obj.id;
          }
        }
      }

      // Every mapped node is shown or hidden each frame. Shadows apply only in Lit colour mode,
      // and then they cast two-sided.
      foreach (KeyValuePair<ulong, int[]> keyPair in m_pcKeyToPoolid)
      {
        int is_vis = OctreeServer.is_visible_node(Manager, keyPair.Key);
        if (is_vis > 0)
        {
          foreach (int pool_node in keyPair.Value)
          {
            // Pool ids past the end of pooledObjects are skipped.
            if (m_pcPool.pooledObjects.Count > pool_node)
            {
              m_pcPool.pooledObjects[pool_node].enabled = true;
              MeshRenderer meshRenderer = m_pcPool.pooledObjects[pool_node].go.GetComponent<MeshRenderer>();
              if (m_appearance.colors == Colors.Lit)
              {
                meshRenderer.receiveShadows = m_appearance.ReceiveShadows;
                meshRenderer.shadowCastingMode =
                  m_appearance.CastShadows ? ShadowCastingMode.TwoSided : ShadowCastingMode.Off;
              }
              else
              {
                meshRenderer.receiveShadows = false;
                meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
              }
            }
          }
        }
        else
        {
          foreach (int pool_node in keyPair.Value)
          {
            if (m_pcPool.pooledObjects.Count > pool_node)
              m_pcPool.pooledObjects[pool_node].enabled = false;
          }
        }
      }
    }

    /// <summary>
    /// Copies the visible octree hierarchy, two floats per node, into the compute buffer for the
    /// material. Example: if 1,500 nodes exceed the 1,000-node capacity, a float array of 3,000 and
    /// a 1,500-entry buffer replace the old ones.
    /// </summary>
    private void UpdateShader()
    {
      // Until Reload has allocated the buffers, nothing is uploaded.
      if (m_octreeBuffer == null) return;
      if (m_octreeComputeBuffer == null) return;

      if (ActiveMaterial && ActiveMaterial.HasProperty("_Extend"))
      {
        uint visible_hierarchy_size = OctreeServer.get_visible_hierarchy_size(Manager);
        if (visible_hierarchy_size > m_maxNodes)
        {
          m_maxNodes = (int)visible_hierarchy_size;
          m_octreeBuffer = new float[m_maxNodes * 2];
          m_octreeComputeBuffer.Dispose();
          m_octreeComputeBuffer = new ComputeBuffer(m_maxNodes, 4 + 4, ComputeBufferType.Default);
          m_octreeComputeBuffer.SetCounterValue(0);
        }

        if (m_octreeComputeBuffer == null)
        {
          m_octreeComputeBuffer = new ComputeBuffer(m_maxNodes, 4 + 4, ComputeBufferType.Default);
          m_octreeComputeBuffer.SetCounterValue(0);
        }

        // The array is zeroed so entries left from a longer hierarchy in an earlier frame do not
        // reach the shader.
        Array.Clear(m_octreeBuffer, 0, m_octreeBuffer.Length);
        GCHandle handle = GCHandle.Alloc(m_octreeBuffer, GCHandleType.Pinned);
        OctreeServer.get_visible_hierarchy(Manager, handle.AddrOfPinnedObject());
        handle.Free();

        m_octreeComputeBuffer.SetData(m_octreeBuffer);

        ActiveMaterial.SetBuffer(Buffer, m_octreeComputeBuffer);
        ActiveMaterial.SetFloat(Extend, octree_extend);
      }
    }

    private void OnRenderObject()
    {
      // Unity calls this for each camera that renders, so streaming follows whichever camera is
      // drawing.
      UpdateRenderer();
      UpdateShader();
    }

    /// <summary>
    /// Everything is torn down here. UpdateRenderer rebuilds the manager and the pool on the next
    /// render.
    /// </summary>
    private void OnDisable()
    {
      Clear();
      DestroyManager();

      if (m_octreeComputeBuffer != null)
        m_octreeComputeBuffer.Release();
      m_octreeComputeBuffer = null;
    }

    private void Reset()
    {
      base.Reset();
      // With no manager, LoadFile returns false and nothing is imported.
      LoadFile();
    }

    /// <summary>
    /// Uses the GameObject's instance ID.
    /// </summary>
    public int PointCloudUID() => gameObject.GetInstanceID();
  }
}
