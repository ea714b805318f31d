/*
 * Loads a point cloud into a native manager handle and turns each octree node's point sets into
 * child GameObjects with point-topology meshes. Each frame it asks the manager which nodes are
 * visible from the view camera, so only those nodes' renderers stay enabled. Initialize creates
 * the handle and LoadFile or LoadFileAndApplyTransform fill it. ImportOctree then copies bounds,
 * counts and per-node meshes out of the handle and names each child by its node key.
 * buildFastAccess regroups children by those names, and ExportOctree and ExportNodes push the
 * meshes back into a handle, as Start and UpdateRenderer do when the handle is zero. Update drives
 * rendering in builds and play mode, and OnRenderObject does so in the editor when not playing.
 */
using System.Collections.Generic;
using System.Linq;

using System.Runtime.InteropServices;
using System;

using UnityEngine;

namespace Dalnedex.Runtime.Core
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(PointCloudAppearance))]
    [RequireComponent(typeof(PointCloudFields))]
    public class OctopclTree : OctopclAbstractTree
    {
        /// <summary>
        /// Child objects holding one point mesh each, in the key-then-set order ImportOctree
        /// created them; serialized so Start can rebuild the key map and the handle from them.
        /// </summary>
        [SerializeField, HideInInspector]
        public GameObject[] pc_gos;
        [SerializeField, HideInInspector]
        public Material material = null;
        /// <summary>
        /// Passed unchanged to every import and export call.
        /// </summary>
        [SerializeField, HideInInspector]
        public bool invert_YZ = true;

        /// <summary>
        /// ImportOctree resets this to the loaded point count, and UpdateRenderer clamps it to
        /// pointCount before each visibility pass.
        /// </summary>
        [SerializeField]
        public int pointBudget = 2000000;
        /// <summary>
        /// Passed with pointBudget to build_visibility on every render update.
        /// </summary>
        [SerializeField]
        public float minProjectedSize = 80.0f;
        /// <summary>
        /// When left null, checkCamera fills it from Camera.current on each render update.
        /// </summary>
        [SerializeField]
        public Camera viewCamera = null;
        /// <summary>
        /// Groups children by the node key parsed from their names; within a list, the order is the
        /// point-set index used by the per-node color queries.
        /// </summary>
        public Dictionary<ulong, List<GameObject>> key_to_pc_go = new Dictionary<ulong, List<GameObject>>();
        /// <summary>
        /// Node count plus one; each compute buffer element is 8 bytes, matching the two floats per
        /// node reserved in octree_buffer.
        /// </summary>
        [SerializeField, HideInInspector]
        private int max_nodes = 1000;

        private ComputeBuffer octree_computebuffer;
        private float[] octree_buffer;

        /* basic functions that are called on the object*/

        private IntPtr createManager()
        {
            return Octree.create_manager();
        }

        /// <summary>
        /// Deletes only a nonzero handle but always zeroes the field, so validManager fails until a
        /// new handle is created.
        /// </summary>
        private void destroyManager()
        {
            if (validManager())
                Octree.delete_manager(Manager);

            manager = System.IntPtr.Zero;
        }

        private bool validManager()
        {
            return manager != System.IntPtr.Zero;
        }
        private void checkLicence()
        {

        }
        /// <summary>
        /// Each shared mesh was made by createPointCloudObject and is a separate asset that
        /// destroying the GameObject does not remove, so it is destroyed first; DestroyImmediate
        /// also works in edit mode.
        /// </summary>
        public void Clear()
        {
            if (pc_gos != null)
            {
                foreach (var go in pc_gos)
                {
                    if (go != null)
                    {
                        UnityEngine.Object.DestroyImmediate(go.GetComponent<MeshFilter>().sharedMesh);
                        UnityEngine.Object.DestroyImmediate(go);
                    }
                }
            }
            pc_gos = null;
            key_to_pc_go.Clear();
        }
        /// <summary>
        /// Drops the children and any old handle before creating a new one; returns false when
        /// creation yields a zero handle.
        /// </summary>
        public bool Initialize()
        {
            Clear();
            destroyManager();
            manager = createManager();
            if (!validManager()) return false;
            return true;
        }
        /// <summary>
        /// Returns false for an empty path, an extension Importer rejects (logged) or a zero
        /// handle; true only means Import was called.
        /// </summary>
        public bool LoadFile()
        {
            if (FilePath == "")
                return false;
            if (! Importer.IsValidExtension(FilePath))
            {
                Debug.LogError("octopcl bad file extension");
                return false;

            }
            if (validManager() == false) return false;
            Importer.Import(Manager, FilePath, invert_YZ);
            return true;
        }

        /// <summary>
        /// Takes bounds from the child named "1" when present, otherwise from the manager's
        /// pc_origin and pc_top. It then sets the position to the negated midpoint: min (0,0,0) and
        /// max (10,4,2) give position (-5,-2,-1).
        /// </summary>
        public void CenterOrigin()
        {
            Vector3 min;
            Vector3 max;

            Transform node = transform.Find("1");
            GameObject go = node != null ? node.gameObject : null;
            if (go != null)
            {
                Mesh mesh = go.GetComponent<MeshFilter>().sharedMesh;
                // Replaces the bounds set from get_aabb with bounds computed from the actual
                // vertices.
                mesh.RecalculateBounds();

                // Maps the corner from the child's space through world space into this object's
                // local space, so the child's octree_origin offset is included.
                min = transform.InverseTransformPoint(go.transform.TransformPoint(mesh.bounds.min)) ;
                max = transform.InverseTransformPoint(go.transform.TransformPoint(mesh.bounds.max)) ;
            }
            else
            {
                float ox = 0.0f;
                float oy = 0.0f;
                float oz = 0.0f;
                float tx = 0.0f;
                float ty = 0.0f;
                float tz = 0.0f;

                Octree.pc_origin(Manager, ref ox,ref oy,ref oz);
                Octree.pc_top(Manager, ref tx, ref ty, ref tz);

                min = new Vector3(ox, oy, oz);
                max = new Vector3(tx, ty, tz);
            }
            var center = (min+max)/2.0f;

            gameObject.transform.position = -center;

            PointCloudAppearance app = gameObject.GetComponent<PointCloudAppearance>();
            app.UpdateMaterial();
        }

        /// <summary>
        /// Moves only along Y so the lowest point lands at height zero: a minimum y of -1.5 gives
        /// position.y 1.5; x and z keep their values.
        /// </summary>
        public void AlignFloor()
        {
            Vector3 min = new Vector3();

            Transform node = transform.Find("1");
            GameObject go = node != null ? node.gameObject : null;
            if (go != null)
            {
                Mesh mesh = go.GetComponent<MeshFilter>().sharedMesh;
                mesh.RecalculateBounds();

                min = transform.InverseTransformPoint(go.transform.TransformPoint(mesh.bounds.min)) ;
            }
            else
            {
                float x = 0.0f;
                float y = 0.0f;
                float z = 0.0f;
                Octree.pc_origin(Manager, ref x, ref y, ref z);
                min = new Vector3(x, y, z);

            }
            gameObject.transform.position = new Vector3(gameObject.transform.position.x, -min.y, gameObject.transform.position.z);

            PointCloudAppearance app = gameObject.GetComponent<PointCloudAppearance>();
            app.UpdateMaterial();
        }
        /// <summary>
        /// Returns false without querying when there is no handle; HasAmbientField follows the same
        /// rule.
        /// </summary>
        public bool HasDistanceField()
        {
            if (manager == IntPtr.Zero) return false;
            return Octree.has_distance_field(manager);
        }
        public bool HasAmbientField()
        {
            if (manager == IntPtr.Zero) return false;
            return Octree.has_ambient_field(manager);
        }
        /// <summary>
        /// Same checks as LoadFile, then hands the translation and quaternion components to
        /// import_and_transform.
        /// </summary>
        public bool LoadFileAndApplyTransform(double x, double y, double z, double qx, double qy, double qz, double qw)
        {
            if (FilePath == "")
                return false;
            if (!Importer.IsValidExtension(FilePath))
            {
                Debug.LogError("octopcl bad file extension");
                return false;

            }
            if (validManager() == false) return false;
            Importer.import_and_transform(manager, FilePath, invert_YZ, x, y, z, qx, qy, qz, qw);
            return true;
        }

        /// <summary>
        /// Mirrors LoadFile but validates the extension with Exporter and writes instead of reads.
        /// </summary>
        public bool SaveFile()
        {
            if (FilePath == "")
                return false;
            if (!Exporter.IsValidExtension(FilePath))
            {
                Debug.LogError("octopcl bad file extension");
                return false;

            }
            if (validManager() == false) return false;
            Exporter.Export(Manager, FilePath, invert_YZ);
            return true;
        }

        public bool SaveFileAndApplyTransform(double x, double y, double z, double qx, double qy, double qz, double qw)
        {
            if (FilePath == "")
                return false;
            if (!Exporter.IsValidExtension(FilePath))
            {
                Debug.LogError("octopcl bad file extension");
                return false;

            }
            if (validManager() == false) return false;
            Exporter.export_and_transform(manager, FilePath, invert_YZ, x, y, z, qx, qy, qz, qw);
            return true;
        }

        /// <summary>
        /// Reads bounds, extent and point count from the handle, then creates one child per point
        /// set of each node and fills its mesh. It then stores the children, rebuilds the key map
        /// and sizes the GPU buffer to the node count.
        /// </summary>
        public void ImportOctree()
        {
            octree_origin = Vector3.zero;
            Octree.origin(Manager,
                ref octree_origin.x,
                ref octree_origin.y,
                ref octree_origin.z);


            octree_top = Vector3.zero;
            Octree.top(Manager,
                ref octree_top.x,
                ref octree_top.y,
                ref octree_top.z);

            octree_extend = Octree.extend(Manager);
            pointCount = Octree.get_size(Manager);
            // The budget starts at the full point count, so no point is dropped until it is
            // lowered.
            pointBudget = (int)pointCount;

            /** makes the linear tree */

            uint nb_keys = Octree.get_nb_keys(Manager);
            UInt64[] keys = new UInt64[nb_keys];
            // Pinning stops the collector from moving the array while native code writes keys
            // through the raw pointer; it is freed right after the call.
            GCHandle pinnedArray = GCHandle.Alloc(keys, GCHandleType.Pinned);
            IntPtr pointer = pinnedArray.AddrOfPinnedObject();
            Octree.get_keys(Manager, pointer);
            pinnedArray.Free();
            List<GameObject> gos = new List<GameObject>();
            for (int k = 0; k < keys.Length; ++k)
            {
                uint m = Octree.node_get_nb_pc(Manager, keys[k]);

                for (uint j = 0; j < m; ++j)
                {
                    // The key's decimal string becomes the name, which buildFastAccess later
                    // parses back into the key.
                    GameObject go = this.createPointCloudObject(keys[k].ToString());
                    go.transform.parent = transform;
                    // Every child sits at octree_origin in this object's space; UpdateRenderer
                    // subtracts the same origin from the camera position so both use one frame.
                    go.transform.localPosition = octree_origin;
                    go.transform.localRotation = Quaternion.identity;
                    go.transform.localScale = Vector3.one;

                    // Called with j, so set j of the key is stored in the j-th child created for
                    // that key.
                    buildPointCloudMesh(ref go, keys[k], (int)j);
                    gos.Add(go);
                }
                // Called only after every set of the key has been copied into meshes.
                Octree.node_free_pc(Manager, keys[k]);
            }
            PointCloudFields pcFields = GetComponent<PointCloudFields>();
            // The meshes now hold the same RGBA data GetOriginalColors reads, so no field coloring
            // is marked active.
            pcFields.Field = Field.None;
            pc_gos = gos.ToArray();

            this.buildFastAccess();

            /** make a compute buffer for custom rendering */
            max_nodes = key_to_pc_go.Count + 1;

            // For example, 300 nodes give max_nodes 301, 602 floats and a 301-element buffer; any
            // previous buffer is released first so its GPU memory is not left behind.
            octree_buffer = new float[2 * max_nodes];
            if (octree_computebuffer != null) octree_computebuffer.Release();
            octree_computebuffer = new ComputeBuffer(max_nodes, 8);
            octree_computebuffer.SetCounterValue(0);

        }
        /// <summary>
        /// Rebuilds the map from child names in pc_gos order; a child whose name is not a decimal
        /// number makes Convert.ToUInt64 throw.
        /// </summary>
        private void buildFastAccess()
        {
            if (pc_gos == null) return;
            /** make a fast key access*/

            key_to_pc_go = new Dictionary<ulong, List<GameObject>>();
            foreach (var go in pc_gos)
            {
                ulong key = Convert.ToUInt64(go.name);
                if (key_to_pc_go.ContainsKey(key) == false)
                    key_to_pc_go[key] = new List<GameObject>();

                key_to_pc_go[key].Add(go);
            }
        }

        /// <summary>
        /// Gives each child its own empty mesh and the shared material, with shadow casting and
        /// receiving turned off.
        /// </summary>
        private GameObject createPointCloudObject(string name)
        {
            GameObject go = new GameObject(name);

            MeshFilter particleFilter = go.AddComponent<MeshFilter>();
            particleFilter.sharedMesh = new Mesh();
            MeshRenderer render = go.AddComponent<MeshRenderer>();
            render.receiveShadows = false;
            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            render.sharedMaterial = material;

            return go;
        }

        /// <summary>
        /// Clears the mesh first, so a set of size zero leaves an empty mesh. It then copies
        /// positions and RGBA colors through pinned arrays and sets bounds from the node's box.
        /// </summary>
        private void buildPointCloudMesh(ref GameObject go, ulong key, int id)
        {
            MeshFilter particleFilter = go.GetComponent<MeshFilter>();
            Mesh sharedMesh = particleFilter.sharedMesh;
            sharedMesh.Clear();

            uint size = Octree.node_get_pc_size(Manager, key, id);
            if (size == 0) return;
            Vector3[] vertices = new Vector3[size];
            {
                GCHandle pinnedArray = GCHandle.Alloc(vertices, GCHandleType.Pinned);
                IntPtr pointer = pinnedArray.AddrOfPinnedObject();
                Octree.node_get_pc_point(Manager, key, id, pointer);
                pinnedArray.Free();
            }

            Color32[] colors = new Color32[size];
            {
                GCHandle pinnedArray = GCHandle.Alloc(colors, GCHandleType.Pinned);
                IntPtr pointer = pinnedArray.AddrOfPinnedObject();
                Octree.node_get_pc_RGBA32(Manager, key, id, pointer);
                pinnedArray.Free();
            }

            sharedMesh.vertices = vertices;
            sharedMesh.colors32 = colors;
            // One index per vertex, e.g. size 3 gives 0, 1, 2, so each point is drawn once with
            // Points topology.
            int[] indices = Enumerable.Range(0, (int)size).ToArray();
            sharedMesh.SetIndices(indices, MeshTopology.Points, 0);
            {
                // The first three floats become the Bounds center and the fourth the size on every
                // axis, giving a cube.
                float[] aabb = new float[4];
                GCHandle pinnedArray = GCHandle.Alloc(aabb, GCHandleType.Pinned);
                IntPtr pointer = pinnedArray.AddrOfPinnedObject();
                Octree.get_aabb(Manager, key, pointer);
                pinnedArray.Free();

                sharedMesh.bounds = new Bounds(
                    new Vector3(aabb[0], aabb[1], aabb[2]),
                    new Vector3(aabb[3], aabb[3], aabb[3]));
            }

        }

        /// <summary>
        /// id counts position in the key's list, which matches the set index j used at import;
        /// arrays are sized from each mesh's current vertex count.
        /// </summary>
        public void GetOriginalColors()
        {
            foreach (var key_go in key_to_pc_go)
            {
                int id = 0;
                foreach (var go in key_go.Value)
                {
                    Mesh sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
                    Color32[] colors = new Color32[sharedMesh.vertexCount];
                    {
                        GCHandle pinnedArray = GCHandle.Alloc(colors, GCHandleType.Pinned);
                        IntPtr pointer = pinnedArray.AddrOfPinnedObject();
                        Octree.node_get_pc_RGBA32(Manager, key_go.Key, id, pointer);
                        pinnedArray.Free();
                    }
                    sharedMesh.colors32 = colors;
                    id++;
                }
            }
        }

        /// <summary>
        /// Same walk as GetOriginalColors, but the manager maps each point's distance into colors
        /// using the given colormap and min/max range.
        /// </summary>
        public void GetDistanceColors(float min_distance, float max_distance, COLORMAP colormap)
        {
            foreach (var key_go in key_to_pc_go)
            {
                int id = 0;
                foreach (var go in key_go.Value)
                {
                    Mesh sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
                    Color32[] colors = new Color32[sharedMesh.vertexCount];
                    {
                        GCHandle pinnedArray = GCHandle.Alloc(colors, GCHandleType.Pinned);
                        IntPtr pointer = pinnedArray.AddrOfPinnedObject();
                        Octree.node_get_pc_distanceRGBA32(Manager, key_go.Key, id, (int)colormap, min_distance, max_distance, pointer);
                        pinnedArray.Free();
                    }
                    sharedMesh.colors32 = colors;

                    id++;
                }
            }
        }
        /// <summary>
        /// Same walk as GetOriginalColors, reading ambient-field colors instead.
        /// </summary>
        public void GetAmbientColors()
        {
            foreach (var key_go in key_to_pc_go)
            {
                int id = 0;
                foreach (var go in key_go.Value)
                {
                    Mesh sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
                    Color32[] colors = new Color32[sharedMesh.vertexCount];
                    {
                        GCHandle pinnedArray = GCHandle.Alloc(colors, GCHandleType.Pinned);
                        IntPtr pointer = pinnedArray.AddrOfPinnedObject();

                        Octree.node_get_pc_ambientRGBA32(Manager, key_go.Key, id, pointer);
                        pinnedArray.Free();
                    }
                    sharedMesh.colors32 = colors;
                    id++;
                }
            }
        }

        /// <summary>
        /// Creates a handle when none exists, regroups children by name, then sends node structure
        /// before point data.
        /// </summary>
        public void ExportAll()
        {
            if (!validManager())
                manager = createManager();
            if (!validManager()) return;
            this.buildFastAccess();
            ExportOctree();
            ExportNodes();
        }

        /// <summary>
        /// Sends each key with the summed vertex count of its children: a key with meshes of 1000
        /// and 250 vertices gets size 1250. keys[k] and sizes[k] are filled in the same pass, so
        /// they stay paired.
        /// </summary>
        public void ExportOctree()
        {
            if (pc_gos == null) return;

            UInt64[] keys = new UInt64[key_to_pc_go.Count];
            UInt64[] sizes = new UInt64[key_to_pc_go.Count];

            int k = 0;
            foreach (var key_go in key_to_pc_go)
            {
                keys[k] = key_go.Key;
                UInt64 size = 0;
                foreach (var go in key_go.Value)
                {
                    Mesh sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
                    size += Convert.ToUInt64(sharedMesh.vertexCount);
                }
                sizes[k] = size;
                k++;
            }

            GCHandle ptr0 = GCHandle.Alloc(keys, GCHandleType.Pinned);
            GCHandle ptr1 = GCHandle.Alloc(sizes, GCHandleType.Pinned);

            Octree.import_octree(Manager,
                octree_origin.x,
                octree_origin.y,
                octree_origin.z,
                octree_extend,
                key_to_pc_go.Count,
                ptr0.AddrOfPinnedObject(),
                ptr1.AddrOfPinnedObject());

            ptr1.Free();
            ptr0.Free();

        }

        /// <summary>
        /// For each key, joins all child meshes into one position array and one color array in list
        /// order, skipping keys whose total is zero.
        /// </summary>
        public void ExportNodes()
        {
            if (pc_gos == null) return;

            foreach (var key_go in key_to_pc_go)
            {
                UInt32 size = 0;

                foreach (var go in key_go.Value)
                {
                    Mesh sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
                    size += Convert.ToUInt32(sharedMesh.vertexCount);
                }

                if (size == 0) continue;

                Vector3[] pc = new Vector3[size];
                Color32[] colors = new Color32[size];
                UInt32 index = 0;
                foreach (var go in key_go.Value)
                {
                    Mesh sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
                    List<Vector3> vertices = new List<Vector3>();
                    sharedMesh.GetVertices(vertices);
                    // Each child's points start at the running offset: with meshes of 1000 and 250
                    // vertices, the second fills slots 1000 to 1249.
                    UInt32 id = index;
                    foreach (var v in vertices)
                    {
                        pc[id] = v;
                        id++;
                    }

                    List<Color32> meshcolors = new List<Color32>();
                    sharedMesh.GetColors(meshcolors);
                    // Colors restart from the same offset so each point keeps its own color.
                    id = index;
                    foreach (var c in meshcolors)
                    {
                        colors[id] = c;
                        id++;
                    }

                    index += Convert.ToUInt32(sharedMesh.vertexCount);
                }

                GCHandle ptr0 = GCHandle.Alloc(pc, GCHandleType.Pinned);
                GCHandle ptr1 = GCHandle.Alloc(colors, GCHandleType.Pinned);
                Octree.import_node(Manager, key_go.Key, size, ptr0.AddrOfPinnedObject(), ptr1.AddrOfPinnedObject());

                ptr0.Free();
                ptr1.Free();

            }


        }


        /* rendering part*/

        private void checkCamera()
        {
            if (viewCamera == null) viewCamera = Camera.current;
        }

        /// <summary>
        /// Hides every child so only nodes the next visibility pass marks visible are shown.
        /// </summary>
        private void deactivateRenders()
        {
            if (pc_gos != null)
            {
                foreach (var go in pc_gos)
                {
                    MeshRenderer render = go.GetComponent<MeshRenderer>();
                    render.enabled = false;
                }
            }
        }


        /// <summary>
        /// Releases the native handle and the GPU buffer when the component is destroyed.
        /// </summary>
        void OnDestroy()
        {
            destroyManager();
            if (octree_computebuffer != null) octree_computebuffer.Release();
            octree_computebuffer = null;
        }



        /// <summary>
        /// The material is read after UpdateMaterial, so children created later share the refreshed
        /// instance.
        /// </summary>
        void Awake()
        {
            PointCloudAppearance app = GetComponent<PointCloudAppearance>();
            app.UpdateMaterial();
            material = app.Material;
            this.checkLicence();
        }

        /// <summary>
        /// Recreates the handle if needed and sends it only keys and sizes from the children, not
        /// points, then hides all children until the first visibility pass.
        /// </summary>
        void Start()
        {
            if (validManager() == false)
                manager = createManager();//sometimes onstart is called before awake

            if (validManager() == false) return;//failed to create
            this.buildFastAccess();
            ExportOctree();
            deactivateRenders();

        }

        /// <summary>
        /// Pushes the camera's intrinsics, projection mode, clip planes, pixel size and pose into
        /// the manager, runs build_visibility, then enables or disables each node's renderers.
        /// </summary>
        void UpdateRenderer()
        {

            if (validManager() == false)
            {
                manager = createManager();//sometimes onstart is called before awake
                if (validManager() == false) return;//failed to create
                this.buildFastAccess();
                ExportOctree();
                deactivateRenders();
            }

            // Lazily sizes the buffers when ImportOctree has not run since they were dropped, for
            // example after OnDisable.
            if (octree_buffer == null)
            {
                max_nodes = key_to_pc_go.Count + 1;
                octree_buffer = new float[2 * max_nodes];
            }
            if (octree_computebuffer == null)
            {
                octree_computebuffer = new ComputeBuffer(max_nodes, 8);
                octree_computebuffer.SetCounterValue(0);
            }

            checkCamera();

            if (viewCamera == null) return;
            if (material == null) return;
            ViewFrustum.set_camera_intrinsics(Manager, viewCamera.fieldOfView, viewCamera.aspect);
            // The same flag goes to the shader and the manager so both use one projection.
            if (viewCamera.orthographic)
            {
                material.SetInt("_orthographic", 1);
                ViewFrustum.set_camera_orthographic(Manager, true);
                ViewFrustum.set_camera_orthographic_size(Manager, viewCamera.orthographicSize);
            }
            else
            {
                material.SetInt("_orthographic", 0);
                ViewFrustum.set_camera_orthographic(Manager, false);
            }
            ViewFrustum.set_camera_clip_plane(Manager, viewCamera.nearClipPlane, viewCamera.farClipPlane);
            // Height is passed before width.
            ViewFrustum.set_camera_pixel_size(Manager, viewCamera.pixelHeight, viewCamera.pixelWidth);

            // The camera pose is expressed in this object's space and offset by octree_origin,
            // matching where the children sit.
            Quaternion q = Quaternion.Inverse(gameObject.transform.rotation) * viewCamera.gameObject.transform.rotation;
            Vector3 t = gameObject.transform.InverseTransformPoint(viewCamera.gameObject.transform.position) - octree_origin;//it is safe to reset the position here!

            ViewFrustum.set_camera_position(Manager, t.x, t.y, t.z, q.x, q.y, q.z, q.w);

            // For example, a budget of 2000000 with 500000 points becomes 500000; with pointCount
            // zero the budget is kept.
            if (pointCount != 0) pointBudget = Math.Min(pointBudget, (int)pointCount);

            Octree.build_visibility(Manager, pointBudget, minProjectedSize);


            /** this needs to be activated for splatting */
            foreach (var key_go in key_to_pc_go)
            {
                // A positive result enables all of that node's children; zero or negative disables
                // them.
                int v = Octree.is_visible_node(Manager, key_go.Key);
                if (v > 0)
                {
                    foreach (var go in key_go.Value)
                    {
                        MeshRenderer render = go.GetComponent<MeshRenderer>();
                        render.enabled = true;
                    }
                }
                else
                {
                    foreach (var go in key_go.Value)
                    {
                        MeshRenderer render = go.GetComponent<MeshRenderer>();
                        render.enabled = false;
                    }
                }
            }

        }

        /// <summary>
        /// Runs only when the material has _Extend. It clears the buffer so no entries remain from
        /// the last frame, lets the manager write the visible hierarchy, then uploads it as _Buffer
        /// along with the extent.
        /// </summary>
        void UpdateShader()
        {
            if (octree_buffer == null) return;
            if (octree_computebuffer == null) return;
            if (material == null) return;
            if (material.HasProperty("_Extend"))
            {
                Array.Clear(octree_buffer, 0, octree_buffer.Length);
                GCHandle pinnedArray = GCHandle.Alloc(octree_buffer, GCHandleType.Pinned);
                IntPtr pointer = pinnedArray.AddrOfPinnedObject();
                Octree.get_visible_hierarchy(Manager, pointer);
                pinnedArray.Free();

                octree_computebuffer.SetData(octree_buffer);
                material.SetBuffer("_Buffer", octree_computebuffer);
                material.SetFloat("_Extend", octree_extend);
            }
        }


        /// <summary>
        /// Builds and play mode render from here; editor edit mode renders from OnRenderObject, so
        /// each mode runs the update once.
        /// </summary>
        void Update()
        {

            if (! Application.isEditor || Application.isPlaying)
            {
                UpdateRenderer();
                UpdateShader();
            }

            // A set file path with no loaded points, for example an import that produced nothing,
            // removes the whole object.
            if (pointCount == 0 && !String.IsNullOrEmpty(this.FilePath))
                DestroyImmediate(gameObject);

        }

        void OnRenderObject()
        {
            if (Application.isEditor && !Application.isPlaying)
            {
                UpdateRenderer();
                UpdateShader();
            }
        }

        /// <summary>
        /// Frees the handle and GPU buffer; Start or the next UpdateRenderer creates them again
        /// when needed.
        /// </summary>
        void OnDisable()
        {
            destroyManager();

            if (octree_computebuffer != null) octree_computebuffer.Release();
            octree_computebuffer = null;
        }

    }
}
