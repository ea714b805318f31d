// Stand-in for the native octopcl point-cloud engine: the cloud model, its file readers (PTS,
// PTX, CSV, PLY ascii and binary little-endian, LAS 1.0-1.4 point formats 0-3; E57 and LAZ are
// refused), its writers (PTS, LAS point format 2), normal estimation, the bilateral filter and the
// kd-tree used for neighbour searches.
#include "octopcl.hpp"

#include <algorithm>
#include <cctype>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <sstream>

namespace octo {

// ---------------------------------------------------------------- errors, paths, progress
static std::string g_error = "No octopcl licence: this stand-in always refuses";
void set_error(const std::string& msg) { g_error = msg; }
const char* last_error() { return g_error.c_str(); }
std::function<void(const char*, double)> g_progress;

// Paths from the C# side may use '\\' (Windows style) and doubled separators.
std::string normalise_path(const char* p) {
    std::string s = p ? p : "", out;
    for (char c : s) {
        if (c == '\\') c = '/';
        if (c == '/' && !out.empty() && out.back() == '/') continue;
        out += c;
    }
    return out;
}

static std::string lower_ext(const std::string& path) {
    size_t dot = path.find_last_of('.');
    if (dot == std::string::npos || path.find('/', dot) != std::string::npos) return "";
    std::string e = path.substr(dot);
    for (auto& c : e) c = (char)std::tolower((unsigned char)c);
    return e;
}

// ---------------------------------------------------------------- cloud model
void Cloud::push_from(const Cloud& s, size_t i) {
    xyz.insert(xyz.end(), &s.xyz[3 * i], &s.xyz[3 * i] + 3);
    rgba.insert(rgba.end(), &s.rgba[4 * i], &s.rgba[4 * i] + 4);
    if (has_normal) normal.insert(normal.end(), &s.normal[3 * i], &s.normal[3 * i] + 3);
    if (has_distance) distance.push_back(s.distance[i]);
    if (has_ambient) ambient.push_back(s.ambient[i]);
    if (has_scalar) scalar.push_back(s.scalar[i]);
}

Cloud Cloud::subset(const std::vector<uint32_t>& idx) const {
    Cloud c;
    c.copy_flags(*this);
    for (uint32_t i : idx) c.push_from(*this, i);
    return c;
}

void Cloud::bounds(V3& lo, V3& hi) const {
    lo = hi = V3();
    if (xyz.empty()) return;
    double l[3] = {1e300, 1e300, 1e300}, h[3] = {-1e300, -1e300, -1e300};
    for (size_t i = 0; i < xyz.size(); ++i) {
        l[i % 3] = std::min(l[i % 3], (double)xyz[i]);
        h[i % 3] = std::max(h[i % 3], (double)xyz[i]);
    }
    lo = V3(l[0], l[1], l[2]); hi = V3(h[0], h[1], h[2]);
}

void swap_yz(Cloud& c) {
    for (size_t i = 0; i < c.size(); ++i) std::swap(c.xyz[3 * i + 1], c.xyz[3 * i + 2]);
    if (c.has_normal)
        for (size_t i = 0; i < c.size(); ++i) std::swap(c.normal[3 * i + 1], c.normal[3 * i + 2]);
}

void apply_pose(Cloud& c, const Pose& pose) {
    for (size_t i = 0; i < c.size(); ++i) {
        V3 p = pose.apply(c.point(i));
        c.xyz[3 * i] = (float)p.x; c.xyz[3 * i + 1] = (float)p.y; c.xyz[3 * i + 2] = (float)p.z;
        if (c.has_normal) {
            V3 n = pose.q.rotate(V3(c.normal[3 * i], c.normal[3 * i + 1], c.normal[3 * i + 2]));
            c.normal[3 * i] = (float)n.x; c.normal[3 * i + 1] = (float)n.y; c.normal[3 * i + 2] = (float)n.z;
        }
    }
}

// Collects points while reading; optional fields are kept only if some point had them.
struct Builder {
    Cloud c;
    bool any_normal = false, any_scalar = false;
    void add(double x, double y, double z, int r = 255, int g = 255, int b = 255, int a = 255) {
        c.xyz.push_back((float)x); c.xyz.push_back((float)y); c.xyz.push_back((float)z);
        auto cl = [](int v) { return (uint8_t)std::min(255, std::max(0, v)); };
        c.rgba.push_back(cl(r)); c.rgba.push_back(cl(g)); c.rgba.push_back(cl(b)); c.rgba.push_back(cl(a));
        c.normal.resize(c.xyz.size(), 0.f);
        c.scalar.resize(c.size(), 0.f);
    }
    void set_normal(double x, double y, double z) {
        size_t i = c.size() - 1;
        c.normal[3 * i] = (float)x; c.normal[3 * i + 1] = (float)y; c.normal[3 * i + 2] = (float)z;
        any_normal = true;
    }
    void set_scalar(double s) { c.scalar.back() = (float)s; any_scalar = true; }
    Cloud finish() {
        c.has_normal = any_normal; c.has_scalar = any_scalar;
        if (!any_normal) c.normal.clear();
        if (!any_scalar) c.scalar.clear();
        return std::move(c);
    }
};

// Line reader with progress reports (every 1% of the file).
struct Lines {
    FILE* f = nullptr; char* buf = nullptr; size_t cap = 0; long long total = 1; int last_pct = -1;
    explicit Lines(const std::string& path) {
        f = std::fopen(path.c_str(), "rb");
        if (f) { std::fseek(f, 0, SEEK_END); total = std::max(1L, std::ftell(f)); std::fseek(f, 0, SEEK_SET); }
    }
    ~Lines() { if (f) std::fclose(f); std::free(buf); }
    char* next() {
        if (getline(&buf, &cap, f) < 0) return nullptr;
        if (g_progress) {
            int pct = (int)(100.0 * std::ftell(f) / total);
            if (pct != last_pct) { last_pct = pct; g_progress("import", pct / 100.0); }
        }
        return buf;
    }
};

// Parses up to max numbers separated by blanks, commas or semicolons; -1 if a token is no number.
static int numbers(const char* s, double* out, int max) {
    int n = 0;
    const char* p = s;
    while (n < max) {
        while (*p == ' ' || *p == '\t' || *p == ',' || *p == ';' || *p == '\r' || *p == '\n') ++p;
        if (!*p) break;
        char* e;
        double v = std::strtod(p, &e);
        if (e == p) return -1;
        out[n++] = v;
        p = e;
    }
    return n;
}

// PTS: an optional count line, then "x y z [intensity] [r g b]" per line.
static bool read_pts(const std::string& path, Builder& b) {
    Lines in(path);
    if (!in.f) return false;
    double v[16];
    for (char* s; (s = in.next());) {
        int n = numbers(s, v, 16);
        if (n < 3) continue;  // count lines, blank lines, text
        if (n == 6) b.add(v[0], v[1], v[2], (int)v[3], (int)v[4], (int)v[5]);
        else if (n >= 7) { b.add(v[0], v[1], v[2], (int)v[4], (int)v[5], (int)v[6]); b.set_scalar(v[3]); }
        else { b.add(v[0], v[1], v[2]); if (n >= 4) b.set_scalar(v[3]); }
    }
    return true;
}

// PTX: per scan "cols", "rows", 4 lines of scanner pose, 4 lines of a 4x4 matrix (row vectors:
// p' = [x y z 1] M), then cols*rows lines "x y z i [r g b]"; (0,0,0) marks a missing point.
static bool read_ptx(const std::string& path, Builder& b) {
    Lines in(path);
    if (!in.f) return false;
    double v[16];
    char* s;
    while ((s = in.next())) {
        if (numbers(s, v, 16) != 1) continue;
        long long cols = (long long)v[0];
        if (!(s = in.next()) || numbers(s, v, 16) != 1) { set_error("PTX: bad header in " + path); return false; }
        long long rows = (long long)v[0];
        double M[4][4] = {};
        for (int i = 0; i < 8; ++i) {
            if (!(s = in.next())) { set_error("PTX: truncated header in " + path); return false; }
            if (i >= 4 && numbers(s, v, 16) >= 4) for (int j = 0; j < 4; ++j) M[i - 4][j] = v[j];
        }
        for (long long k = 0; k < cols * rows && (s = in.next()); ++k) {
            int n = numbers(s, v, 16);
            if (n < 3 || (v[0] == 0 && v[1] == 0 && v[2] == 0)) continue;
            double p[3];
            for (int j = 0; j < 3; ++j) p[j] = v[0] * M[0][j] + v[1] * M[1][j] + v[2] * M[2][j] + M[3][j];
            double it = n >= 4 ? v[3] : 0;
            if (n >= 7) b.add(p[0], p[1], p[2], (int)v[4], (int)v[5], (int)v[6]);
            else { int g = (int)std::lround(std::min(1.0, std::max(0.0, it)) * 255); b.add(p[0], p[1], p[2], g, g, g); }
            if (n >= 4) b.set_scalar(it);
        }
    }
    return true;
}

// CSV: an optional header naming the columns (x y z, r|red g|green b|blue, nx ny nz,
// intensity|scalar); without one the columns follow the PTS rules.
static bool read_csv(const std::string& path, Builder& b) {
    Lines in(path);
    if (!in.f) return false;
    int col[10];  // x y z r g b nx ny nz scalar
    std::fill(col, col + 10, -1);
    bool header = false;
    double v[64];
    for (char* s; (s = in.next());) {
        int n = numbers(s, v, 64);
        if (n < 0 && !header && b.c.size() == 0) {
            header = true;
            const char* names[10][3] = {{"x", "", ""}, {"y", "", ""}, {"z", "", ""}, {"r", "red", ""},
                {"g", "green", ""}, {"b", "blue", ""}, {"nx", "normal_x", ""}, {"ny", "normal_y", ""},
                {"nz", "normal_z", ""}, {"intensity", "scalar", "i"}};
            std::string tok; int c = 0;
            for (const char* p = s;; ++p) {
                if (*p == ',' || *p == ';' || *p == '\t' || *p == '\n' || *p == '\r' || *p == 0 || *p == ' ') {
                    if (!tok.empty()) {
                        for (auto& ch : tok) ch = (char)std::tolower((unsigned char)ch);
                        if (tok.size() > 1 && tok.front() == '"') tok = tok.substr(1, tok.size() - 2);
                        for (int k = 0; k < 10; ++k)
                            for (int a = 0; a < 3; ++a)
                                if (*names[k][a] && tok == names[k][a] && col[k] < 0) col[k] = c;
                        ++c; tok.clear();
                    }
                    if (*p == 0) break;
                } else tok += *p;
            }
            if (col[0] < 0 || col[1] < 0 || col[2] < 0) { set_error("CSV: no x, y, z columns in " + path); return false; }
            continue;
        }
        if (n < 3) continue;
        if (!header) {
            if (n == 6) b.add(v[0], v[1], v[2], (int)v[3], (int)v[4], (int)v[5]);
            else if (n >= 7) { b.add(v[0], v[1], v[2], (int)v[4], (int)v[5], (int)v[6]); b.set_scalar(v[3]); }
            else { b.add(v[0], v[1], v[2]); if (n == 4) b.set_scalar(v[3]); }
            continue;
        }
        auto at = [&](int k, double d) { return col[k] >= 0 && col[k] < n ? v[col[k]] : d; };
        b.add(at(0, 0), at(1, 0), at(2, 0), (int)at(3, 255), (int)at(4, 255), (int)at(5, 255));
        if (col[6] >= 0) b.set_normal(at(6, 0), at(7, 0), at(8, 0));
        if (col[9] >= 0) b.set_scalar(at(9, 0));
    }
    return true;
}

// PLY: ascii or binary_little_endian; vertex properties x y z, red green blue [alpha],
// nx ny nz, intensity/scalar*; other elements are skipped.
struct PlyProp { std::string name; int type = 0; bool list = false; int count_type = 0; };
struct PlyElem { std::string name; long long count = 0; std::vector<PlyProp> props; };
static int ply_type(const std::string& t) {  // size in bytes, negative for float types
    if (t == "char" || t == "int8" || t == "uchar" || t == "uint8") return t[0] == 'u' ? 1 : 11;
    if (t == "short" || t == "int16") return 12;
    if (t == "ushort" || t == "uint16") return 2;
    if (t == "int" || t == "int32") return 14;
    if (t == "uint" || t == "uint32") return 4;
    if (t == "float" || t == "float32") return -4;
    if (t == "double" || t == "float64") return -8;
    return 0;
}
static int type_size(int t) { return t < 0 ? -t : t > 10 ? t - 10 : t; }
static double read_bin(const unsigned char* p, int t) {
    switch (t) {
        case 1: return *p;
        case 11: return (int8_t)*p;
        case 2: { uint16_t v; std::memcpy(&v, p, 2); return v; }
        case 12: { int16_t v; std::memcpy(&v, p, 2); return v; }
        case 4: { uint32_t v; std::memcpy(&v, p, 4); return v; }
        case 14: { int32_t v; std::memcpy(&v, p, 4); return v; }
        case -4: { float v; std::memcpy(&v, p, 4); return v; }
        case -8: { double v; std::memcpy(&v, p, 8); return v; }
    }
    return 0;
}
static double colour_of(double v, int t) { return t < 0 ? v * 255.0 : (t == 2 || t == 12) ? v / 257.0 : v; }

static bool read_ply(const std::string& path, Builder& b) {
    FILE* f = std::fopen(path.c_str(), "rb");
    if (!f) return false;
    std::vector<unsigned char> data;
    std::fseek(f, 0, SEEK_END);
    data.resize(std::max(0L, std::ftell(f)));
    std::fseek(f, 0, SEEK_SET);
    size_t got = std::fread(data.data(), 1, data.size(), f);
    std::fclose(f);
    data.resize(got);
    std::string head(data.begin(), data.begin() + std::min<size_t>(data.size(), 65536));
    size_t end = head.find("end_header");
    if (head.compare(0, 3, "ply") != 0 || end == std::string::npos) { set_error("PLY: bad header in " + path); return false; }
    size_t pos = head.find('\n', end);
    pos = pos == std::string::npos ? data.size() : pos + 1;
    std::vector<PlyElem> elems;
    std::string format;
    {
        size_t i = 0;
        while (i < end) {
            size_t nl = head.find('\n', i);
            std::string line = head.substr(i, nl - i);
            i = nl + 1;
            std::istringstream ls(line);
            std::vector<std::string> t;
            for (std::string w; ls >> w;) t.push_back(w);
            if (t.empty()) continue;
            if (t[0] == "format" && t.size() > 1) format = t[1];
            else if (t[0] == "element" && t.size() > 2) { PlyElem el; el.name = t[1]; el.count = std::atoll(t[2].c_str()); elems.push_back(el); }
            else if (t[0] == "property" && !elems.empty()) {
                PlyProp p;
                if (t.size() > 4 && t[1] == "list") { p.list = true; p.count_type = ply_type(t[2]); p.type = ply_type(t[3]); p.name = t[4]; }
                else if (t.size() > 2) { p.type = ply_type(t[1]); p.name = t[2]; }
                if (p.type == 0 || (p.list && p.count_type == 0)) { set_error("PLY: unknown property type in " + path); return false; }
                elems.back().props.push_back(p);
            }
        }
    }
    bool ascii = format == "ascii";
    if (!ascii && format != "binary_little_endian") { set_error("PLY: format " + format + " is not supported: " + path); return false; }
    // Text cursor for ascii bodies.
    const char* tp = (const char*)data.data() + pos;
    const char* tend = (const char*)data.data() + data.size();
    auto next_num = [&](double& v) {
        while (tp < tend && std::isspace((unsigned char)*tp)) ++tp;
        if (tp >= tend) return false;
        char* e; v = std::strtod(tp, &e);
        if (e == tp) return false;
        tp = e; return true;
    };
    int last_pct = -1;
    for (const PlyElem& el : elems) {
        bool vertex = el.name == "vertex";
        int ix[10]; std::fill(ix, ix + 10, -1);  // x y z r g b a nx ny nz
        int isc = -1;
        const char* names[10] = {"x", "y", "z", "red", "green", "blue", "alpha", "nx", "ny", "nz"};
        for (size_t p = 0; p < el.props.size(); ++p) {
            std::string n = el.props[p].name;
            if (n.compare(0, 8, "diffuse_") == 0) n = n.substr(8);
            for (int k = 0; k < 10; ++k) if (n == names[k]) ix[k] = (int)p;
            if (n == "intensity" || n.compare(0, 7, "scalar_") == 0 || n == "scalar") if (isc < 0) isc = (int)p;
        }
        if (vertex && (ix[0] < 0 || ix[1] < 0 || ix[2] < 0)) { set_error("PLY: vertex without x, y, z in " + path); return false; }
        std::vector<double> val(el.props.size());
        for (long long r = 0; r < el.count; ++r) {
            for (size_t p = 0; p < el.props.size(); ++p) {
                const PlyProp& pr = el.props[p];
                if (ascii) {
                    double v;
                    if (!next_num(v)) { set_error("PLY: truncated data in " + path); return false; }
                    if (pr.list) { for (long long j = 0; j < (long long)v; ++j) { double t; if (!next_num(t)) return false; } val[p] = 0; }
                    else val[p] = v;
                } else {
                    if (pr.list) {
                        int cs = type_size(pr.count_type);
                        if (pos + cs > data.size()) { set_error("PLY: truncated data in " + path); return false; }
                        long long cnt = (long long)read_bin(&data[pos], pr.count_type);
                        pos += cs + cnt * type_size(pr.type);
                        val[p] = 0;
                    } else {
                        int sz = type_size(pr.type);
                        if (pos + sz > data.size()) { set_error("PLY: truncated data in " + path); return false; }
                        val[p] = read_bin(&data[pos], pr.type);
                        pos += sz;
                    }
                }
            }
            if (!vertex) continue;
            auto col = [&](int k) { return ix[k] < 0 ? 255 : (int)std::lround(colour_of(val[ix[k]], el.props[ix[k]].type)); };
            b.add(val[ix[0]], val[ix[1]], val[ix[2]], col(3), col(4), col(5), col(6));
            if (ix[7] >= 0 && ix[8] >= 0 && ix[9] >= 0) b.set_normal(val[ix[7]], val[ix[8]], val[ix[9]]);
            if (isc >= 0) b.set_scalar(val[isc]);
            if (g_progress && el.count > 0) {
                int pct = (int)(100 * (r + 1) / el.count);
                if (pct != last_pct) { last_pct = pct; g_progress("import", pct / 100.0); }
            }
        }
    }
    return true;
}

// LAS 1.0-1.4, uncompressed point formats 0-3 (scale and offset applied; RGB of formats 2 and 3
// brought from 16 to 8 bits unless every value already fits in 8 bits).
template <class T> static T get(const std::vector<unsigned char>& d, size_t off) { T v; std::memcpy(&v, &d[off], sizeof(T)); return v; }

static bool read_las(const std::string& path, Builder& b) {
    FILE* f = std::fopen(path.c_str(), "rb");
    if (!f) return false;
    std::vector<unsigned char> d;
    std::fseek(f, 0, SEEK_END);
    d.resize(std::max(0L, std::ftell(f)));
    std::fseek(f, 0, SEEK_SET);
    d.resize(std::fread(d.data(), 1, d.size(), f));
    std::fclose(f);
    if (d.size() < 227 || std::memcmp(d.data(), "LASF", 4) != 0) { set_error("LAS: not a LAS file: " + path); return false; }
    int minor = d[25];
    uint32_t offset = get<uint32_t>(d, 96);
    uint8_t format = d[104];
    uint16_t reclen = get<uint16_t>(d, 105);
    uint64_t count = get<uint32_t>(d, 107);
    if (count == 0 && minor >= 4 && d.size() >= 255) count = get<uint64_t>(d, 247);
    if (format & 0xC0) { set_error("LAZ (compressed LAS) is not supported by this octopcl stand-in: " + path); return false; }
    if (format > 3) { set_error("LAS: point format " + std::to_string(format) + " is not supported (0-3 only): " + path); return false; }
    static const int min_len[4] = {20, 28, 26, 34};
    if (reclen < min_len[format] || offset + count * reclen > d.size()) { set_error("LAS: truncated or inconsistent file: " + path); return false; }
    double sc[3], of[3];
    for (int i = 0; i < 3; ++i) { sc[i] = get<double>(d, 131 + 8 * i); of[i] = get<double>(d, 155 + 8 * i); }
    int rgb_at = format == 2 ? 20 : format == 3 ? 28 : -1;
    bool wide = false;
    if (rgb_at >= 0)
        for (uint64_t i = 0; i < count && !wide; ++i)
            for (int k = 0; k < 3; ++k) if (get<uint16_t>(d, offset + i * reclen + rgb_at + 2 * k) > 255) wide = true;
    int last_pct = -1;
    for (uint64_t i = 0; i < count; ++i) {
        size_t r = offset + i * reclen;
        double x = get<int32_t>(d, r) * sc[0] + of[0], y = get<int32_t>(d, r + 4) * sc[1] + of[1], z = get<int32_t>(d, r + 8) * sc[2] + of[2];
        if (rgb_at >= 0) {
            int c[3];
            for (int k = 0; k < 3; ++k) { int v = get<uint16_t>(d, r + rgb_at + 2 * k); c[k] = wide ? (int)std::lround(v / 257.0) : v; }
            b.add(x, y, z, c[0], c[1], c[2]);
        } else b.add(x, y, z);
        b.set_scalar(get<uint16_t>(d, r + 12));
        if (g_progress) { int pct = (int)(100 * (i + 1) / count); if (pct != last_pct) { last_pct = pct; g_progress("import", pct / 100.0); } }
    }
    return true;
}

bool read_cloud(const std::string& path, bool invert_yz, Cloud& out) {
    std::string ext = lower_ext(path);
    if (ext == ".e57") { set_error("E57 is not supported by this octopcl stand-in: " + path); return false; }
    if (ext == ".laz") { set_error("LAZ (compressed LAS) is not supported by this octopcl stand-in: " + path); return false; }
    FILE* probe = std::fopen(path.c_str(), "rb");
    if (!probe) { set_error("Cannot open point cloud file: " + path); return false; }
    std::fclose(probe);
    Builder b;
    bool ok;
    if (ext == ".pts") ok = read_pts(path, b);
    else if (ext == ".ptx") ok = read_ptx(path, b);
    else if (ext == ".csv") ok = read_csv(path, b);
    else if (ext == ".ply") ok = read_ply(path, b);
    else if (ext == ".las") ok = read_las(path, b);
    else { set_error("Unsupported point cloud format: " + path); return false; }
    if (!ok) return false;
    if (b.c.size() == 0) { set_error("No points could be read from " + path); return false; }
    out = b.finish();
    if (invert_yz) swap_yz(out);
    return true;
}

// ---------------------------------------------------------------- writers
// Writing applies the pose first (q * p + t), then the YZ swap.
static Cloud prepared(const Cloud& c, bool invert_yz, const Pose* pose) {
    Cloud w = c;
    if (pose) apply_pose(w, *pose);
    if (invert_yz) swap_yz(w);
    return w;
}

bool write_pts(const std::string& path, const Cloud& src, bool invert_yz, const Pose* pose) {
    Cloud c = prepared(src, invert_yz, pose);
    FILE* f = std::fopen(path.c_str(), "wb");
    if (!f) { set_error("Cannot write " + path); return false; }
    std::fprintf(f, "%zu\n", c.size());
    for (size_t i = 0; i < c.size(); ++i)
        std::fprintf(f, "%.6f %.6f %.6f %d %d %d %d\n", c.xyz[3 * i], c.xyz[3 * i + 1], c.xyz[3 * i + 2],
                     c.has_scalar ? (int)std::lround(c.scalar[i]) : 0, c.rgba[4 * i], c.rgba[4 * i + 1], c.rgba[4 * i + 2]);
    std::fclose(f);
    return true;
}

// LAS 1.2, point format 2 (26-byte records with 16-bit RGB), no variable length records.
bool write_las(const std::string& path, const Cloud& src, bool invert_yz, const Pose* pose) {
    Cloud c = prepared(src, invert_yz, pose);
    V3 lo, hi;
    c.bounds(lo, hi);
    double span = std::max({hi.x - lo.x, hi.y - lo.y, hi.z - lo.z});
    double scale = std::max(0.001, span / 2.0e9);
    std::vector<unsigned char> h(227, 0);
    auto put = [&](size_t off, const void* v, size_t n) { std::memcpy(&h[off], v, n); };
    std::memcpy(&h[0], "LASF", 4);
    h[24] = 1; h[25] = 2;
    std::memcpy(&h[26], "octopcl stand-in", 16);
    std::memcpy(&h[58], "octopcl stand-in", 16);
    uint16_t hs = 227, rl = 26; uint32_t off = 227, n = (uint32_t)c.size();
    put(94, &hs, 2); put(96, &off, 4); h[104] = 2; put(105, &rl, 2); put(107, &n, 4); put(111, &n, 4);
    double s3[3] = {scale, scale, scale}, o3[3] = {lo.x, lo.y, lo.z};
    put(131, s3, 24); put(155, o3, 24);
    double mm[6] = {hi.x, lo.x, hi.y, lo.y, hi.z, lo.z};
    put(179, mm, 48);
    FILE* f = std::fopen(path.c_str(), "wb");
    if (!f) { set_error("Cannot write " + path); return false; }
    std::fwrite(h.data(), 1, h.size(), f);
    unsigned char r[26];
    for (size_t i = 0; i < c.size(); ++i) {
        std::memset(r, 0, sizeof r);
        for (int k = 0; k < 3; ++k) { int32_t v = (int32_t)std::lround((c.xyz[3 * i + k] - o3[k]) / scale); std::memcpy(&r[4 * k], &v, 4); }
        uint16_t it = c.has_scalar ? (uint16_t)std::min(65535.0, std::max(0.0, (double)c.scalar[i])) : 0;
        std::memcpy(&r[12], &it, 2);
        r[14] = 0x09;  // return 1 of 1
        for (int k = 0; k < 3; ++k) { uint16_t v = (uint16_t)(c.rgba[4 * i + k] * 257); std::memcpy(&r[20 + 2 * k], &v, 2); }
        std::fwrite(r, 1, 26, f);
    }
    std::fclose(f);
    return true;
}

// ---------------------------------------------------------------- kd-tree
uint32_t KdTree::build_rec(uint32_t b, uint32_t e) {
    uint32_t ni = (uint32_t)nodes_.size();
    nodes_.push_back({-1, 0, b, e});
    if (e - b <= 16) return ni;
    float lo[3] = {1e30f, 1e30f, 1e30f}, hi[3] = {-1e30f, -1e30f, -1e30f};
    for (uint32_t i = b; i < e; ++i)
        for (int k = 0; k < 3; ++k) { float v = p_[3 * perm_[i] + k]; lo[k] = std::min(lo[k], v); hi[k] = std::max(hi[k], v); }
    int axis = 0;
    for (int k = 1; k < 3; ++k) if (hi[k] - lo[k] > hi[axis] - lo[axis]) axis = k;
    if (hi[axis] - lo[axis] <= 0) return ni;  // all points equal: keep as one leaf
    uint32_t mid = (b + e) / 2;
    std::nth_element(perm_.begin() + b, perm_.begin() + mid, perm_.begin() + e,
                     [&](uint32_t a, uint32_t c) { return p_[3 * a + axis] < p_[3 * c + axis]; });
    float split = p_[3 * perm_[mid] + axis];
    uint32_t l = build_rec(b, mid), r = build_rec(mid, e);
    nodes_[ni] = {axis, split, l, r};
    return ni;
}

void KdTree::build(const float* xyz, size_t n) {
    p_ = xyz;
    perm_.resize(n);
    for (size_t i = 0; i < n; ++i) perm_[i] = (uint32_t)i;
    nodes_.clear();
    if (n) build_rec(0, (uint32_t)n);
    sorted_.resize(3 * n);  // points in tree order, so a leaf's points are contiguous
    for (size_t i = 0; i < n; ++i) std::copy(xyz + 3 * perm_[i], xyz + 3 * perm_[i] + 3, &sorted_[3 * i]);
}

void KdTree::knn_rec(uint32_t ni, const float* q, size_t k, std::vector<std::pair<float, uint32_t>>& heap) const {
    const N& nd = nodes_[ni];
    if (nd.axis < 0) {
        for (uint32_t i = nd.a; i < nd.b; ++i) {
            const float* p = &sorted_[3 * i];
            float dx = p[0] - q[0], dy = p[1] - q[1], dz = p[2] - q[2], dd = dx * dx + dy * dy + dz * dz;
            if (heap.size() < k) { heap.push_back({dd, perm_[i]}); std::push_heap(heap.begin(), heap.end()); }
            else if (dd < heap.front().first) {
                std::pop_heap(heap.begin(), heap.end());
                heap.back() = {dd, perm_[i]};
                std::push_heap(heap.begin(), heap.end());
            }
        }
        return;
    }
    float diff = q[nd.axis] - nd.split;
    knn_rec(diff < 0 ? nd.a : nd.b, q, k, heap);
    if (heap.size() < k || diff * diff < heap.front().first) knn_rec(diff < 0 ? nd.b : nd.a, q, k, heap);
}

void KdTree::knn(const float* q, size_t k, std::vector<uint32_t>& idx, std::vector<float>& d2) const {
    idx.clear(); d2.clear();
    if (nodes_.empty() || k == 0) return;
    std::vector<std::pair<float, uint32_t>>& heap = heap_;  // max-heap on distance, reused
    heap.clear();
    knn_rec(0, q, k, heap);
    std::sort_heap(heap.begin(), heap.end());
    for (auto& h : heap) { d2.push_back(h.first); idx.push_back(h.second); }
}

bool KdTree::nearest(const float* q, uint32_t& idx, float& d2) const {
    std::vector<uint32_t> i; std::vector<float> d;
    knn(q, 1, i, d);
    if (i.empty()) return false;
    idx = i[0]; d2 = d[0];
    return true;
}

// ---------------------------------------------------------------- normals, bilateral filter
// Smallest-eigenvalue eigenvector of a symmetric 3x3 matrix (cyclic Jacobi).
static V3 smallest_eigenvector(double a[3][3]) {
    double v[3][3] = {{1, 0, 0}, {0, 1, 0}, {0, 0, 1}};
    for (int sweep = 0; sweep < 32; ++sweep) {
        double off = std::fabs(a[0][1]) + std::fabs(a[0][2]) + std::fabs(a[1][2]);
        if (off <= 1e-12 * (std::fabs(a[0][0]) + std::fabs(a[1][1]) + std::fabs(a[2][2])) || off < 1e-300) break;
        for (int p = 0; p < 2; ++p)
            for (int q = p + 1; q < 3; ++q) {
                if (std::fabs(a[p][q]) < 1e-30) continue;
                double th = (a[q][q] - a[p][p]) / (2 * a[p][q]);
                double t = (th >= 0 ? 1 : -1) / (std::fabs(th) + std::sqrt(th * th + 1));
                double c = 1 / std::sqrt(t * t + 1), s = t * c;
                for (int k = 0; k < 3; ++k) {  // A = J^T A J
                    double akp = a[k][p], akq = a[k][q];
                    a[k][p] = c * akp - s * akq; a[k][q] = s * akp + c * akq;
                }
                for (int k = 0; k < 3; ++k) {
                    double apk = a[p][k], aqk = a[q][k];
                    a[p][k] = c * apk - s * aqk; a[q][k] = s * apk + c * aqk;
                }
                for (int k = 0; k < 3; ++k) {
                    double vkp = v[k][p], vkq = v[k][q];
                    v[k][p] = c * vkp - s * vkq; v[k][q] = s * vkp + c * vkq;
                }
            }
    }
    int m = 0;
    for (int k = 1; k < 3; ++k) if (a[k][k] < a[m][m]) m = k;
    return V3(v[0][m], v[1][m], v[2][m]);
}

// PCA normal over the k nearest neighbours, oriented away from the cloud's centroid (upwards,
// +y, when the point sits level with the centroid along its normal).
void estimate_normals(Cloud& c, int k) {
    size_t n = c.size();
    c.normal.assign(3 * n, 0.f);
    c.has_normal = true;
    if (!n) return;
    KdTree tree;
    tree.build(c.xyz.data(), n);
    V3 centroid;
    for (size_t i = 0; i < n; ++i) centroid = centroid + c.point(i);
    centroid = centroid * (1.0 / n);
    std::vector<uint32_t> idx; std::vector<float> d2;
    int last_pct = -1;
    size_t done = 0;
    for (uint32_t i : tree.order()) {  // spatial order keeps the searches cache friendly
        tree.knn(&c.xyz[3 * i], (size_t)std::max(3, k), idx, d2);
        V3 mean;
        for (uint32_t j : idx) mean = mean + c.point(j);
        mean = mean * (1.0 / idx.size());
        double a[3][3] = {};
        for (uint32_t j : idx) {
            V3 d = c.point(j) - mean;
            for (int r = 0; r < 3; ++r) for (int s = 0; s < 3; ++s) a[r][s] += d[r] * d[s];
        }
        V3 nrm = smallest_eigenvector(a);
        double l = norm(nrm);
        nrm = l > 0 ? nrm * (1 / l) : V3(0, 1, 0);
        double side = dot(nrm, c.point(i) - centroid);
        if (side < 0 || (std::fabs(side) < 1e-9 && nrm.y < 0)) nrm = nrm * -1.0;
        c.normal[3 * i] = (float)nrm.x; c.normal[3 * i + 1] = (float)nrm.y; c.normal[3 * i + 2] = (float)nrm.z;
        if (g_progress) { int pct = (int)(100 * ++done / n); if (pct != last_pct) { last_pct = pct; g_progress("normals", pct / 100.0); } }
    }
}

// Bilateral smoothing of positions along the normals: each point moves along its normal by the
// weighted mean height of its neighbours (at most `neighbours` within `radius`), the weights being
// a spatial Gaussian (sigma radius/2) times a colour Gaussian (sigma `sigma` on the RGB distance
// in 0..1 units). A radius <= 0 takes three times the mean nearest-neighbour spacing.
void bilateral_filter(Cloud& c, float radius, float sigma, int neighbours) {
    size_t n = c.size();
    if (n < 2) return;
    bool had_normals = c.has_normal;
    if (!had_normals) estimate_normals(c, 16);
    KdTree tree;
    tree.build(c.xyz.data(), n);
    std::vector<uint32_t> idx; std::vector<float> d2;
    if (neighbours <= 0) neighbours = 16;
    if (sigma <= 0) sigma = 0.2f;
    if (radius <= 0) {
        double sum = 0; size_t cnt = 0;
        for (size_t i = 0; i < n; i += std::max<size_t>(1, n / 1000)) {
            tree.knn(&c.xyz[3 * i], 2, idx, d2);
            if (d2.size() == 2) { sum += std::sqrt(d2[1]); ++cnt; }
        }
        radius = (float)(cnt ? 3 * sum / cnt : 0);
        if (radius <= 0) return;
    }
    double sd = radius / 2.0;
    std::vector<float> out = c.xyz;
    int last_pct = -1;
    size_t done = 0;
    for (uint32_t i : tree.order()) {
        tree.knn(&c.xyz[3 * i], (size_t)neighbours + 1, idx, d2);
        V3 p = c.point(i), nr(c.normal[3 * i], c.normal[3 * i + 1], c.normal[3 * i + 2]);
        double ws = 0, hs = 0;
        for (size_t j = 0; j < idx.size(); ++j) {
            if (idx[j] == i || d2[j] > radius * radius) continue;
            double dc = 0;
            for (int k = 0; k < 3; ++k) { double e = (c.rgba[4 * idx[j] + k] - c.rgba[4 * i + k]) / 255.0; dc += e * e; }
            double w = std::exp(-d2[j] / (2 * sd * sd)) * std::exp(-dc / (2.0 * sigma * sigma));
            ws += w; hs += w * dot(nr, c.point(idx[j]) - p);
        }
        if (ws > 0) {
            V3 q = p + nr * (hs / ws);
            out[3 * i] = (float)q.x; out[3 * i + 1] = (float)q.y; out[3 * i + 2] = (float)q.z;
        }
        if (g_progress) { int pct = (int)(100 * ++done / n); if (pct != last_pct) { last_pct = pct; g_progress("filter", pct / 100.0); } }
    }
    c.xyz.swap(out);
    if (!had_normals) { c.normal.clear(); c.has_normal = false; }
}

}  // namespace octo
