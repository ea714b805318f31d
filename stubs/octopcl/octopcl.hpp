// Stand-in for the native octopcl point-cloud engine (shared declarations): one cloud model for
// every manager kind (plain point cloud, in-core octree, streamed .db server), the octree with its
// camera and visibility state, and the readers, writers, database and search helpers.
#pragma once
#include <cmath>
#include <cstdint>
#include <functional>
#include <map>
#include <set>
#include <string>
#include <utility>
#include <vector>

namespace octo {

// ---- small maths (Unity conventions: left-handed, quaternion x, y, z, w) ----
struct V3 {
    double x = 0, y = 0, z = 0;
    V3() = default;
    V3(double a, double b, double c) : x(a), y(b), z(c) {}
    V3 operator+(const V3& o) const { return {x + o.x, y + o.y, z + o.z}; }
    V3 operator-(const V3& o) const { return {x - o.x, y - o.y, z - o.z}; }
    V3 operator*(double s) const { return {x * s, y * s, z * s}; }
    double operator[](int i) const { return i == 0 ? x : i == 1 ? y : z; }
};
inline double dot(const V3& a, const V3& b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
inline V3 cross(const V3& a, const V3& b) { return {a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x}; }
inline double norm(const V3& a) { return std::sqrt(dot(a, a)); }
inline V3 mul(const V3& a, const V3& b) { return {a.x * b.x, a.y * b.y, a.z * b.z}; }

struct Quat {
    double x = 0, y = 0, z = 0, w = 1;
    Quat() = default;
    // Normalised on construction; a zero quaternion becomes the identity.
    Quat(double a, double b, double c, double d) : x(a), y(b), z(c), w(d) {
        double n = std::sqrt(x * x + y * y + z * z + w * w);
        if (n < 1e-12) { x = y = z = 0; w = 1; } else { x /= n; y /= n; z /= n; w /= n; }
    }
    V3 rotate(const V3& v) const {  // q * v
        V3 u(x, y, z);
        V3 t = cross(u, v) * 2.0;
        return v + t * w + cross(u, t);
    }
    V3 inverse_rotate(const V3& v) const { return Quat(-x, -y, -z, w).rotate(v); }
};

// A rigid pose: world = q * p + t.
struct Pose {
    V3 t; Quat q;
    V3 apply(const V3& p) const { return q.rotate(p) + t; }
};

// ---- the cloud model ----
struct Cloud {
    std::vector<float> xyz;        // 3 per point, the cloud's own (raw) coordinates
    std::vector<uint8_t> rgba;     // 4 per point
    std::vector<float> normal;     // 3 per point when has_normal
    std::vector<float> distance, ambient, scalar;  // 1 per point when the flag is set
    bool has_normal = false, has_distance = false, has_ambient = false, has_scalar = false;

    size_t size() const { return xyz.size() / 3; }
    V3 point(size_t i) const { return {xyz[3 * i], xyz[3 * i + 1], xyz[3 * i + 2]}; }
    void clear() { *this = Cloud(); }
    // Appends point i of src (fields this cloud lacks are taken from src's flags on the first add).
    void copy_flags(const Cloud& src) {
        has_normal = src.has_normal; has_distance = src.has_distance;
        has_ambient = src.has_ambient; has_scalar = src.has_scalar;
    }
    void push_from(const Cloud& src, size_t i);
    Cloud subset(const std::vector<uint32_t>& idx) const;
    void bounds(V3& lo, V3& hi) const;  // min and max corner (zeros when empty)
};

// ---- octree (linear keys: root 1, child key*8+i, i = (x>=mid) | (y>=mid)<<1 | (z>=mid)<<2) ----
struct Node {
    std::vector<uint32_t> idx;  // indices of this node's points in the manager's cloud
    uint64_t size = 0;          // point count used for the budget (kept when the points are freed)
};

struct Camera {
    double fov = 60, aspect = 1, ortho_size = 5, near_clip = 0.3, far_clip = 1000;
    bool ortho = false;
    int pixel_height = 1080, pixel_width = 1920;
    V3 pos; Quat rot;  // octree space: relative to the octree origin
};

// Every manager kind is this one struct: a cloud, its octree and the streaming state.
struct Manager {
    Cloud cloud;
    std::vector<int64_t> rowid;  // .db row id of each point when loaded from a database
    std::string db_path;         // the .db this manager was loaded from ("" otherwise)
    V3 origin; double extend = 0;
    std::map<uint64_t, Node> nodes;
    Camera cam;
    std::vector<uint64_t> visible;                // keys of the last visibility pass, in key order
    std::set<uint64_t> visible_set;
    std::map<uint64_t, uint64_t> handed_out;      // key -> last pass in which it was visible
    std::vector<uint64_t> recycled;
    uint64_t pass = 0;
    int downstream_chunk = 0;

    void set_cloud(Cloud&& c);  // replaces the points and rebuilds the octree
    void build_octree();
    void reset_streaming();
};

int key_level(uint64_t key);
void node_cube(const Manager& m, uint64_t key, V3& lo, double& edge);  // raw coordinates
void build_visibility(Manager& m, int budget, float min_projected_size);
void recycle(Manager& m, long long max_points);

// ---- errors and progress ----
void set_error(const std::string& msg);
const char* last_error();
extern std::function<void(const char* stage, double fraction)> g_progress;  // converter only
std::string normalise_path(const char* p);

// ---- readers / writers (return false and set the error on failure) ----
bool read_cloud(const std::string& path, bool invert_yz, Cloud& out);
bool write_pts(const std::string& path, const Cloud& c, bool invert_yz, const Pose* pose);
bool write_las(const std::string& path, const Cloud& c, bool invert_yz, const Pose* pose);
void apply_pose(Cloud& c, const Pose& pose);
void swap_yz(Cloud& c);
void estimate_normals(Cloud& c, int k);
void bilateral_filter(Cloud& c, float radius, float sigma, int neighbours);

// ---- database ----
bool db_write(const std::string& path, const Cloud& c);
bool db_read(const std::string& path, Cloud& c, std::vector<int64_t>* rowid);
bool db_delete_rows(const std::string& path, const std::vector<int64_t>& rowid);
bool db_store_distance(const std::string& path, const std::vector<int64_t>& rowid, const std::vector<float>& d);
bool db_vacuum(const std::string& path);
bool load_db_into(Manager& m, const std::string& path);

// ---- nearest-neighbour search over points ----
class KdTree {
public:
    void build(const float* xyz, size_t n);
    // k nearest points, nearest first (indices and squared distances).
    void knn(const float* q, size_t k, std::vector<uint32_t>& idx, std::vector<float>& d2) const;
    bool nearest(const float* q, uint32_t& idx, float& d2) const;
    size_t size() const { return perm_.size(); }
    const std::vector<uint32_t>& order() const { return perm_; }  // indices in tree (spatial) order
private:
    struct N { int axis; float split; uint32_t a, b; };  // leaf: axis -1, [a, b) in perm_
    uint32_t build_rec(uint32_t b, uint32_t e);
    void knn_rec(uint32_t ni, const float* q, size_t k, std::vector<std::pair<float, uint32_t>>& heap) const;
    const float* p_ = nullptr;
    mutable std::vector<std::pair<float, uint32_t>> heap_;
    std::vector<uint32_t> perm_;
    std::vector<float> sorted_;
    std::vector<N> nodes_;
};

}  // namespace octo
