// Stand-in for the native octopcl point-cloud engine: the octree over a manager's cloud and the
// camera-driven visibility pass used for streaming.
//
// Octree: a cube of edge `extend` from `origin` (the minimum corner of the points), linear keys
// (root 1, child key*8+i with i = (x>=mid) | (y>=mid)<<1 | (z>=mid)<<2). Every point is in
// exactly one node: an inner node holds a level-of-detail sample (at most one point per cell of
// a small grid over its cube, up to `cap` points), the rest goes down to its children; a node
// with at most `cap` points (or at depth 20) is a leaf. cap = clamp(points / 8, 16, 8192).
//
// Visibility: nodes whose bounding sphere meets the view frustum (Unity camera: looks along its
// local +Z, vertical field of view) are taken nearest first (distance from the camera to the
// sphere), a child only once its parent was taken, children only when their projected size in
// pixels reaches minProjectedSize (the root is exempt), until the next node would exceed the point
// budget. At most `downstream_chunk` nodes not handed out before are added per pass.
#include "octopcl.hpp"

#include <algorithm>
#include <numeric>
#include <queue>

namespace octo {

static const double kPi = 3.14159265358979323846;

void Manager::reset_streaming() {
    visible.clear(); visible_set.clear(); handed_out.clear(); recycled.clear();
}

void Manager::set_cloud(Cloud&& c) {
    cloud = std::move(c);
    rowid.clear();
    db_path.clear();
    build_octree();
}

int key_level(uint64_t key) {
    int bits = 0;
    while (key > 1) { key >>= 1; ++bits; }
    return bits / 3;
}

void node_cube(const Manager& m, uint64_t key, V3& lo, double& edge) {
    int level = key_level(key);
    lo = m.origin; edge = m.extend;
    for (int l = level - 1; l >= 0; --l) {
        int c = (int)((key >> (3 * l)) & 7);
        edge /= 2;
        lo = lo + V3(c & 1 ? edge : 0, c & 2 ? edge : 0, c & 4 ? edge : 0);
    }
}

static void build_node(Manager& m, uint64_t key, const V3& lo, double edge, std::vector<uint32_t>& idx,
                       size_t cap, int level) {
    Node& nd = m.nodes[key];
    if (idx.size() <= cap || level >= 20) {
        nd.idx.swap(idx);
        nd.size = nd.idx.size();
        return;
    }
    int g = 2;
    while ((size_t)g * g * g < cap) g *= 2;
    std::vector<char> taken((size_t)g * g * g, 0);
    std::vector<uint32_t> child[8];
    double half = edge / 2;
    for (uint32_t i : idx) {
        V3 p = m.cloud.point(i) - lo;
        int cell[3];
        for (int k = 0; k < 3; ++k) cell[k] = std::min(g - 1, std::max(0, (int)(p[k] / edge * g)));
        size_t ci = ((size_t)cell[2] * g + cell[1]) * g + cell[0];
        if (!taken[ci] && nd.idx.size() < cap) { taken[ci] = 1; nd.idx.push_back(i); continue; }
        int c = (p.x >= half ? 1 : 0) | (p.y >= half ? 2 : 0) | (p.z >= half ? 4 : 0);
        child[c].push_back(i);
    }
    nd.size = nd.idx.size();
    std::vector<uint32_t>().swap(idx);
    for (int c = 0; c < 8; ++c)
        if (!child[c].empty())
            build_node(m, key * 8 + c, lo + V3(c & 1 ? half : 0, c & 2 ? half : 0, c & 4 ? half : 0), half,
                       child[c], cap, level + 1);
}

void Manager::build_octree() {
    nodes.clear();
    reset_streaming();
    size_t n = cloud.size();
    V3 lo, hi;
    cloud.bounds(lo, hi);
    origin = lo;
    extend = std::max({hi.x - lo.x, hi.y - lo.y, hi.z - lo.z});
    if (extend <= 0) extend = n ? 1.0 : 0.0;
    if (!n) return;
    size_t cap = std::min<size_t>(8192, std::max<size_t>(16, n / 8));
    std::vector<uint32_t> all(n);
    std::iota(all.begin(), all.end(), 0u);
    build_node(*this, 1, origin, extend, all, cap, 0);
}

// Frustum test of a node's bounding sphere in octree space; gives its distance and pixel size.
static bool in_view(const Manager& m, uint64_t key, double& dist, double& pixels) {
    const Camera& cam = m.cam;
    V3 lo; double e;
    node_cube(m, key, lo, e);
    V3 centre = lo - m.origin + V3(e / 2, e / 2, e / 2);
    V3 v = cam.rot.inverse_rotate(centre - cam.pos);  // camera space: x right, y up, z forward
    double r = e * std::sqrt(3.0) / 2;
    if (v.z + r < cam.near_clip || v.z - r > cam.far_clip) return false;
    double d = norm(v);
    dist = std::max(0.0, d - r);
    if (cam.ortho) {
        if (std::fabs(v.x) > cam.ortho_size * cam.aspect + r || std::fabs(v.y) > cam.ortho_size + r) return false;
        pixels = e / (2 * cam.ortho_size) * cam.pixel_height;
        return true;
    }
    double tv = std::tan(cam.fov * kPi / 360.0), th = tv * cam.aspect;
    double sh = std::sqrt(1 + th * th), sv = std::sqrt(1 + tv * tv);
    if ((v.x - th * v.z) / sh > r || (-v.x - th * v.z) / sh > r) return false;
    if ((v.y - tv * v.z) / sv > r || (-v.y - tv * v.z) / sv > r) return false;
    pixels = d <= r ? 1e30 : e / (2 * d * tv) * cam.pixel_height;
    return true;
}

void build_visibility(Manager& m, int budget, float min_projected_size) {
    ++m.pass;
    m.visible.clear();
    m.visible_set.clear();
    if (m.nodes.empty() || budget <= 0) return;
    typedef std::pair<double, uint64_t> Item;  // (distance, key), nearest on top
    std::priority_queue<Item, std::vector<Item>, std::greater<Item>> queue;
    double dist, px;
    if (in_view(m, 1, dist, px)) queue.push({dist, 1});
    long long used = 0;
    int fresh = 0;
    while (!queue.empty()) {
        uint64_t key = queue.top().second;
        queue.pop();
        const Node& nd = m.nodes.at(key);
        if (used + (long long)nd.size > budget) break;
        bool is_new = m.handed_out.find(key) == m.handed_out.end();
        if (is_new && m.downstream_chunk > 0 && fresh >= m.downstream_chunk) continue;
        used += (long long)nd.size;
        if (is_new) ++fresh;
        m.visible_set.insert(key);
        m.handed_out[key] = m.pass;
        for (int c = 0; c < 8; ++c) {
            uint64_t ck = key * 8 + c;
            if (m.nodes.count(ck) && in_view(m, ck, dist, px) && px >= min_projected_size) queue.push({dist, ck});
        }
    }
    m.visible.assign(m.visible_set.begin(), m.visible_set.end());
}

// Drops nodes handed out before and not visible now, least recently visible first (finer nodes
// first among equals), until the handed-out nodes hold at most max_points points.
void recycle(Manager& m, long long max_points) {
    m.recycled.clear();
    long long total = 0;
    for (auto& h : m.handed_out) total += (long long)m.nodes[h.first].size;
    if (total <= max_points) return;
    std::vector<std::pair<uint64_t, uint64_t>> cand;  // (last visible pass, key)
    for (auto& h : m.handed_out)
        if (!m.visible_set.count(h.first)) cand.push_back({h.second, h.first});
    std::sort(cand.begin(), cand.end(), [](const std::pair<uint64_t, uint64_t>& a, const std::pair<uint64_t, uint64_t>& b) {
        return a.first != b.first ? a.first < b.first : a.second > b.second;  // equally old: finer nodes first
    });
    for (auto& c : cand) {
        if (total <= max_points) break;
        m.recycled.push_back(c.second);
        total -= (long long)m.nodes[c.second].size;
        m.handed_out.erase(c.second);
    }
}

}  // namespace octo
