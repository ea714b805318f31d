// Stand-in for the native octopcl point-cloud engine: the point database (.db), an SQLite file.
// Schema:
//   fields(name TEXT PRIMARY KEY, present INTEGER)  -- rows 'normal', 'distance', 'ambient', 'scalar'
//   points(id INTEGER PRIMARY KEY, x REAL, y REAL, z REAL, r INTEGER, g INTEGER, b INTEGER, a INTEGER,
//          nx REAL, ny REAL, nz REAL, distance REAL, ambient REAL, scalar REAL)
// Coordinates are the cloud's own (raw) ones; optional columns are NULL when the field is absent.
#include "octopcl.hpp"

#include <sqlite3.h>
#include <cstdio>

namespace octo {

namespace {
struct Db {
    sqlite3* h = nullptr;
    Db(const std::string& path, int flags) {
        if (sqlite3_open_v2(path.c_str(), &h, flags, nullptr) != SQLITE_OK) {
            set_error("Cannot open database " + path + ": " + (h ? sqlite3_errmsg(h) : "out of memory"));
            sqlite3_close(h); h = nullptr;
        }
    }
    ~Db() { if (h) sqlite3_close(h); }
    bool exec(const char* sql) {
        char* err = nullptr;
        if (sqlite3_exec(h, sql, nullptr, nullptr, &err) == SQLITE_OK) return true;
        set_error(std::string("SQLite: ") + (err ? err : "error"));
        sqlite3_free(err);
        return false;
    }
};
const char* kFields[4] = {"normal", "distance", "ambient", "scalar"};
}  // namespace

bool db_write(const std::string& path, const Cloud& c) {
    std::remove(path.c_str());
    Db db(path, SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE);
    if (!db.h) return false;
    if (!db.exec("PRAGMA journal_mode=OFF; PRAGMA synchronous=OFF;"
                 "CREATE TABLE fields(name TEXT PRIMARY KEY, present INTEGER NOT NULL);"
                 "CREATE TABLE points(id INTEGER PRIMARY KEY, x REAL NOT NULL, y REAL NOT NULL, z REAL NOT NULL,"
                 " r INTEGER, g INTEGER, b INTEGER, a INTEGER, nx REAL, ny REAL, nz REAL,"
                 " distance REAL, ambient REAL, scalar REAL);"
                 "BEGIN;"))
        return false;
    bool flags[4] = {c.has_normal, c.has_distance, c.has_ambient, c.has_scalar};
    for (int k = 0; k < 4; ++k) {
        std::string sql = std::string("INSERT INTO fields VALUES('") + kFields[k] + "'," + (flags[k] ? "1" : "0") + ");";
        if (!db.exec(sql.c_str())) return false;
    }
    sqlite3_stmt* st = nullptr;
    sqlite3_prepare_v2(db.h, "INSERT INTO points(x,y,z,r,g,b,a,nx,ny,nz,distance,ambient,scalar)"
                             " VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?)", -1, &st, nullptr);
    int last_pct = -1;
    for (size_t i = 0, n = c.size(); i < n; ++i) {
        for (int k = 0; k < 3; ++k) sqlite3_bind_double(st, 1 + k, c.xyz[3 * i + k]);
        for (int k = 0; k < 4; ++k) sqlite3_bind_int(st, 4 + k, c.rgba[4 * i + k]);
        for (int k = 0; k < 3; ++k)
            if (c.has_normal) sqlite3_bind_double(st, 8 + k, c.normal[3 * i + k]); else sqlite3_bind_null(st, 8 + k);
        if (c.has_distance) sqlite3_bind_double(st, 11, c.distance[i]); else sqlite3_bind_null(st, 11);
        if (c.has_ambient) sqlite3_bind_double(st, 12, c.ambient[i]); else sqlite3_bind_null(st, 12);
        if (c.has_scalar) sqlite3_bind_double(st, 13, c.scalar[i]); else sqlite3_bind_null(st, 13);
        if (sqlite3_step(st) != SQLITE_DONE) { set_error(std::string("SQLite: ") + sqlite3_errmsg(db.h)); sqlite3_finalize(st); return false; }
        sqlite3_reset(st);
        if (g_progress) { int pct = (int)(100 * (i + 1) / n); if (pct != last_pct) { last_pct = pct; g_progress("database", pct / 100.0); } }
    }
    sqlite3_finalize(st);
    return db.exec("COMMIT;");
}

bool db_read(const std::string& path, Cloud& c, std::vector<int64_t>* rowid) {
    FILE* probe = std::fopen(path.c_str(), "rb");
    if (!probe) { set_error("Database not found: " + path); return false; }
    std::fclose(probe);
    Db db(path, SQLITE_OPEN_READONLY);
    if (!db.h) return false;
    c.clear();
    if (rowid) rowid->clear();
    bool flags[4] = {false, false, false, false};
    sqlite3_stmt* st = nullptr;
    if (sqlite3_prepare_v2(db.h, "SELECT name, present FROM fields", -1, &st, nullptr) != SQLITE_OK) {
        set_error("Not a point database (no fields table): " + path);
        return false;
    }
    while (sqlite3_step(st) == SQLITE_ROW) {
        std::string name = (const char*)sqlite3_column_text(st, 0);
        for (int k = 0; k < 4; ++k) if (name == kFields[k]) flags[k] = sqlite3_column_int(st, 1) != 0;
    }
    sqlite3_finalize(st);
    c.has_normal = flags[0]; c.has_distance = flags[1]; c.has_ambient = flags[2]; c.has_scalar = flags[3];
    if (sqlite3_prepare_v2(db.h, "SELECT id,x,y,z,r,g,b,a,nx,ny,nz,distance,ambient,scalar FROM points ORDER BY id",
                           -1, &st, nullptr) != SQLITE_OK) {
        set_error("Not a point database (no points table): " + path);
        return false;
    }
    while (sqlite3_step(st) == SQLITE_ROW) {
        if (rowid) rowid->push_back(sqlite3_column_int64(st, 0));
        for (int k = 0; k < 3; ++k) c.xyz.push_back((float)sqlite3_column_double(st, 1 + k));
        for (int k = 0; k < 4; ++k) c.rgba.push_back((uint8_t)sqlite3_column_int(st, 4 + k));
        if (c.has_normal) for (int k = 0; k < 3; ++k) c.normal.push_back((float)sqlite3_column_double(st, 8 + k));
        if (c.has_distance) c.distance.push_back((float)sqlite3_column_double(st, 11));
        if (c.has_ambient) c.ambient.push_back((float)sqlite3_column_double(st, 12));
        if (c.has_scalar) c.scalar.push_back((float)sqlite3_column_double(st, 13));
    }
    sqlite3_finalize(st);
    return true;
}

bool db_delete_rows(const std::string& path, const std::vector<int64_t>& rowid) {
    Db db(path, SQLITE_OPEN_READWRITE);
    if (!db.h || !db.exec("BEGIN;")) return false;
    sqlite3_stmt* st = nullptr;
    sqlite3_prepare_v2(db.h, "DELETE FROM points WHERE id=?", -1, &st, nullptr);
    for (int64_t id : rowid) { sqlite3_bind_int64(st, 1, id); sqlite3_step(st); sqlite3_reset(st); }
    sqlite3_finalize(st);
    return db.exec("COMMIT;");
}

bool db_store_distance(const std::string& path, const std::vector<int64_t>& rowid, const std::vector<float>& d) {
    Db db(path, SQLITE_OPEN_READWRITE);
    if (!db.h || !db.exec("BEGIN; INSERT OR REPLACE INTO fields VALUES('distance',1);")) return false;
    sqlite3_stmt* st = nullptr;
    sqlite3_prepare_v2(db.h, "UPDATE points SET distance=? WHERE id=?", -1, &st, nullptr);
    for (size_t i = 0; i < rowid.size() && i < d.size(); ++i) {
        sqlite3_bind_double(st, 1, d[i]); sqlite3_bind_int64(st, 2, rowid[i]);
        sqlite3_step(st); sqlite3_reset(st);
    }
    sqlite3_finalize(st);
    return db.exec("COMMIT;");
}

bool db_vacuum(const std::string& path) {
    Db db(path, SQLITE_OPEN_READWRITE);
    return db.h && db.exec("VACUUM;");
}

bool load_db_into(Manager& m, const std::string& path) {
    Cloud c;
    std::vector<int64_t> ids;
    bool ok = db_read(path, c, &ids);
    m.set_cloud(std::move(c));  // an unreadable database leaves the manager empty
    m.rowid = ok ? ids : std::vector<int64_t>();
    m.db_path = path;
    return ok;
}

}  // namespace octo
