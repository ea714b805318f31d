// Stand-in for the native octopcl point-cloud engine: box and distance selections, the
// cloud-to-mesh and cloud-to-cloud distance tools and the interference (clash) scene, with their
// C entry points. Distances are Euclidean in world units; a BVH over the posed triangles serves
// the nearest-triangle searches and a kd-tree the nearest-point searches.
#include "octopcl.hpp"

#include <algorithm>

#define API extern "C" __attribute__((visibility("default")))

using namespace octo;

namespace {
Manager* M(void* h) { return static_cast<Manager*>(h); }

// ---------------------------------------------------------------- triangles and their BVH
struct Tri {
    V3 a, b, c, na, nb, nc, fn;  // posed corners, posed vertex normals, face normal
    bool has_n = false;
};

// Closest point on triangle abc to p, with its barycentric weights (u, v, w) for a, b, c.
V3 closest_on_tri(const V3& p, const Tri& t, double& u, double& v, double& w) {
    V3 ab = t.b - t.a, ac = t.c - t.a, ap = p - t.a;
    double d1 = dot(ab, ap), d2 = dot(ac, ap);
    if (d1 <= 0 && d2 <= 0) { u = 1; v = w = 0; return t.a; }
    V3 bp = p - t.b;
    double d3 = dot(ab, bp), d4 = dot(ac, bp);
    if (d3 >= 0 && d4 <= d3) { v = 1; u = w = 0; return t.b; }
    double vc = d1 * d4 - d3 * d2;
    if (vc <= 0 && d1 >= 0 && d3 <= 0) { double s = d1 / (d1 - d3); u = 1 - s; v = s; w = 0; return t.a + ab * s; }
    V3 cp = p - t.c;
    double d5 = dot(ab, cp), d6 = dot(ac, cp);
    if (d6 >= 0 && d5 <= d6) { w = 1; u = v = 0; return t.c; }
    double vb = d5 * d2 - d1 * d6;
    if (vb <= 0 && d2 >= 0 && d6 <= 0) { double s = d2 / (d2 - d6); u = 1 - s; w = s; v = 0; return t.a + ac * s; }
    double va = d3 * d6 - d5 * d4;
    if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0) {
        double s = (d4 - d3) / ((d4 - d3) + (d5 - d6)); u = 0; v = 1 - s; w = s; return t.b + (t.c - t.b) * s;
    }
    double den = 1 / (va + vb + vc);
    v = vb * den; w = vc * den; u = 1 - v - w;
    return t.a + ab * v + ac * w;
}

struct Bvh {
    struct BN { V3 lo, hi; int left = -1, right = -1; uint32_t b = 0, e = 0; };
    std::vector<Tri> tris;
    std::vector<BN> nodes;
    std::vector<uint32_t> order;

    int build_rec(uint32_t b, uint32_t e) {
        BN n; n.b = b; n.e = e;
        n.lo = V3(1e300, 1e300, 1e300); n.hi = V3(-1e300, -1e300, -1e300);
        V3 clo = n.lo, chi = n.hi;
        for (uint32_t i = b; i < e; ++i) {
            const Tri& t = tris[order[i]];
            for (const V3* q : {&t.a, &t.b, &t.c}) {
                n.lo = V3(std::min(n.lo.x, q->x), std::min(n.lo.y, q->y), std::min(n.lo.z, q->z));
                n.hi = V3(std::max(n.hi.x, q->x), std::max(n.hi.y, q->y), std::max(n.hi.z, q->z));
            }
            V3 c = (t.a + t.b + t.c) * (1.0 / 3);
            clo = V3(std::min(clo.x, c.x), std::min(clo.y, c.y), std::min(clo.z, c.z));
            chi = V3(std::max(chi.x, c.x), std::max(chi.y, c.y), std::max(chi.z, c.z));
        }
        int ni = (int)nodes.size();
        nodes.push_back(n);
        if (e - b <= 4) return ni;
        int axis = 0;
        for (int k = 1; k < 3; ++k) if (chi[k] - clo[k] > chi[axis] - clo[axis]) axis = k;
        uint32_t mid = (b + e) / 2;
        std::nth_element(order.begin() + b, order.begin() + mid, order.begin() + e, [&](uint32_t x, uint32_t y) {
            const Tri &s = tris[x], &t = tris[y];
            return s.a[axis] + s.b[axis] + s.c[axis] < t.a[axis] + t.b[axis] + t.c[axis];
        });
        int l = build_rec(b, mid), r = build_rec(mid, e);
        nodes[ni].left = l; nodes[ni].right = r;
        return ni;
    }
    void build() {
        nodes.clear();
        order.resize(tris.size());
        for (size_t i = 0; i < order.size(); ++i) order[i] = (uint32_t)i;
        if (!tris.empty()) build_rec(0, (uint32_t)tris.size());
    }
    static double box_d2(const V3& p, const BN& n) {
        double d = 0;
        for (int k = 0; k < 3; ++k) {
            double e = p[k] < n.lo[k] ? n.lo[k] - p[k] : p[k] > n.hi[k] ? p[k] - n.hi[k] : 0;
            d += e * e;
        }
        return d;
    }
    // Nearest triangle to p closer than sqrt(best_d2) (pass a huge value for any).
    bool nearest(const V3& p, double& best_d2, uint32_t& best, V3& best_cp, double bary[3]) const {
        if (nodes.empty()) return false;
        bool found = false;
        int stack[128], sp = 0;
        stack[sp++] = 0;
        while (sp) {
            const BN& n = nodes[stack[--sp]];
            if (box_d2(p, n) >= best_d2) continue;
            if (n.left < 0) {
                for (uint32_t i = n.b; i < n.e; ++i) {
                    double u, v, w;
                    V3 cp = closest_on_tri(p, tris[order[i]], u, v, w);
                    V3 d = p - cp;
                    double d2 = dot(d, d);
                    if (d2 < best_d2) { best_d2 = d2; best = order[i]; best_cp = cp; bary[0] = u; bary[1] = v; bary[2] = w; found = true; }
                }
                continue;
            }
            double dl = box_d2(p, nodes[n.left]), dr = box_d2(p, nodes[n.right]);
            if (sp + 2 > 128) continue;
            if (dl < dr) { stack[sp++] = n.right; stack[sp++] = n.left; }
            else { stack[sp++] = n.left; stack[sp++] = n.right; }
        }
        return found;
    }
};

// Adds a mesh posed as world = t + q * (s * v); normals become q * (n / s), normalised.
void add_triangles(std::vector<Tri>& out, int nv, const float* v, const float* nrm, int nt, const int* idx,
                   const Pose& pose, const V3& s) {
    if (!v || !idx) return;
    auto vert = [&](int i) { return pose.apply(mul(V3(v[3 * i], v[3 * i + 1], v[3 * i + 2]), s)); };
    auto normal = [&](int i) {
        V3 n = pose.q.rotate(V3(nrm[3 * i] / (s.x ? s.x : 1), nrm[3 * i + 1] / (s.y ? s.y : 1), nrm[3 * i + 2] / (s.z ? s.z : 1)));
        double l = norm(n);
        return l > 0 ? n * (1 / l) : n;
    };
    for (int t = 0; t < nt; ++t) {
        int i0 = idx[3 * t], i1 = idx[3 * t + 1], i2 = idx[3 * t + 2];
        if (i0 < 0 || i1 < 0 || i2 < 0 || i0 >= nv || i1 >= nv || i2 >= nv) continue;
        Tri tr;
        tr.a = vert(i0); tr.b = vert(i1); tr.c = vert(i2);
        V3 fn = cross(tr.b - tr.a, tr.c - tr.a);
        double l = norm(fn);
        if (l <= 0) continue;  // degenerate
        tr.fn = fn * (1 / l);
        if (nrm) { tr.has_n = true; tr.na = normal(i0); tr.nb = normal(i1); tr.nc = normal(i2); }
        out.push_back(tr);
    }
}

struct Stats {
    float min = 0, max = 0, mean = 0, variance = 0;
    void of(const std::vector<float>& d) {
        *this = Stats();
        if (d.empty()) return;
        double lo = d[0], hi = d[0], sum = 0, sq = 0;
        for (float x : d) { lo = std::min(lo, (double)x); hi = std::max(hi, (double)x); sum += x; }
        double mean_d = sum / d.size();
        for (float x : d) sq += (x - mean_d) * (x - mean_d);
        min = (float)lo; max = (float)hi; mean = (float)mean_d; variance = (float)(sq / d.size());
    }
};

// Stores distances as the distance field of the cloud and, when `server` is a manager with the
// same points loaded from a .db, in that manager and its database too.
void store_distance(Manager* cloud, void* server, const std::vector<float>& d) {
    cloud->cloud.distance = d;
    cloud->cloud.has_distance = true;
    Manager* s = M(server);
    if (!s || s->cloud.size() != d.size()) return;
    if (s != cloud) { s->cloud.distance = d; s->cloud.has_distance = true; }
    if (!s->db_path.empty() && s->rowid.size() == d.size()) db_store_distance(s->db_path, s->rowid, d);
}

struct Box { V3 lo, hi; Pose pose; };
bool inside(const Box& b, const V3& p) {
    V3 q = b.pose.q.inverse_rotate(p - b.pose.t);
    return q.x >= b.lo.x && q.x <= b.hi.x && q.y >= b.lo.y && q.y <= b.hi.y && q.z >= b.lo.z && q.z <= b.hi.z;
}
std::vector<uint32_t> select(const Cloud& c, const Box* b, bool want_inside) {
    std::vector<uint32_t> idx;
    for (size_t i = 0; i < c.size(); ++i)
        if (b && inside(*b, c.point(i)) == want_inside) idx.push_back((uint32_t)i);
    return idx;
}

struct DistanceSel { float min = 0, max = 0; };
struct C2M { std::vector<Tri> tris; Bvh bvh; bool ready = false; Manager* cloud = nullptr; float grid = 0; Stats stats; };
struct C2C { Manager* slot[2] = {nullptr, nullptr}; float grid = 0, grid_interpolate = 0; Stats stats; };

struct Scene {
    struct Mesh { std::vector<float> v; std::vector<int> idx; V3 scale = V3(1, 1, 1); Pose pose; };
    struct Pc { std::vector<float> xyz; Pose pose; };
    float resolution = 0.01f;
    int min_points = 1;
    std::map<int, Mesh> meshes;
    std::map<int, Pc> clouds;
    std::map<std::pair<int, int>, bool> on, hit;  // (cloud uid, mesh uid)
};
}  // namespace

// ================================================================ BoxSelection
// A point p (cloud raw coordinates) is inside when q^-1 * (p - t) lies between the corners.
API void* octopcl_create_box() { return new Box(); }
API void octopcl_delete_box(void* b) { delete static_cast<Box*>(b); }
API void octopcl_set_box(void* b, float ox, float oy, float oz, float tx, float ty, float tz, float px, float py, float pz,
                         float qx, float qy, float qz, float qw) {
    if (!b) return;
    Box& box = *static_cast<Box*>(b);
    box.lo = V3(std::min(ox, tx), std::min(oy, ty), std::min(oz, tz));
    box.hi = V3(std::max(ox, tx), std::max(oy, ty), std::max(oz, tz));
    box.pose.t = V3(px, py, pz);
    box.pose.q = Quat(qx, qy, qz, qw);
}
API void octopcl_crop(void* dst, void* src, void* b) {
    if (dst && src) M(dst)->set_cloud(M(src)->cloud.subset(select(M(src)->cloud, static_cast<Box*>(b), true)));
}
API void octopcl_octree_crop(void* dst, void* src, void* b) { octopcl_crop(dst, src, b); }
API void octopcl_server_crop(const char* path, void* src, void* b) {
    if (src) db_write(normalise_path(path), M(src)->cloud.subset(select(M(src)->cloud, static_cast<Box*>(b), true)));
}
API void octopcl_remove_points(void* m, void* b) {
    if (m && b) M(m)->set_cloud(M(m)->cloud.subset(select(M(m)->cloud, static_cast<Box*>(b), false)));
}
API void octopcl_octree_remove_points(void* m, void* b) { octopcl_remove_points(m, b); }
// Deletes the rows inside the box from the manager's .db, then reloads it.
API void octopcl_server_remove_points(void* m, void* b) {
    if (!m || !b) return;
    Manager& mg = *M(m);
    if (mg.db_path.empty() || mg.rowid.size() != mg.cloud.size()) { octopcl_remove_points(m, b); return; }
    std::vector<int64_t> ids;
    for (uint32_t i : select(mg.cloud, static_cast<Box*>(b), true)) ids.push_back(mg.rowid[i]);
    std::string path = mg.db_path;
    if (db_delete_rows(path, ids)) load_db_into(mg, path);
}

// ================================================================ DistanceSelection
API void* octopcl_create_distance_selection() { return new DistanceSel(); }
API void octopcl_delete_distance_selection(void* s) { delete static_cast<DistanceSel*>(s); }
// Writes a new .db with the points whose distance field lies in [min, max].
API void octopcl_server_distance_crop(const char* path, void* src, void* sel, float min_d, float max_d) {
    if (!src) return;
    if (sel) { static_cast<DistanceSel*>(sel)->min = min_d; static_cast<DistanceSel*>(sel)->max = max_d; }
    const Cloud& c = M(src)->cloud;
    std::vector<uint32_t> idx;
    if (!c.has_distance) set_error("Distance crop: the cloud has no distance field");
    else for (size_t i = 0; i < c.size(); ++i) if (c.distance[i] >= min_d && c.distance[i] <= max_d) idx.push_back((uint32_t)i);
    db_write(normalise_path(path), c.subset(idx));
}

// ================================================================ Cloud2MeshTool
API void* octopcl_cloud2mesh_create_manager() { return new C2M(); }
API void octopcl_cloud2mesh_delete_manager(void* t) { delete static_cast<C2M*>(t); }
API void octopcl_cloud2mesh_clear(void* t) { if (t) { static_cast<C2M*>(t)->tris.clear(); static_cast<C2M*>(t)->ready = false; } }
API void octopcl_cloud2mesh_add_mesh(void* t, int nv, const float* v, const float* n, int nt, const int* idx,
                                     float px, float py, float pz, float qx, float qy, float qz, float qw,
                                     float sx, float sy, float sz) {
    if (!t) return;
    Pose pose; pose.t = V3(px, py, pz); pose.q = Quat(qx, qy, qz, qw);
    add_triangles(static_cast<C2M*>(t)->tris, nv, v, n, nt, idx, pose, V3(sx, sy, sz));
    static_cast<C2M*>(t)->ready = false;
}
API void octopcl_cloud2mesh_setOctreeServer(void* t, void* m) { if (t) static_cast<C2M*>(t)->cloud = M(m); }
// Builds the BVH over the posed triangles (grid_size is kept; the BVH needs no cell size).
API void octopcl_cloud2mesh_init(void* t, float grid_size) {
    if (!t) return;
    C2M& c = *static_cast<C2M*>(t);
    c.grid = grid_size;
    c.bvh.tris = c.tris;
    c.bvh.build();
    c.ready = true;
}
// For each cloud point posed as q * p + t: distance to the nearest triangle, negative behind it
// (against the face normal, or the interpolated vertex normal when normals were given) if signed.
API void octopcl_cloud2mesh_distance(void* t, void* server, int signed_distance, float px, float py, float pz,
                                     float qx, float qy, float qz, float qw) {
    if (!t) return;
    C2M& c = *static_cast<C2M*>(t);
    if (!c.cloud) return;
    if (!c.ready) octopcl_cloud2mesh_init(t, c.grid);
    if (c.bvh.tris.empty()) { c.stats = Stats(); return; }
    Pose pose; pose.t = V3(px, py, pz); pose.q = Quat(qx, qy, qz, qw);
    const Cloud& cl = c.cloud->cloud;
    std::vector<float> d(cl.size());
    for (size_t i = 0; i < cl.size(); ++i) {
        V3 w = pose.apply(cl.point(i)), cp;
        double d2 = 1e300, bary[3];
        uint32_t ti = 0;
        c.bvh.nearest(w, d2, ti, cp, bary);
        double dist = std::sqrt(d2);
        if (signed_distance) {
            const Tri& tr = c.bvh.tris[ti];
            V3 n = tr.has_n ? tr.na * bary[0] + tr.nb * bary[1] + tr.nc * bary[2] : tr.fn;
            if (dot(w - cp, n) < 0) dist = -dist;
        }
        d[i] = (float)dist;
    }
    store_distance(c.cloud, server, d);
    c.stats.of(d);
}
API void octopcl_cloud2mesh_report(void* t, float* mn, float* mx, float* mean, float* var) {
    if (!t) return;
    const Stats& s = static_cast<C2M*>(t)->stats;
    *mn = s.min; *mx = s.max; *mean = s.mean; *var = s.variance;
}

// ================================================================ Cloud2CloudTool
API void* octopcl_cloud2cloud_create_manager() { return new C2C(); }
API void octopcl_cloud2cloud_delete_manager(void* t) { delete static_cast<C2C*>(t); }
API void octopcl_cloud2cloud_setOctreeServer(void* t, void* m, int slot) {
    if (t && slot >= 0 && slot < 2) static_cast<C2C*>(t)->slot[slot] = M(m);
}
// The sizes are kept; the nearest-point search is an exact kd-tree search.
API void octopcl_cloud2cloud_init(void* t, float grid_size, float grid_size_interpolate) {
    if (t) { static_cast<C2C*>(t)->grid = grid_size; static_cast<C2C*>(t)->grid_interpolate = grid_size_interpolate; }
}
// For each point of cloud 2 (slot 1, posed by pose 2): distance to the nearest point of cloud 1
// (slot 0, posed by pose 1), stored as cloud 2's distance field.
API void octopcl_cloud2cloud_distance(void* t, void* server2, float p1x, float p1y, float p1z, float q1x, float q1y, float q1z, float q1w,
                                      float p2x, float p2y, float p2z, float q2x, float q2y, float q2z, float q2w) {
    if (!t) return;
    C2C& c = *static_cast<C2C*>(t);
    if (!c.slot[0] || !c.slot[1]) return;
    Pose a; a.t = V3(p1x, p1y, p1z); a.q = Quat(q1x, q1y, q1z, q1w);
    Pose b; b.t = V3(p2x, p2y, p2z); b.q = Quat(q2x, q2y, q2z, q2w);
    const Cloud &c1 = c.slot[0]->cloud, &c2 = c.slot[1]->cloud;
    if (c1.size() == 0) { c.stats = Stats(); return; }
    std::vector<float> w1(c1.xyz.size());
    for (size_t i = 0; i < c1.size(); ++i) {
        V3 p = a.apply(c1.point(i));
        w1[3 * i] = (float)p.x; w1[3 * i + 1] = (float)p.y; w1[3 * i + 2] = (float)p.z;
    }
    KdTree tree;
    tree.build(w1.data(), c1.size());
    std::vector<float> d(c2.size());
    for (size_t i = 0; i < c2.size(); ++i) {
        V3 p = b.apply(c2.point(i));
        float q[3] = {(float)p.x, (float)p.y, (float)p.z}, d2 = 0;
        uint32_t j;
        tree.nearest(q, j, d2);
        V3 e = p - V3(w1[3 * j], w1[3 * j + 1], w1[3 * j + 2]);  // exact in double
        d[i] = (float)norm(e);
    }
    store_distance(c.slot[1], server2, d);
    c.stats.of(d);
}
API void octopcl_cloud2cloud_report(void* t, float* mn, float* mx, float* mean, float* var) {
    if (!t) return;
    const Stats& s = static_cast<C2C*>(t)->stats;
    *mn = s.min; *mx = s.max; *mean = s.mean; *var = s.variance;
}

// ================================================================ InterferenceScene
API void* octopcl_interference_create_scene_manager() { return new Scene(); }
API void octopcl_interference_delete_scene_manager(void* s) { delete static_cast<Scene*>(s); }
API void octopcl_interference_set_params(void* s, float resolution, int min_points) {
    if (s) { static_cast<Scene*>(s)->resolution = resolution; static_cast<Scene*>(s)->min_points = min_points; }
}
API void octopcl_interference_add_octree(void* s, int uid, void* m) {
    if (s && m) static_cast<Scene*>(s)->clouds[uid].xyz = M(m)->cloud.xyz;
}
API void octopcl_interference_add_octree_server(void* s, int uid, const char* path) {
    if (!s) return;
    Cloud c;
    db_read(normalise_path(path), c, nullptr);
    static_cast<Scene*>(s)->clouds[uid].xyz = c.xyz;
}
API void octopcl_interference_add_mesh(void* s, int uid, int nv, const float* v, int nt, const int* idx, float sx, float sy, float sz) {
    if (!s || !v || !idx) return;
    Scene::Mesh& m = static_cast<Scene*>(s)->meshes[uid];
    m.v.assign(v, v + 3 * std::max(0, nv));
    m.idx.assign(idx, idx + 3 * std::max(0, nt));
    m.scale = V3(sx, sy, sz);
}
API void octopcl_interference_set_mesh_position(void* s, int uid, float x, float y, float z, float qx, float qy, float qz, float qw) {
    if (s) { auto& p = static_cast<Scene*>(s)->meshes[uid].pose; p.t = V3(x, y, z); p.q = Quat(qx, qy, qz, qw); }
}
API void octopcl_interference_set_octree_position(void* s, int uid, float x, float y, float z, float qx, float qy, float qz, float qw) {
    if (s) { auto& p = static_cast<Scene*>(s)->clouds[uid].pose; p.t = V3(x, y, z); p.q = Quat(qx, qy, qz, qw); }
}
API void octopcl_interference_set_intersection_query(void* s, int cloud, int mesh, int on) {
    if (s) static_cast<Scene*>(s)->on[{cloud, mesh}] = on != 0;
}
// For each query switched on: intersected when at least min_points posed cloud points lie within
// `resolution` of the posed, scaled mesh triangles.
API void octopcl_interference_update(void* s) {
    if (!s) return;
    Scene& sc = *static_cast<Scene*>(s);
    std::map<int, Bvh> bvhs;
    for (auto& q : sc.on) {
        bool hit = false;
        auto ci = sc.clouds.find(q.first.first);
        auto mi = sc.meshes.find(q.first.second);
        if (q.second && ci != sc.clouds.end() && mi != sc.meshes.end()) {
            Bvh& bvh = bvhs[mi->first];
            if (bvh.nodes.empty()) {
                const Scene::Mesh& m = mi->second;
                add_triangles(bvh.tris, (int)m.v.size() / 3, m.v.data(), nullptr, (int)m.idx.size() / 3, m.idx.data(), m.pose, m.scale);
                bvh.build();
            }
            const Scene::Pc& pc = ci->second;
            double r2 = (double)sc.resolution * sc.resolution;
            long long count = 0;
            if (!bvh.nodes.empty())
                for (size_t i = 0; i < pc.xyz.size() / 3 && count < sc.min_points; ++i) {
                    V3 w = pc.pose.apply(V3(pc.xyz[3 * i], pc.xyz[3 * i + 1], pc.xyz[3 * i + 2])), cp;
                    if (Bvh::box_d2(w, bvh.nodes[0]) > r2) continue;
                    double d2 = r2 * (1 + 1e-9) + 1e-30, bary[3];
                    uint32_t ti;
                    if (bvh.nearest(w, d2, ti, cp, bary)) ++count;
                }
            hit = count >= sc.min_points;
        }
        sc.hit[q.first] = hit;
    }
}
API int octopcl_interference_is_intersected(void* s, int cloud, int mesh) {
    if (!s) return 0;
    auto& h = static_cast<Scene*>(s)->hit;
    auto it = h.find({cloud, mesh});
    return it != h.end() && it->second ? 1 : 0;
}
