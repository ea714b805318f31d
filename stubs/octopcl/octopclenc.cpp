// Stand-in for octopclenc.exe, the octopcl converter that turns a point cloud file into a .db.
// Arguments (as PointCloudLoader passes them): -l <log> [--normal] [-b] -i "<src>" -o "<dst.db>"
// --temp "<dir>/" --verbose.
// Prints a line containing "import" (and "Load") while reading, one containing "database" while
// writing, and progress lines "[=====>    ]  42%"; exits 0 on success and 1 with a message on a
// refused or unreadable input (2 on bad arguments). Coordinates are written as read (no YZ swap).
#include "octopcl.hpp"

#include <cstdio>
#include <filesystem>
#include <fstream>
#include <iostream>

namespace fs = std::filesystem;

static std::ofstream g_log;

static void say(const std::string& line) {
    std::cout << line << std::endl;  // flushed at once: the loader reads the lines as they come
    if (g_log) g_log << line << std::endl;
}

static void progress(const char*, double f) {
    int pct = (int)(f * 100 + 0.5), width = 40, fill = pct * width / 100;
    std::string bar(width, ' ');
    for (int i = 0; i < fill; ++i) bar[i] = '=';
    if (fill < width) bar[fill] = '>';
    char buf[96];
    std::snprintf(buf, sizeof buf, "[%s] %3d%%", bar.c_str(), pct);
    say(buf);
}

static void make_dirs(const fs::path& dir) {
    std::error_code ec;
    if (!dir.empty()) fs::create_directories(dir, ec);  // failure (e.g. no permission) is ignored
}

int main(int argc, char** argv) {
    std::vector<std::string> args(argv + 1, argv + argc);
    std::string log, in, out, temp;
    bool normals = false, bilateral = false, verbose = false;
    for (size_t i = 0; i < args.size(); ++i) {
        const std::string& a = args[i];
        bool has_value = i + 1 < args.size();
        if (a == "-l" && has_value) log = args[++i];
        else if (a == "-i" && has_value) in = octo::normalise_path(args[++i].c_str());
        else if (a == "-o" && has_value) out = octo::normalise_path(args[++i].c_str());
        else if (a == "--temp" && has_value) temp = octo::normalise_path(args[++i].c_str());
        else if (a == "--normal") normals = true;
        else if (a == "-b") bilateral = true;
        else if (a == "--verbose") verbose = true;
        else { std::cout << "octopclenc: unknown argument '" << a << "'" << std::endl; return 2; }
    }
    if (in.empty() || out.empty()) {
        std::cout << "usage: octopclenc.exe [-l log] [--normal] [-b] -i <input> -o <output.db> [--temp dir] [--verbose]" << std::endl;
        return 2;
    }
    if (!log.empty()) {
        std::string l = octo::normalise_path(log.c_str());
        make_dirs(fs::path(l).parent_path());
        g_log.open(l, std::ios::app);  // may stay closed: the log is optional
    }
    make_dirs(temp);
    octo::g_progress = progress;

    say("Loading point cloud: import of " + in);
    octo::Cloud cloud;
    if (!octo::read_cloud(in, false, cloud)) {
        say(std::string("Error: ") + octo::last_error());
        std::cerr << "octopclenc: " << octo::last_error() << std::endl;
        return 1;
    }
    if (verbose) say("Read " + std::to_string(cloud.size()) + " points");
    if (normals && !cloud.has_normal) { say("Computing normals"); octo::estimate_normals(cloud, 16); }
    if (bilateral) { say("Bilateral filter"); octo::bilateral_filter(cloud, 0, 0.2f, 16); }

    say("Writing database (" + std::to_string(cloud.size()) + " points)");
    make_dirs(fs::path(out).parent_path());
    if (!octo::db_write(out, cloud)) {
        say(std::string("Error: ") + octo::last_error());
        std::cerr << "octopclenc: " << octo::last_error() << std::endl;
        return 1;
    }
    say("Done: " + std::to_string(cloud.size()) + " points written");
    return 0;
}
