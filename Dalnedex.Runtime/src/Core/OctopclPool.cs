/*
 * Keeps reusable hidden GameObjects, each with its own dynamic mesh, a MeshRenderer and the shared
 * material, so callers avoid creating objects per draw. The constructor fills initialPoolSize
 * entries, and Spawn hands out the first inactive one or grows the list up to maxPoolSize. Despawn
 * uses an object's id as its index. Clear deactivates every entry, and Dispose destroys the meshes
 * and objects and empties the list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Dalnedex.Runtime.Core {
    public class OctopclPool {
        public class Object {
            bool _active;
            bool _enabled;
            public GameObject go { get; private set; }
            /// <summary>
            /// The id equals the entry's index in pooledObjects on both creation paths, which is
            /// what Despawn relies on.
            /// </summary>
            public int id { get; private set; }

            /// <summary>
            /// Setting active also sets enabled. Enabled can still be switched off on its own to
            /// hide an entry while it keeps its slot.
            /// </summary>
            public bool active {
                get { return _active; }
                set {
                    _active = value;
                    if (_active) enabled = true; else enabled = false;
                }
            }

            public bool enabled {
                get { return _enabled; }
                set {
                    _enabled = value;
                    // This looks up the MeshRenderer on every set and assumes go still has one.
                    if (_enabled) go.GetComponent<MeshRenderer>().enabled = true; else go.GetComponent<MeshRenderer>().enabled = false;
                }
            }

            internal Object(GameObject go, int id) {
                this.go = go;
                this.id = id;
                _active = false;
                _enabled = false;
            }
        }

        public List<Object> pooledObjects;

        int maxPoolSize;
        int initialPoolSize;
        Material material;

        GameObject createPooledGameObject() {
            var go = new GameObject();
            var filter = go.AddComponent<MeshFilter>();
            // Each entry gets its own mesh, marked dynamic for frequent updates. Dispose destroys
            // it explicitly.
            filter.sharedMesh = new Mesh();
            filter.sharedMesh.MarkDynamic();

            var renderer = go.AddComponent<MeshRenderer>();
            renderer.receiveShadows = false;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.sharedMaterial = material;

            renderer.enabled = false;
            return go;
        }

        public OctopclPool(int initialPoolSize, int maxPoolSize, Material material) {
            this.maxPoolSize = maxPoolSize;
            this.initialPoolSize = initialPoolSize;
            this.material = material;

            pooledObjects = new List<Object>();

            // setup initial objects
            for (var i = 0; i < this.initialPoolSize; i++) {
                var go = createPooledGameObject();

                go.name = "octocpl_" + pooledObjects.Count;
                // The object is hidden and not saved, but with NotEditable cleared it stays
                // editable.
                go.hideFlags = HideFlags.HideAndDontSave & ~HideFlags.NotEditable;
                pooledObjects.Add(new Object(go, i));
            }
        }

        public Object Spawn() {
            for (var i = 0; i < pooledObjects.Count; i++) {
                if (!pooledObjects[i].active) {
                    pooledObjects[i].active = true;
                    return pooledObjects[i];
                }
            }

            // The pool grows only while below maxPoolSize. With a maximum of 4 and four active
            // entries, Spawn returns null. If initialPoolSize exceeds maxPoolSize, the pool never
            // grows.
            if (maxPoolSize > pooledObjects.Count) {
                var go = createPooledGameObject();
                go.name = "octocpl_" + pooledObjects.Count;
                go.hideFlags = HideFlags.HideAndDontSave & ~HideFlags.NotEditable;

                var obj = new Object(go, pooledObjects.Count);
                obj.active = true;
                pooledObjects.Add(obj);
                return obj;
            }
            return null;
        }

        public void Despawn(int id) {
            // An id past the end of the list is ignored.
            if (id < pooledObjects.Count) {
                pooledObjects[id].active = false;
            }
        }

        public void Clear() {
            foreach (var obj in pooledObjects) {
                obj.active = false;
            }
        }

        public void Dispose() {
            foreach (var obj in pooledObjects) {
                if (obj == null) continue;
                // The mesh is a separate object from the GameObject, so it is destroyed first.
                // DestroyImmediate is used so this also works outside play mode.
                GameObject.DestroyImmediate(obj.go.GetComponent<MeshFilter>().sharedMesh);
                GameObject.DestroyImmediate(obj.go);
            }
            pooledObjects.Clear();
        }
    }
}
