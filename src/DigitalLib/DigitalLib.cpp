// DigitalLib: the image steps behind PaintMagic's NativeMethods.
// Palette (k-means), rendering (SLIC superpixels in CIELab), vector picture (area borders on
// pixel corners, shared by neighbouring areas and simplified with Douglas-Peucker) and the
// positions of the numbers (distance transform). Images are row-major with no padding.
// Results that C# declares as bool are returned as int (1/0).
#include <algorithm>
#include <cmath>
#include <cstdint>
#include <string>
#include <unordered_map>
#include <vector>

#ifdef _WIN32
#define DIGITAL_API extern "C" __declspec(dllexport)
#else
#define DIGITAL_API extern "C" __attribute__((visibility("default")))
#endif

namespace {

struct Lab {
    float l, a, b;
};

double Linear(double v)
{
    double c = v / 255.0;
    return c <= 0.04045 ? c / 12.92 : std::pow((c + 0.055) / 1.055, 2.4);
}

// CIELab (D65) of linear RGB.
Lab LinearToLab(double rl, double gl, double bl)
{
    double x = (0.4124 * rl + 0.3576 * gl + 0.1805 * bl) / 0.95047;
    double y = (0.2126 * rl + 0.7152 * gl + 0.0722 * bl);
    double z = (0.0193 * rl + 0.1192 * gl + 0.9505 * bl) / 1.08883;
    auto f = [](double t) { return t > 0.008856 ? std::cbrt(t) : 7.787 * t + 16.0 / 116.0; };
    double fx = f(x), fy = f(y), fz = f(z);
    return Lab{(float)(116.0 * fy - 16.0), (float)(500.0 * (fx - fy)), (float)(200.0 * (fy - fz))};
}

Lab RgbToLab(double r, double g, double b)
{
    return LinearToLab(Linear(r), Linear(g), Linear(b));
}

float LabDistance2(const Lab& p, const Lab& q)
{
    float dl = p.l - q.l, da = p.a - q.a, db = p.b - q.b;
    return dl * dl + da * da + db * db;
}

// 4-connected regions of equal value; values below zero belong to no region (id -1).
// Returns the number of regions; ids are numbered in raster order of their first pixel.
int LabelRegions(const std::vector<int>& value, int width, int height, std::vector<int>& id)
{
    id.assign(value.size(), -1);
    std::vector<int> stack;
    int count = 0;
    for (int start = 0; start < (int)value.size(); ++start) {
        if (id[start] >= 0 || value[start] < 0)
            continue;
        id[start] = count;
        stack.push_back(start);
        while (!stack.empty()) {
            int p = stack.back();
            stack.pop_back();
            int x = p % width, y = p / width;
            int next[4] = {x > 0 ? p - 1 : -1, x + 1 < width ? p + 1 : -1, y > 0 ? p - width : -1,
                           y + 1 < height ? p + width : -1};
            for (int q : next) {
                if (q >= 0 && id[q] < 0 && value[q] == value[p]) {
                    id[q] = count;
                    stack.push_back(q);
                }
            }
        }
        ++count;
    }
    return count;
}

// Moves every centre (3 values) to the weighted mean of the items (3 values each) it owns;
// a centre that owns nothing keeps its value.
void MoveToMeans(const std::vector<int>& owner, const std::vector<double>& items, const std::vector<double>& weight,
                 std::vector<double>& centers)
{
    std::vector<double> acc(centers.size() / 3 * 4, 0.0);
    for (size_t i = 0; i < owner.size(); ++i) {
        for (int c = 0; c < 3; ++c) acc[owner[i] * 4 + c] += items[i * 3 + c] * weight[i];
        acc[owner[i] * 4 + 3] += weight[i];
    }
    for (size_t k = 0; k < centers.size() / 3; ++k)
        if (acc[k * 4 + 3] > 0)
            for (int c = 0; c < 3; ++c) centers[k * 3 + c] = acc[k * 4 + c] / acc[k * 4 + 3];
}

// ---------------------------------------------------------------- SLIC

struct SlicCenter {
    Lab lab;
    double x, y;
};

struct SlicState {
    int width = 0, height = 0, step = 1;
    bool re_clr = true;
    std::vector<Lab> lab;
    std::vector<uint8_t> rgb;
    std::vector<int> label;
    std::vector<SlicCenter> centers;
    std::vector<uint8_t> palette;
};

const float kCompactness = 10.0f;

// Centres become the mean colour and position of their pixels.
void UpdateCenters(SlicState& s)
{
    std::vector<double> sum(s.centers.size() * 5, 0.0);
    std::vector<int> count(s.centers.size(), 0);
    for (int p = 0; p < (int)s.label.size(); ++p) {
        int k = s.label[p];
        double* acc = &sum[k * 5];
        acc[0] += s.lab[p].l;
        acc[1] += s.lab[p].a;
        acc[2] += s.lab[p].b;
        acc[3] += p % s.width;
        acc[4] += p / s.width;
        ++count[k];
    }
    for (size_t k = 0; k < s.centers.size(); ++k) {
        if (count[k] == 0)
            continue;
        double* acc = &sum[k * 5];
        s.centers[k] = SlicCenter{Lab{(float)(acc[0] / count[k]), (float)(acc[1] / count[k]), (float)(acc[2] / count[k])},
                                  acc[3] / count[k], acc[4] / count[k]};
    }
}

// ---------------------------------------------------------------- Trace

struct TraceLine {
    std::vector<double> xs, ys;
    int left = -1, right = -1;     // areas on each side, walking the stored direction
    int first_dx = 0, first_dy = 0; // first and last unit step of the unsimplified line
    int last_dx = 0, last_dy = 0;
    double cross = 0;               // its share of the shoelace sum of a loop
};

struct TraceArea {
    std::vector<int> lines;
    std::vector<int> fwds;
    int clr = 0;
    int father = -1;
};

struct TraceState {
    int width = 0, height = 0, max_error = 1;
    std::vector<int> clr_map;
    std::vector<TraceLine> lines;
    std::vector<TraceArea> areas;
};

double SegmentDistance(double px, double py, double ax, double ay, double bx, double by)
{
    double dx = bx - ax, dy = by - ay;
    double len2 = dx * dx + dy * dy;
    if (len2 == 0)
        return std::hypot(px - ax, py - ay);
    return std::fabs(dx * (py - ay) - dy * (px - ax)) / std::sqrt(len2);
}

// Marks the points that Douglas-Peucker keeps; the end points are always kept.
std::vector<bool> DouglasPeucker(const std::vector<int>& xs, const std::vector<int>& ys, double max_error)
{
    std::vector<bool> keep(xs.size(), false);
    keep.front() = keep.back() = true;
    std::vector<std::pair<int, int>> spans{{0, (int)xs.size() - 1}};
    while (!spans.empty()) {
        auto [first, last] = spans.back();
        spans.pop_back();
        if (last - first < 2)
            continue;
        double worst = -1;
        int index = first;
        for (int i = first + 1; i < last; ++i) {
            double d = SegmentDistance(xs[i], ys[i], xs[first], ys[first], xs[last], ys[last]);
            if (d > worst) {
                worst = d;
                index = i;
            }
        }
        // A closed line starts and ends on one point: it is always split at its farthest point.
        bool closed = xs[first] == xs[last] && ys[first] == ys[last];
        if (worst > max_error || closed) {
            keep[index] = true;
            spans.push_back({first, index});
            spans.push_back({index, last});
        }
    }
    return keep;
}

// The cell on the left or the right of the unit step from corner (x, y) by (dx, dy), with y
// pointing down; cells outside the picture are area -1.
int SideArea(const TraceState& t, const std::vector<int>& area, int x, int y, int dx, int dy, bool left)
{
    int cx, cy;
    if (dx == 1) { cx = x; cy = left ? y - 1 : y; }
    else if (dx == -1) { cx = x - 1; cy = left ? y : y - 1; }
    else if (dy == 1) { cx = left ? x : x - 1; cy = y; }
    else { cx = left ? x - 1 : x; cy = y - 1; }
    if (cx < 0 || cy < 0 || cx >= t.width || cy >= t.height)
        return -1;
    return area[cy * t.width + cx];
}

// Turning preference for an area on the left of its border: left, then straight, then right,
// so that two cells of one area that meet only at a corner get separate loops.
int TurnRank(int in_dx, int in_dy, int out_dx, int out_dy)
{
    if (out_dx == in_dy && out_dy == -in_dx)
        return 0;
    if (out_dx == in_dx && out_dy == in_dy)
        return 1;
    return 2;
}

void BuildTrace(TraceState& t)
{
    const int w = t.width, h = t.height, vw = w + 1;
    std::vector<int> area;
    int area_count = LabelRegions(t.clr_map, w, h, area);
    t.areas.assign(area_count, TraceArea());
    // A pixel with an index below zero is in no area and counts as outside.
    for (int p = 0; p < w * h; ++p)
        if (area[p] >= 0) t.areas[area[p]].clr = t.clr_map[p];

    // Border unit edges: horizontal (x, y)-(x+1, y) and vertical (x, y)-(x, y+1).
    auto cell = [&](int x, int y) { return (x < 0 || y < 0 || x >= w || y >= h) ? -1 : area[y * w + x]; };
    std::vector<uint8_t> h_edge((size_t)w * (h + 1)), v_edge((size_t)vw * h);
    std::vector<uint8_t> degree((size_t)vw * (h + 1), 0);
    for (int y = 0; y <= h; ++y)
        for (int x = 0; x < w; ++x)
            if (cell(x, y - 1) != cell(x, y)) {
                h_edge[(size_t)y * w + x] = 1;
                ++degree[(size_t)y * vw + x];
                ++degree[(size_t)y * vw + x + 1];
            }
    for (int y = 0; y < h; ++y)
        for (int x = 0; x <= w; ++x)
            if (cell(x - 1, y) != cell(x, y)) {
                v_edge[(size_t)y * vw + x] = 1;
                ++degree[(size_t)y * vw + x];
                ++degree[(size_t)(y + 1) * vw + x];
            }

    const int dirs[4][2] = {{1, 0}, {0, 1}, {-1, 0}, {0, -1}};
    // The unvisited border edge from (x, y) in direction d, cleared on the way; false if none.
    auto take_edge = [&](int x, int y, int d) {
        int dx = dirs[d][0], dy = dirs[d][1];
        uint8_t* e = nullptr;
        if (dx == 1 && x < w) e = &h_edge[(size_t)y * w + x];
        else if (dx == -1 && x > 0) e = &h_edge[(size_t)y * w + x - 1];
        else if (dy == 1 && y < h) e = &v_edge[(size_t)y * vw + x];
        else if (dy == -1 && y > 0) e = &v_edge[(size_t)(y - 1) * vw + x];
        if (e == nullptr || *e == 0)
            return false;
        *e = 0;
        return true;
    };
    // Lines split where three or more areas meet (degree 3 or 4; the rare corner where one area
    // touches itself diagonally is split too).
    auto is_split = [&](int x, int y) { return degree[(size_t)y * vw + x] > 2; };

    auto walk = [&](int x, int y, int d) {
        TraceLine line;
        std::vector<int> xs{x}, ys{y};
        line.first_dx = dirs[d][0];
        line.first_dy = dirs[d][1];
        line.left = SideArea(t, area, x, y, dirs[d][0], dirs[d][1], true);
        line.right = SideArea(t, area, x, y, dirs[d][0], dirs[d][1], false);
        int sx = x, sy = y;
        while (true) {
            int nx = x + dirs[d][0], ny = y + dirs[d][1];
            line.cross += (double)x * ny - (double)nx * y;
            line.last_dx = dirs[d][0];
            line.last_dy = dirs[d][1];
            x = nx;
            y = ny;
            xs.push_back(x);
            ys.push_back(y);
            if (is_split(x, y) || (x == sx && y == sy))
                break;
            int next = -1;
            for (int k = 0; k < 4 && next < 0; ++k)
                if (take_edge(x, y, k)) next = k;
            if (next < 0)
                break;
            d = next;
        }
        std::vector<bool> keep = DouglasPeucker(xs, ys, t.max_error);
        for (size_t i = 0; i < xs.size(); ++i)
            if (keep[i]) {
                line.xs.push_back(xs[i]);
                line.ys.push_back(ys[i]);
            }
        t.lines.push_back(line);
    };

    for (int y = 0; y <= h; ++y)
        for (int x = 0; x <= w; ++x)
            if (is_split(x, y))
                for (int d = 0; d < 4; ++d)
                    if (take_edge(x, y, d)) walk(x, y, d);
    // What is left are closed borders with no split corner.
    for (int y = 0; y <= h; ++y)
        for (int x = 0; x < w; ++x)
            if (take_edge(x, y, 0)) walk(x, y, 0);

    // Each area walks its lines with itself on the left: a line as stored where it is the left
    // area, reversed where it is the right one.
    struct Directed {
        int line, fwd, start_x, start_y, end_x, end_y, in_dx, in_dy, out_dx, out_dy;
    };
    std::vector<std::vector<Directed>> by_area(area_count);
    for (int i = 0; i < (int)t.lines.size(); ++i) {
        const TraceLine& l = t.lines[i];
        int fx = (int)l.xs.front(), fy = (int)l.ys.front(), bx = (int)l.xs.back(), by = (int)l.ys.back();
        if (l.left >= 0)
            by_area[l.left].push_back({i, 1, fx, fy, bx, by, l.first_dx, l.first_dy, l.last_dx, l.last_dy});
        if (l.right >= 0)
            by_area[l.right].push_back({i, 0, bx, by, fx, fy, -l.last_dx, -l.last_dy, -l.first_dx, -l.first_dy});
    }
    for (int a = 0; a < area_count; ++a) {
        std::vector<Directed>& own = by_area[a];
        std::vector<bool> used(own.size(), false);
        std::unordered_map<long long, std::vector<int>> starting;
        for (size_t k = 0; k < own.size(); ++k)
            starting[(long long)own[k].start_y * vw + own[k].start_x].push_back((int)k);
        std::vector<std::vector<int>> loops;
        std::vector<double> loop_cross;
        for (size_t first = 0; first < own.size(); ++first) {
            if (used[first])
                continue;
            std::vector<int> loop;
            double cross = 0;
            size_t cur = first;
            while (true) {
                used[cur] = true;
                loop.push_back((int)cur);
                cross += own[cur].fwd ? t.lines[own[cur].line].cross : -t.lines[own[cur].line].cross;
                int best = -1, best_rank = 3;
                for (int k : starting[(long long)own[cur].end_y * vw + own[cur].end_x]) {
                    int rank = TurnRank(own[cur].out_dx, own[cur].out_dy, own[k].in_dx, own[k].in_dy);
                    if (rank < best_rank) {
                        best_rank = rank;
                        best = k;
                    }
                }
                if (best < 0 || used[best])
                    break;
                cur = best;
            }
            loops.push_back(loop);
            loop_cross.push_back(cross);
        }
        // The outer loop runs the other way round from the holes: its shoelace sum is the lowest.
        size_t outer = std::min_element(loop_cross.begin(), loop_cross.end()) - loop_cross.begin();
        TraceArea& out = t.areas[a];
        int father = -2;
        for (size_t n = 0; n < loops.size(); ++n) {
            const std::vector<int>& loop = loops[(n + outer) % loops.size()];
            for (int k : loop) {
                out.lines.push_back(own[k].line);
                out.fwds.push_back(own[k].fwd);
                if (n == 0) {
                    const TraceLine& l = t.lines[own[k].line];
                    int other = own[k].fwd ? l.right : l.left;
                    father = (father == -2 || father == other) ? other : -1;
                }
            }
        }
        out.father = father < 0 ? -1 : father;
    }
}

// ---------------------------------------------------------------- number positions

// Squared Euclidean distance transform of one row or column (Felzenszwalb and Huttenlocher).
void DistanceTransform1D(const float* f, int n, float* d, std::vector<int>& v, std::vector<float>& z)
{
    const float inf = 1e30f;
    auto cut = [&](int q, int p) { return ((f[q] + (float)q * q) - (f[p] + (float)p * p)) / (2.0f * q - 2.0f * p); };
    int k = 0;
    v[0] = 0;
    z[0] = -inf;
    z[1] = inf;
    for (int q = 1; q < n; ++q) {
        float s = cut(q, v[k]);
        while (s <= z[k]) {
            --k;
            s = cut(q, v[k]);
        }
        ++k;
        v[k] = q;
        z[k] = s;
        z[k + 1] = inf;
    }
    k = 0;
    for (int q = 0; q < n; ++q) {
        while (z[k + 1] < q)
            ++k;
        d[q] = (float)(q - v[k]) * (q - v[k]) + f[v[k]];
    }
}

std::string licence_guid, licence_key;

} // namespace

// ---------------------------------------------------------------- palette

DIGITAL_API int GetMainClrs(const uint8_t* bitmap, int width, int height, int clr_count, uint8_t* clr_info)
{
    if (bitmap == nullptr || clr_info == nullptr || width <= 0 || height <= 0 || clr_count <= 0)
        return 0;
    // k-means over a 32 x 32 x 32 colour histogram; each bin keeps the sum of its real colours.
    const int bins = 32 * 32 * 32;
    std::vector<double> sum(bins * 3, 0.0);
    std::vector<double> weight(bins, 0.0);
    const size_t pixels = (size_t)width * height;
    for (size_t p = 0; p < pixels; ++p) {
        const uint8_t* c = bitmap + p * 3;
        int bin = (c[0] >> 3) << 10 | (c[1] >> 3) << 5 | (c[2] >> 3);
        sum[bin * 3] += c[0];
        sum[bin * 3 + 1] += c[1];
        sum[bin * 3 + 2] += c[2];
        weight[bin] += 1;
    }
    std::vector<double> colors, counts;
    for (int bin = 0; bin < bins; ++bin)
        if (weight[bin] > 0) {
            for (int c = 0; c < 3; ++c) colors.push_back(sum[bin * 3 + c] / weight[bin]);
            counts.push_back(weight[bin]);
        }
    const size_t n = counts.size();
    auto dist2 = [&](size_t i, const double* q) {
        double d = 0;
        for (int c = 0; c < 3; ++c) d += (colors[i * 3 + c] - q[c]) * (colors[i * 3 + c] - q[c]);
        return d;
    };
    // Farthest-point seeding from the most common colour.
    std::vector<double> centers;
    size_t seed = std::max_element(counts.begin(), counts.end()) - counts.begin();
    std::vector<double> nearest(n, 1e300);
    for (int k = 0; k < clr_count; ++k) {
        centers.insert(centers.end(), colors.begin() + seed * 3, colors.begin() + seed * 3 + 3);
        for (size_t i = 0; i < n; ++i)
            nearest[i] = std::min(nearest[i], dist2(i, &centers[k * 3]));
        seed = std::max_element(nearest.begin(), nearest.end()) - nearest.begin();
    }
    std::vector<int> owner(n, 0);
    for (int round = 0; round < 50; ++round) {
        bool changed = false;
        for (size_t i = 0; i < n; ++i) {
            int best = 0;
            double best_d = dist2(i, &centers[0]);
            for (int k = 1; k < clr_count; ++k) {
                double d = dist2(i, &centers[k * 3]);
                if (d < best_d) {
                    best_d = d;
                    best = k;
                }
            }
            changed |= (owner[i] != best);
            owner[i] = best;
        }
        if (!changed && round > 0)
            break;
        MoveToMeans(owner, colors, counts, centers);
    }
    std::vector<int> order(clr_count);
    for (int k = 0; k < clr_count; ++k) order[k] = k;
    auto brightness = [&](int k) { return centers[k * 3] + centers[k * 3 + 1] + centers[k * 3 + 2]; };
    std::stable_sort(order.begin(), order.end(), [&](int a, int b) { return brightness(a) > brightness(b); });
    for (int k = 0; k < clr_count; ++k)
        for (int c = 0; c < 3; ++c)
            clr_info[k * 3 + c] = (uint8_t)std::lround(std::clamp(centers[order[k] * 3 + c], 0.0, 255.0));
    return 1;
}

// ---------------------------------------------------------------- SLIC

DIGITAL_API void* SLICInit(const uint8_t* bitmap, int min_slic_width, int width, int height, int clrnumber,
                           const uint8_t* inputpalette, int re_clr)
{
    if (bitmap == nullptr || inputpalette == nullptr || width <= 0 || height <= 0 || clrnumber <= 0)
        return nullptr;
    SlicState* s = new SlicState();
    s->width = width;
    s->height = height;
    s->step = std::max(1, min_slic_width);
    s->re_clr = re_clr != 0;
    s->palette.assign(inputpalette, inputpalette + clrnumber * 3);
    const size_t pixels = (size_t)width * height;
    s->rgb.assign(bitmap, bitmap + pixels * 3);
    double linear[256];
    for (int i = 0; i < 256; ++i) linear[i] = Linear(i);
    s->lab.resize(pixels);
    for (size_t p = 0; p < pixels; ++p)
        s->lab[p] = LinearToLab(linear[bitmap[p * 3]], linear[bitmap[p * 3 + 1]], linear[bitmap[p * 3 + 2]]);
    // Centres on a grid of step S; every pixel starts in the cell of the grid it lies in.
    int nx = std::max(1, (width + s->step - 1) / s->step), ny = std::max(1, (height + s->step - 1) / s->step);
    for (int j = 0; j < ny; ++j)
        for (int i = 0; i < nx; ++i) {
            double cx = (i + 0.5) * width / nx, cy = (j + 0.5) * height / ny;
            s->centers.push_back(SlicCenter{s->lab[(size_t)cy * width + (size_t)cx], cx, cy});
        }
    s->label.resize(pixels);
    for (size_t p = 0; p < pixels; ++p)
        s->label[p] = (int)((p / width) * ny / height) * nx + (int)((p % width) * nx / width);
    return s;
}

DIGITAL_API int SetClrGroups(void* obj, int group_count, const uint8_t* group_clrs)
{
    if (obj == nullptr || group_clrs == nullptr || group_count <= 0)
        return 0;
    SlicState* s = (SlicState*)obj;
    s->palette.assign(group_clrs, group_clrs + group_count * 3);
    s->re_clr = false;
    return 1;
}

DIGITAL_API int SLICLoop(void* obj)
{
    if (obj == nullptr)
        return 0;
    SlicState& s = *(SlicState*)obj;
    const int S = s.step;
    const float spatial = (kCompactness * kCompactness) / ((float)S * S);
    std::vector<float> best(s.label.size(), 1e30f);
    std::vector<int> label = s.label;
    for (int k = 0; k < (int)s.centers.size(); ++k) {
        const SlicCenter& c = s.centers[k];
        int x0 = std::max(0, (int)(c.x - S)), x1 = std::min(s.width - 1, (int)(c.x + S));
        int y0 = std::max(0, (int)(c.y - S)), y1 = std::min(s.height - 1, (int)(c.y + S));
        for (int y = y0; y <= y1; ++y)
            for (int x = x0; x <= x1; ++x) {
                size_t p = (size_t)y * s.width + x;
                float dx = (float)(x - c.x), dy = (float)(y - c.y);
                float d = LabDistance2(s.lab[p], c.lab) + (dx * dx + dy * dy) * spatial;
                if (d < best[p]) {
                    best[p] = d;
                    label[p] = k;
                }
            }
    }
    bool changed = label != s.label;
    s.label.swap(label);
    UpdateCenters(s);
    return changed ? 1 : 0;
}

DIGITAL_API int SLICRemoveNoise(void* obj)
{
    if (obj == nullptr)
        return 0;
    SlicState& s = *(SlicState*)obj;
    const int w = s.width, h = s.height;
    const size_t min_size = std::max<size_t>(1, (size_t)s.step * s.step / 4);
    std::vector<int> piece;
    int pieces = LabelRegions(s.label, w, h, piece);
    std::vector<size_t> size(pieces, 0), first(pieces, 0);
    for (size_t p = s.label.size(); p-- > 0;) {
        ++size[piece[p]];
        first[piece[p]] = p;
    }
    // Pieces are numbered in raster order of their first pixel. Each becomes a superpixel of
    // its own, but one smaller than S*S/4 joins the piece left of (or else above) its first
    // pixel, which has a lower number and so is already placed.
    std::vector<int> target(pieces);
    int count = 0;
    for (int i = 0; i < pieces; ++i) {
        size_t p = first[i];
        int neighbour = (p % w > 0) ? piece[p - 1] : (p >= (size_t)w ? piece[p - w] : -1);
        target[i] = (size[i] < min_size && neighbour >= 0) ? target[neighbour] : count++;
    }
    for (size_t p = 0; p < s.label.size(); ++p)
        s.label[p] = target[piece[p]];
    s.centers.assign(count, SlicCenter());
    UpdateCenters(s);
    return 1;
}

DIGITAL_API int SLICFinish(void* obj, int* clr_map, uint32_t* plattle_pix_count, uint8_t* outputpaltte)
{
    if (obj == nullptr)
        return 0;
    SlicState* s = (SlicState*)obj;
    const int clr_count = (int)s->palette.size() / 3;
    const int spx = (int)s->centers.size();
    // Mean colour and size of every superpixel.
    std::vector<double> mean(spx * 3, 0.0);
    std::vector<double> size(spx, 0.0);
    for (size_t p = 0; p < s->label.size(); ++p) {
        int k = s->label[p];
        for (int c = 0; c < 3; ++c) mean[k * 3 + c] += s->rgb[p * 3 + c];
        size[k] += 1;
    }
    std::vector<Lab> mean_lab(spx);
    for (int k = 0; k < spx; ++k) {
        for (int c = 0; c < 3 && size[k] > 0; ++c) mean[k * 3 + c] /= size[k];
        mean_lab[k] = RgbToLab(mean[k * 3], mean[k * 3 + 1], mean[k * 3 + 2]);
    }
    std::vector<double> palette(s->palette.begin(), s->palette.end());
    std::vector<int> choice(spx, 0);
    const int rounds = s->re_clr ? 5 : 1;
    for (int round = 0; round < rounds; ++round) {
        std::vector<Lab> palette_lab(clr_count);
        for (int i = 0; i < clr_count; ++i)
            palette_lab[i] = RgbToLab(palette[i * 3], palette[i * 3 + 1], palette[i * 3 + 2]);
        for (int k = 0; k < spx; ++k) {
            float best = 1e30f;
            for (int i = 0; i < clr_count; ++i) {
                float d = LabDistance2(mean_lab[k], palette_lab[i]);
                if (d < best) {
                    best = d;
                    choice[k] = i;
                }
            }
        }
        if (!s->re_clr || round == rounds - 1)
            break;
        MoveToMeans(choice, mean, size, palette);
    }
    for (int i = 0; i < clr_count; ++i) {
        if (plattle_pix_count != nullptr) plattle_pix_count[i] = 0;
        for (int c = 0; c < 3 && outputpaltte != nullptr; ++c)
            outputpaltte[i * 3 + c] = (uint8_t)std::lround(std::clamp(palette[i * 3 + c], 0.0, 255.0));
    }
    for (size_t p = 0; p < s->label.size(); ++p) {
        int i = choice[s->label[p]];
        if (clr_map != nullptr) clr_map[p] = i;
        if (plattle_pix_count != nullptr) ++plattle_pix_count[i];
    }
    delete s;
    return 1;
}

// ---------------------------------------------------------------- trace

DIGITAL_API void* InitTrace(const int* clr_map, int width, int height, int max_error)
{
    if (clr_map == nullptr || width <= 0 || height <= 0)
        return nullptr;
    TraceState* t = new TraceState();
    t->width = width;
    t->height = height;
    t->max_error = std::max(0, max_error);
    t->clr_map.assign(clr_map, clr_map + (size_t)width * height);
    return t;
}

DIGITAL_API void GetTrace(void* obj, uint64_t* areas)
{
    *areas = 0;
    if (obj == nullptr)
        return;
    TraceState* t = (TraceState*)obj;
    if (t->areas.empty())
        BuildTrace(*t);
    *areas = t->areas.size();
}

DIGITAL_API void GetAreasCount(void* obj, int area_idx, uint64_t* lines, int* clr, int* farterarea)
{
    TraceState* t = (TraceState*)obj;
    if (t == nullptr || area_idx < 0 || area_idx >= (int)t->areas.size()) {
        *lines = 0;
        *clr = -1;
        *farterarea = -1;
        return;
    }
    const TraceArea& a = t->areas[area_idx];
    *lines = a.lines.size();
    *clr = a.clr;
    *farterarea = a.father;
}

DIGITAL_API void GetAreas(void* obj, int area_idx, uint64_t* lines, int* fwds, int* clr, void** line_ptrs,
                          int* farterarea)
{
    GetAreasCount(obj, area_idx, lines, clr, farterarea);
    if (*lines == 0)
        return;
    TraceState* t = (TraceState*)obj;
    const TraceArea& a = t->areas[area_idx];
    for (size_t j = 0; j < a.lines.size(); ++j) {
        if (fwds != nullptr) fwds[j] = a.fwds[j];
        if (line_ptrs != nullptr) line_ptrs[j] = &t->lines[a.lines[j]];
    }
}

DIGITAL_API void GetLine(void* line_ptr, uint64_t* points, double* point_x, double* point_y)
{
    const TraceLine* line = (const TraceLine*)line_ptr;
    *points = line == nullptr ? 0 : line->xs.size();
    if (line == nullptr || point_x == nullptr || point_y == nullptr)
        return;
    std::copy(line->xs.begin(), line->xs.end(), point_x);
    std::copy(line->ys.begin(), line->ys.end(), point_y);
}

DIGITAL_API void FinishTrace(void* obj)
{
    delete (TraceState*)obj;
}

// ---------------------------------------------------------------- number positions

DIGITAL_API int GetDigitalNumber2(const uint8_t* bmp_clr, int width, int height, const uint8_t* clrs, int clr_count,
                                  float* center_info, int* center_count)
{
    *center_count = 0;
    if (bmp_clr == nullptr || clrs == nullptr || width <= 0 || height <= 0 || clr_count <= 0)
        return 0;
    const size_t pixels = (size_t)width * height;
    // A pixel within this squared RGB distance of a palette colour takes its index; blended
    // edge pixels and the background take none.
    const int near2 = 3 * 16 * 16;
    std::vector<int> index(pixels, -1);
    for (size_t p = 0; p < pixels; ++p) {
        const uint8_t* px = bmp_clr + p * 4; // B G R A
        int best = near2 + 1;
        for (int i = 0; i < clr_count; ++i) {
            int dr = px[2] - clrs[i * 3], dg = px[1] - clrs[i * 3 + 1], db = px[0] - clrs[i * 3 + 2];
            int d = dr * dr + dg * dg + db * db;
            if (d < best) {
                best = d;
                index[p] = i;
            }
        }
    }
    std::vector<int> region;
    int regions = LabelRegions(index, width, height, region);
    // Distance of every pixel to the nearest pixel that lies on a region's edge or in none.
    std::vector<float> f(pixels);
    for (size_t p = 0; p < pixels; ++p) {
        int x = (int)(p % width), y = (int)(p / width);
        bool edge = region[p] < 0 || x == 0 || y == 0 || x == width - 1 || y == height - 1 ||
                    region[p - 1] != region[p] || region[p + 1] != region[p] || region[p - width] != region[p] ||
                    region[p + width] != region[p];
        f[p] = edge ? 0.0f : 1e20f;
    }
    const int longest = std::max(width, height);
    std::vector<float> in(longest), out(longest), z(longest + 1);
    std::vector<int> v(longest);
    for (int x = 0; x < width; ++x) {
        for (int y = 0; y < height; ++y) in[y] = f[(size_t)y * width + x];
        DistanceTransform1D(in.data(), height, out.data(), v, z);
        for (int y = 0; y < height; ++y) f[(size_t)y * width + x] = out[y];
    }
    for (int y = 0; y < height; ++y) {
        DistanceTransform1D(&f[(size_t)y * width], width, out.data(), v, z);
        std::copy(out.begin(), out.begin() + width, f.begin() + (size_t)y * width);
    }
    std::vector<float> farthest(regions, -1.0f);
    std::vector<size_t> where(regions, 0);
    for (size_t p = 0; p < pixels; ++p) {
        int r = region[p];
        if (r >= 0 && f[p] > farthest[r]) {
            farthest[r] = f[p];
            where[r] = p;
        }
    }
    int count = 0;
    for (int r = 0; r < regions; ++r) {
        float radius = std::sqrt(farthest[r]);
        if (radius < 2.0f)
            continue;
        if (center_info != nullptr) {
            center_info[count * 4] = (float)(where[r] % width) + 0.5f;
            center_info[count * 4 + 1] = (float)(where[r] / width) + 0.5f;
            center_info[count * 4 + 2] = radius;
            center_info[count * 4 + 3] = (float)index[where[r]];
        }
        ++count;
    }
    *center_count = count;
    return 1;
}

// ---------------------------------------------------------------- licence

DIGITAL_API void CheckLicenceKey(const char* guid, const char* key)
{
    licence_guid = guid != nullptr ? guid : "";
    licence_key = key != nullptr ? key : "";
}
