// Stand-in for the native octopcl point-cloud engine: the C entry points of the managers
// (plain point cloud, in-core octree, streamed .db server: one Manager type serves them all),
// the camera, the importers and exporters, the database import, the "WAN" database connector and
// the licence check, which always refuses.
//
// Coordinates: a manager keeps its points in the cloud's own (raw) coordinates; pc_origin/pc_top
// are their min/max corners. Node reads (points, get_aabb centres) and the camera position are in
// octree space = raw - octree origin, because the C# side places node meshes at the origin.
// bool crosses as a 4-byte int (Mono's default marshalling); strings are UTF-8 char*.
#include "octopcl.hpp"

#include <algorithm>
#include <cstring>

#define API extern "C" __attribute__((visibility("default")))

using namespace octo;

namespace {
const char* kLicence = "No octopcl licence: this stand-in always refuses";

struct Importer {
    int kind = 0;  // 0 plain point cloud, 1 octree, 2 octree database
    bool invert_yz = false, normals = false, bilateral = false;
    float radius = 0, sigma = 0.2f;
    int neighbours = 16;
    bool load(const std::string& path, Cloud& c) const {
        if (!read_cloud(path, invert_yz, c)) return false;
        if (normals && !c.has_normal) estimate_normals(c, 16);
        if (bilateral) bilateral_filter(c, radius, sigma, neighbours);
        return true;
    }
};

Manager* M(void* h) { return static_cast<Manager*>(h); }

const Node* node_of(void* h, uint64_t key, int id) {
    if (!h || id != 0) return nullptr;
    auto it = M(h)->nodes.find(key);
    return it == M(h)->nodes.end() ? nullptr : &it->second;
}

// Gradient position in r (colormap 1 and others: g = b = 0; colormap 0: grey r = g = b).
void ramp(uint8_t* d, float v, float lo, float hi, int colormap) {
    double t = hi > lo ? (v - lo) / (hi - lo) : (v >= hi ? 1.0 : 0.0);
    uint8_t r = (uint8_t)std::lround(255 * std::min(1.0, std::max(0.0, t)));
    d[0] = r; d[1] = colormap == 0 ? r : 0; d[2] = colormap == 0 ? r : 0; d[3] = 255;
}

void import_legacy(void* m, const char* file, int invert, const Pose* pose) {
    if (!m) return;
    Cloud c;
    if (!read_cloud(normalise_path(file), invert != 0, c)) { M(m)->set_cloud(Cloud()); return; }
    if (pose) apply_pose(c, *pose);
    M(m)->set_cloud(std::move(c));
}

Pose pose_of(double x, double y, double z, double qx, double qy, double qz, double qw) {
    Pose p; p.t = V3(x, y, z); p.q = Quat(qx, qy, qz, qw); return p;
}

// ---- shared node/bounds accessors (OctreeServer and Octree) ----
void bounds_out(const V3& v, float* x, float* y, float* z) { *x = (float)v.x; *y = (float)v.y; *z = (float)v.z; }
void pc_origin(void* m, float* x, float* y, float* z) { if (!m) return; V3 lo, hi; M(m)->cloud.bounds(lo, hi); bounds_out(lo, x, y, z); }
void pc_top(void* m, float* x, float* y, float* z) { if (!m) return; V3 lo, hi; M(m)->cloud.bounds(lo, hi); bounds_out(hi, x, y, z); }
void origin(void* m, float* x, float* y, float* z) { if (m) bounds_out(M(m)->origin, x, y, z); }
void top(void* m, float* x, float* y, float* z) {
    if (m) bounds_out(M(m)->origin + V3(M(m)->extend, M(m)->extend, M(m)->extend), x, y, z);
}
uint32_t nb_pc(void* m, uint64_t key) { return node_of(m, key, 0) ? 1 : 0; }
uint32_t pc_size(void* m, uint64_t key, int id) { const Node* n = node_of(m, key, id); return n ? (uint32_t)n->idx.size() : 0; }
void pc_point(void* m, uint64_t key, int id, float* dst) {
    const Node* n = node_of(m, key, id);
    if (!n || !dst) return;
    const Manager& mg = *M(m);
    for (uint32_t i : n->idx) {
        V3 p = mg.cloud.point(i) - mg.origin;
        *dst++ = (float)p.x; *dst++ = (float)p.y; *dst++ = (float)p.z;
    }
}
void pc_normal(void* m, uint64_t key, int id, float* dst) {
    const Node* n = node_of(m, key, id);
    if (!n || !dst) return;
    const Cloud& c = M(m)->cloud;
    for (uint32_t i : n->idx)
        for (int k = 0; k < 3; ++k) *dst++ = c.has_normal ? c.normal[3 * i + k] : 0.f;
}
void pc_rgba(void* m, uint64_t key, int id, uint8_t* dst) {
    const Node* n = node_of(m, key, id);
    if (!n || !dst) return;
    for (uint32_t i : n->idx) { std::memcpy(dst, &M(m)->cloud.rgba[4 * i], 4); dst += 4; }
}
void pc_field(void* m, uint64_t key, int id, int which, int colormap, float lo, float hi, uint8_t* dst) {
    const Node* n = node_of(m, key, id);
    if (!n || !dst) return;
    const Cloud& c = M(m)->cloud;
    for (uint32_t i : n->idx) {
        float v = 0;
        if (which == 0 && c.has_distance) v = c.distance[i];
        if (which == 2 && c.has_scalar) v = c.scalar[i];
        if (which == 1) {  // ambient value 0..1 as grey
            uint8_t g = (uint8_t)std::lround(255 * std::min(1.f, std::max(0.f, c.has_ambient ? c.ambient[i] : 0.f)));
            dst[0] = dst[1] = dst[2] = g; dst[3] = 255;
        } else ramp(dst, v, lo, hi, colormap);
        dst += 4;
    }
}
// Centre x, y, z (octree space) and edge of the node cube.
void aabb(void* m, uint64_t key, float* dst) {
    if (!m || !dst) return;
    V3 lo; double e;
    node_cube(*M(m), key, lo, e);
    V3 c = lo - M(m)->origin + V3(e / 2, e / 2, e / 2);
    dst[0] = (float)c.x; dst[1] = (float)c.y; dst[2] = (float)c.z; dst[3] = (float)e;
}
// Two floats per visible node, in key order: the node's level (root 0) and the bit mask of its
// visible children (bit i for child key*8+i).
void hierarchy(void* m, float* dst) {
    if (!m || !dst) return;
    for (uint64_t key : M(m)->visible) {
        int mask = 0;
        for (int c = 0; c < 8; ++c) if (M(m)->visible_set.count(key * 8 + c)) mask |= 1 << c;
        *dst++ = (float)key_level(key);
        *dst++ = (float)mask;
    }
}
}  // namespace

// ================================================================ Importer
API void* octopcl_create_importer() { return new Importer(); }
API void* octopcl_create_octree_importer() { auto* i = new Importer(); i->kind = 1; return i; }
API void* octopcl_create_octree_db_importer() { auto* i = new Importer(); i->kind = 2; return i; }
API void octopcl_delete_importer(void* imp) { delete static_cast<Importer*>(imp); }
API void octopcl_importer_invert_YZ(void* imp, int state) { if (imp) static_cast<Importer*>(imp)->invert_yz = state != 0; }
API void octopcl_importer_normals(void* imp, int state) { if (imp) static_cast<Importer*>(imp)->normals = state != 0; }
API void octopcl_importer_bilateral_filter(void* imp, int state, float radius, float sigma_color, int neighbors) {
    if (!imp) return;
    auto* i = static_cast<Importer*>(imp);
    i->bilateral = state != 0; i->radius = radius; i->sigma = sigma_color; i->neighbours = neighbors;
}
API void octopcl_importer_import_file(void* imp, void* m, const char* file) {
    if (!imp || !m) return;
    Cloud c;
    if (!static_cast<Importer*>(imp)->load(normalise_path(file), c)) c.clear();
    M(m)->set_cloud(std::move(c));
}
API void octopcl_importer_create_db(void* imp, const char* file, const char* db) {
    if (!imp) return;
    Cloud c;
    if (static_cast<Importer*>(imp)->load(normalise_path(file), c)) db_write(normalise_path(db), c);
}

API void octopcl_import_PTS(void* m, const char* f, int inv) { import_legacy(m, f, inv, nullptr); }
API void octopcl_import_PTX(void* m, const char* f, int inv) { import_legacy(m, f, inv, nullptr); }
API void octopcl_import_E57(void* m, const char* f, int inv) {
    if (!m) return;
    set_error("E57 is not supported by this octopcl stand-in: " + normalise_path(f));
    (void)inv;
    M(m)->set_cloud(Cloud());
}
API void octopcl_import_LAS(void* m, const char* f, int inv) { import_legacy(m, f, inv, nullptr); }
API void octopcl_import_PLY(void* m, const char* f, int inv) { import_legacy(m, f, inv, nullptr); }
API void octopcl_import_CSV(void* m, const char* f, int inv) { import_legacy(m, f, inv, nullptr); }
// Read, swap YZ if asked, then q * p + t.
API void octopcl_import_and_transform_PTS(void* m, const char* f, int inv, double x, double y, double z,
                                          double qx, double qy, double qz, double qw) {
    Pose p = pose_of(x, y, z, qx, qy, qz, qw);
    import_legacy(m, f, inv, &p);
}
API void octopcl_import_and_transform_LAS(void* m, const char* f, int inv, double x, double y, double z,
                                          double qx, double qy, double qz, double qw) {
    Pose p = pose_of(x, y, z, qx, qy, qz, qw);
    import_legacy(m, f, inv, &p);
}

// ================================================================ Exporter (q * p + t, then YZ swap)
API void octopcl_export_PTS(void* m, const char* f, int inv) { if (m) write_pts(normalise_path(f), M(m)->cloud, inv != 0, nullptr); }
API void octopcl_export_LAS(void* m, const char* f, int inv) { if (m) write_las(normalise_path(f), M(m)->cloud, inv != 0, nullptr); }
API void octopcl_export_and_transform_PTS(void* m, const char* f, int inv, double x, double y, double z,
                                          double qx, double qy, double qz, double qw) {
    Pose p = pose_of(x, y, z, qx, qy, qz, qw);
    if (m) write_pts(normalise_path(f), M(m)->cloud, inv != 0, &p);
}
API void octopcl_export_and_transform_LAS(void* m, const char* f, int inv, double x, double y, double z,
                                          double qx, double qy, double qz, double qw) {
    Pose p = pose_of(x, y, z, qx, qy, qz, qw);
    if (m) write_las(normalise_path(f), M(m)->cloud, inv != 0, &p);
}

// ================================================================ DBImporter, WanDBConnector, Licence
API void octopcl_import_DB(void* m, const char* f) { if (m) load_db_into(*M(m), normalise_path(f)); }

// Stand-in for a remote database server: endPoint is a local folder (a file:// prefix is
// allowed), and <endPoint>/<dbname>[.db] is loaded into the manager; realm is not used.
API void octopcl_wan_DB(void* m, const char* dbname, const char* end_point, const char* realm) {
    (void)realm;
    if (!m) return;
    std::string dir = normalise_path(end_point), name = normalise_path(dbname);
    if (dir.compare(0, 6, "file:/") == 0) dir = dir.substr(5);  // "file://x" became "file:/x"
    if (name.size() < 3 || (name.compare(name.size() - 3, 3, ".db") && name.compare(name.size() - 3, 3, ".DB"))) name += ".db";
    load_db_into(*M(m), dir.empty() ? name : dir + (dir.back() == '/' ? "" : "/") + name);
}

API int octopcl_check_licence() { set_error(kLicence); return 0; }
API const char* octopcl_get_error_msg() { return last_error(); }

// ================================================================ point cloud (PointCloudFilter)
API void* octopcl_create_pointcloud() { return new Manager(); }
API void octopcl_delete_pointcloud(void* m) { delete M(m); }
API uint64_t octopcl_pointcloud_get_size(void* m) { return m ? M(m)->cloud.size() : 0; }
API void octopcl_pointcloud_get_points(void* m, float* dst) {
    if (m && dst) std::copy(M(m)->cloud.xyz.begin(), M(m)->cloud.xyz.end(), dst);
}
API void octopcl_pointcloud_get_RGBA32(void* m, uint8_t* dst) {
    if (m && dst) std::copy(M(m)->cloud.rgba.begin(), M(m)->cloud.rgba.end(), dst);
}

// ================================================================ OctreeServer
API void* octopcl_server_create_manager() { return new Manager(); }
API void octopcl_server_delete_manager(void* m) { delete M(m); }
API int octopcl_server_has_distance_field(void* m) { return m && M(m)->cloud.has_distance; }
API int octopcl_server_has_ambient_field(void* m) { return m && M(m)->cloud.has_ambient; }
API int octopcl_server_has_normal_field(void* m) { return m && M(m)->cloud.has_normal; }
API void octopcl_server_origin(void* m, float* x, float* y, float* z) { origin(m, x, y, z); }
API void octopcl_server_top(void* m, float* x, float* y, float* z) { top(m, x, y, z); }
API float octopcl_server_extend(void* m) { return m ? (float)M(m)->extend : 0.f; }
API uint64_t octopcl_server_get_size(void* m) { return m ? M(m)->cloud.size() : 0; }
API void octopcl_server_pc_origin(void* m, float* x, float* y, float* z) { pc_origin(m, x, y, z); }
API void octopcl_server_pc_top(void* m, float* x, float* y, float* z) { pc_top(m, x, y, z); }
API uint32_t octopcl_server_get_nb_pc(void* m, uint64_t key) { return nb_pc(m, key); }
API uint32_t octopcl_server_get_pc_size(void* m, uint64_t key, int id) { return pc_size(m, key, id); }
API void octopcl_server_get_pc_point(void* m, uint64_t key, int id, float* dst) { pc_point(m, key, id, dst); }
API void octopcl_server_get_pc_normal(void* m, uint64_t key, int id, float* dst) { pc_normal(m, key, id, dst); }
API void octopcl_server_get_pc_RGBA32(void* m, uint64_t key, int id, uint8_t* dst) { pc_rgba(m, key, id, dst); }
API void octopcl_server_get_pc_distanceRGBA32(void* m, uint64_t key, int id, int colormap, float lo, float hi, uint8_t* dst) {
    pc_field(m, key, id, 0, colormap, lo, hi, dst);
}
API void octopcl_server_get_pc_ambientRGBA32(void* m, uint64_t key, int id, uint8_t* dst) { pc_field(m, key, id, 1, 0, 0, 1, dst); }
API void octopcl_server_get_pc_scalarRGBA32(void* m, uint64_t key, int id, float lo, float hi, uint8_t* dst) {
    pc_field(m, key, id, 2, 1, lo, hi, dst);
}
API void octopcl_server_get_aabb(void* m, uint64_t key, float* dst) { aabb(m, key, dst); }
API void octopcl_server_recycle(void* m, int max_points) { if (m) recycle(*M(m), max_points); }
API uint32_t octopcl_server_get_nb_recycle_nodes(void* m) { return m ? (uint32_t)M(m)->recycled.size() : 0; }
API void octopcl_server_get_recycle_node_keys(void* m, uint64_t* dst) {
    if (m && dst) std::copy(M(m)->recycled.begin(), M(m)->recycled.end(), dst);
}
API void octopcl_server_set_downstream_chunk(void* m, int chunk) { if (m) M(m)->downstream_chunk = chunk; }
API void octopcl_server_build_visiblity(void* m, int budget, float min_px) { if (m) build_visibility(*M(m), budget, min_px); }
API uint32_t octopcl_server_get_nb_visible_nodes(void* m) { return m ? (uint32_t)M(m)->visible.size() : 0; }
API void octopcl_server_get_visible_node_keys(void* m, uint64_t* dst) {
    if (m && dst) std::copy(M(m)->visible.begin(), M(m)->visible.end(), dst);
}
API int octopcl_server_is_visible_node(void* m, uint64_t key) { return m && M(m)->visible_set.count(key) ? 1 : 0; }
API uint32_t octopcl_server_get_visible_hierarchy_size(void* m) { return m ? (uint32_t)M(m)->visible.size() : 0; }
API void octopcl_server_get_visible_hierarchy(void* m, float* dst) { hierarchy(m, dst); }
API void octopcl_server_vacuum(void* m) { if (m && !M(m)->db_path.empty()) db_vacuum(M(m)->db_path); }

// ================================================================ Octree (in-core)
API void* octopcl_octree_create_manager() { return new Manager(); }
API void octopcl_octree_delete_manager(void* m) { delete M(m); }
API void octopcl_octree_pc_origin(void* m, float* x, float* y, float* z) { pc_origin(m, x, y, z); }
API void octopcl_octree_pc_top(void* m, float* x, float* y, float* z) { pc_top(m, x, y, z); }
API int octopcl_octree_has_distance_field(void* m) { return m && M(m)->cloud.has_distance; }
API int octopcl_octree_has_ambient_field(void* m) { return m && M(m)->cloud.has_ambient; }
API void octopcl_octree_origin(void* m, float* x, float* y, float* z) { origin(m, x, y, z); }
API void octopcl_octree_top(void* m, float* x, float* y, float* z) { top(m, x, y, z); }
API float octopcl_octree_extend(void* m) { return m ? (float)M(m)->extend : 0.f; }
API uint64_t octopcl_octree_get_size(void* m) { return m ? M(m)->cloud.size() : 0; }
API uint32_t octopcl_octree_get_nb_keys(void* m) { return m ? (uint32_t)M(m)->nodes.size() : 0; }
API void octopcl_octree_get_keys(void* m, uint64_t* dst) {
    if (m && dst) for (auto& n : M(m)->nodes) *dst++ = n.first;
}
API uint32_t octopcl_octree_node_get_nb_pc(void* m, uint64_t key) { return nb_pc(m, key); }
// The node's points live in the manager, not in the node: nothing to free. Its index list stays, as
// the tree's colour queries (original, distance, ambient) read the node again after its mesh is made.
API void octopcl_octree_node_free_pc(void*, uint64_t) {}
API uint32_t octopcl_octree_node_get_pc_size(void* m, uint64_t key, int id) { return pc_size(m, key, id); }
API void octopcl_octree_node_get_pc_point(void* m, uint64_t key, int id, float* dst) { pc_point(m, key, id, dst); }
API void octopcl_octree_node_get_pc_RGBA32(void* m, uint64_t key, int id, uint8_t* dst) { pc_rgba(m, key, id, dst); }
API void octopcl_octree_get_aabb(void* m, uint64_t key, float* dst) { aabb(m, key, dst); }
API void octopcl_octree_node_get_pc_distanceRGBA32(void* m, uint64_t key, int id, int colormap, float lo, float hi, uint8_t* dst) {
    pc_field(m, key, id, 0, colormap, lo, hi, dst);
}
API void octopcl_octree_node_get_pc_ambientRGBA32(void* m, uint64_t key, int id, uint8_t* dst) { pc_field(m, key, id, 1, 0, 0, 1, dst); }
// Starts a tree from C#: cube and keys with their point counts; the points follow by import_node.
API void octopcl_octree_import_octree(void* m, float ox, float oy, float oz, float extend, int nb_keys,
                                      const uint64_t* keys, const uint64_t* sizes) {
    if (!m) return;
    Manager& mg = *M(m);
    mg.cloud.clear(); mg.rowid.clear(); mg.db_path.clear(); mg.nodes.clear(); mg.reset_streaming();
    mg.origin = V3(ox, oy, oz); mg.extend = extend;
    for (int k = 0; k < nb_keys && keys && sizes; ++k) mg.nodes[keys[k]].size = sizes[k];
}
// points are in octree space (relative to the origin), colours 4 bytes each.
API void octopcl_octree_import_node(void* m, uint64_t key, uint32_t size, const float* points, const uint8_t* colors) {
    if (!m || !points) return;
    Manager& mg = *M(m);
    Node& nd = mg.nodes[key];
    nd.idx.clear();
    for (uint32_t i = 0; i < size; ++i) {
        nd.idx.push_back((uint32_t)mg.cloud.size());
        for (int k = 0; k < 3; ++k) mg.cloud.xyz.push_back((float)(points[3 * i + k] + mg.origin[k]));
        for (int k = 0; k < 4; ++k) mg.cloud.rgba.push_back(colors ? colors[4 * i + k] : 255);
    }
    nd.size = size;
}
API void octopcl_octree_build_visiblity(void* m, int budget, float min_px) { if (m) build_visibility(*M(m), budget, min_px); }
API int octopcl_octree_is_visible_node(void* m, uint64_t key) { return octopcl_server_is_visible_node(m, key); }
API void octopcl_octree_get_visible_hierarchy(void* m, float* dst) { hierarchy(m, dst); }

// ================================================================ ViewFrustum (any manager)
API void octopcl_set_camera_intrinsics(void* m, float fov, float aspect) { if (m) { M(m)->cam.fov = fov; M(m)->cam.aspect = aspect; } }
API void octopcl_set_camera_orthographic(void* m, int ortho) { if (m) M(m)->cam.ortho = ortho != 0; }
API void octopcl_set_camera_orthographic_size(void* m, float size) { if (m) M(m)->cam.ortho_size = size; }
API void octopcl_set_camera_clip_plane(void* m, float near_clip, float far_clip) {
    if (m) { M(m)->cam.near_clip = near_clip; M(m)->cam.far_clip = far_clip; }
}
API void octopcl_set_camera_pixel_size(void* m, int height, int width) {
    if (m) { M(m)->cam.pixel_height = height; M(m)->cam.pixel_width = width; }
}
// Camera position relative to the octree origin and its orientation (Unity: looks along +Z).
API void octopcl_set_camera_position(void* m, float x, float y, float z, float qx, float qy, float qz, float qw) {
    if (m) { M(m)->cam.pos = V3(x, y, z); M(m)->cam.rot = Quat(qx, qy, qz, qw); }
}
