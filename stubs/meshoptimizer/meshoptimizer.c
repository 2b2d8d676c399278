/* Stand-in for meshoptimizer's meshopt_simplifyWithAttributes (0.21+ signature), built by the
 * test project into its output as libmeshoptimizer.so so the Linux tests can run the GLB
 * optimizer. On Windows the program ships a real meshoptimizer build beside EltaVik.exe.
 *
 * Written from the function's contract only. Edges collapse one endpoint onto the other, cheapest
 * first by a plane quadric (squared distances, in units of the mesh's largest extent, to the planes
 * of the triangles and open borders merged so far), while the error stays within target_error.
 * Attributes are accepted but not weighed: vertices sharing a position with another vertex
 * (attribute seams), locked vertices and non-manifold ones never move. Border vertices move only
 * along their border, and collapses that break the surface's topology or flip a triangle are skipped. */
#include <math.h>
#include <stdlib.h>
#include <string.h>

typedef struct { double cost; unsigned from, to, stamp_from, stamp_to; } Candidate;
typedef struct { float x, y, z; unsigned id; } Key;
typedef struct { unsigned a, b, tri; } Edge;

typedef struct
{
    unsigned* idx; unsigned char *dead, *kind; /* kind: 0 interior, 1 border, 2 fixed */
    int *head, *next; unsigned *stamp, *mark, round;
    double *pos, *q; /* q: 10 per vertex, xx xy xz yy yz zz x y z 1 */
    Candidate* heap; size_t size, capacity;
} Mesh;

static int by_position(const void* l, const void* r)
{
    const Key *a = l, *b = r;
    return a->x != b->x ? (a->x < b->x ? -1 : 1) : a->y != b->y ? (a->y < b->y ? -1 : 1) : a->z != b->z ? (a->z < b->z ? -1 : 1) : 0;
}

static int by_edge(const void* l, const void* r)
{
    const Edge *a = l, *b = r;
    return a->a != b->a ? (a->a < b->a ? -1 : 1) : a->b != b->b ? (a->b < b->b ? -1 : 1) : 0;
}

/* Unnormalized normal of triangle t, with vertex `from` replaced by `to`. */
static void normal(const Mesh* m, size_t t, unsigned from, unsigned to, double n[3])
{
    const double* p[3];
    for (int c = 0; c < 3; c++) p[c] = m->pos + 3 * (size_t)(m->idx[3 * t + c] == from ? to : m->idx[3 * t + c]);
    double e[3], f[3];
    for (int k = 0; k < 3; k++) { e[k] = p[1][k] - p[0][k]; f[k] = p[2][k] - p[0][k]; }
    n[0] = e[1] * f[2] - e[2] * f[1]; n[1] = e[2] * f[0] - e[0] * f[2]; n[2] = e[0] * f[1] - e[1] * f[0];
}

static void add_plane(double* q, const double n[3], const double* point)
{
    double len = sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
    if (len <= 0) return;
    double a = n[0] / len, b = n[1] / len, c = n[2] / len, d = -(a * point[0] + b * point[1] + c * point[2]);
    q[0] += a * a; q[1] += a * b; q[2] += a * c; q[3] += b * b; q[4] += b * c; q[5] += c * c;
    q[6] += a * d; q[7] += b * d; q[8] += c * d; q[9] += d * d;
}

static double evaluate(const double* q, const double* p)
{
    double x = p[0], y = p[1], z = p[2];
    double r = q[0] * x * x + 2 * q[1] * x * y + 2 * q[2] * x * z + q[3] * y * y + 2 * q[4] * y * z + q[5] * z * z
        + 2 * (q[6] * x + q[7] * y + q[8] * z) + q[9];
    return r > 0 ? r : 0;
}

static int push(Mesh* m, unsigned from, unsigned to)
{
    if (m->kind[from] == 2 || (m->kind[from] == 1 && m->kind[to] == 0)) return 1;
    if (m->size == m->capacity)
    {
        Candidate* grown = realloc(m->heap, (m->capacity * 2 + 64) * sizeof(Candidate));
        if (!grown) return 0;
        m->heap = grown; m->capacity = m->capacity * 2 + 64;
    }
    const double* p = m->pos + 3 * (size_t)to;
    Candidate c = { evaluate(m->q + 10 * (size_t)from, p) + evaluate(m->q + 10 * (size_t)to, p), from, to, m->stamp[from], m->stamp[to] };
    size_t i = m->size++;
    for (; i > 0 && m->heap[(i - 1) / 2].cost > c.cost; i = (i - 1) / 2) m->heap[i] = m->heap[(i - 1) / 2];
    m->heap[i] = c;
    return 1;
}

static Candidate pop(Mesh* m)
{
    Candidate top = m->heap[0], last = m->heap[--m->size];
    size_t i = 0;
    for (size_t child; (child = 2 * i + 1) < m->size; i = child)
    {
        if (child + 1 < m->size && m->heap[child + 1].cost < m->heap[child].cost) child++;
        if (m->heap[child].cost >= last.cost) break;
        m->heap[i] = m->heap[child];
    }
    if (m->size) m->heap[i] = last;
    return top;
}

static int has(const Mesh* m, size_t t, unsigned v) { return m->idx[3 * t] == v || m->idx[3 * t + 1] == v || m->idx[3 * t + 2] == v; }

/* The edge must still exist, border vertices stay on their border, the two endpoints share exactly
 * the neighbours opposite the edge, and no remaining triangle of `from` flips. */
static int allowed(Mesh* m, unsigned from, unsigned to)
{
    unsigned shared = 0, common = 0, round = m->round += 2;
    for (int e = m->head[from]; e >= 0; e = m->next[e])
    {
        size_t t = e / 3;
        if (m->dead[t]) continue;
        shared += has(m, t, to);
        for (int c = 0; c < 3; c++) if (m->idx[3 * t + c] != from) m->mark[m->idx[3 * t + c]] = round;
    }
    if (shared == 0 || shared > 2 || (m->kind[from] == 1 && shared != 1)) return 0;
    for (int e = m->head[to]; e >= 0; e = m->next[e])
        for (int c = 0; c < 3 && !m->dead[e / 3]; c++)
        {
            unsigned w = m->idx[3 * (size_t)(e / 3) + c];
            if (w != to && m->mark[w] == round) { m->mark[w] = round + 1; common++; }
        }
    if (common != shared) return 0;
    for (int e = m->head[from]; e >= 0; e = m->next[e])
    {
        size_t t = e / 3;
        if (m->dead[t] || has(m, t, to)) continue;
        double before[3], after[3];
        normal(m, t, from, from, before); normal(m, t, from, to, after);
        if (before[0] * after[0] + before[1] * after[1] + before[2] * after[2] <= 0) return 0;
    }
    return 1;
}

size_t meshopt_simplifyWithAttributes(unsigned int* destination, const unsigned int* indices, size_t index_count,
    const float* vertex_positions, size_t vertex_count, size_t vertex_positions_stride,
    const float* vertex_attributes, size_t vertex_attributes_stride, const float* attribute_weights, size_t attribute_count,
    const unsigned char* vertex_lock, size_t target_index_count, float target_error, unsigned int options, float* result_error)
{
    (void)vertex_attributes; (void)vertex_attributes_stride; (void)attribute_weights; (void)attribute_count;
    size_t tris = index_count / 3, live = 0, keys = 0, edges = 0, written = 0;
    double worst = 0, limit = target_error > 0 ? (double)target_error * target_error : 0;
    Mesh m = { 0 };
    m.idx = malloc(3 * tris * sizeof(unsigned) + 1); m.dead = calloc(tris + 1, 1); m.kind = calloc(vertex_count + 1, 1);
    m.head = malloc((vertex_count + 1) * sizeof(int)); m.next = malloc((3 * tris + 1) * sizeof(int));
    m.stamp = calloc(vertex_count + 1, sizeof(unsigned)); m.mark = calloc(vertex_count + 1, sizeof(unsigned));
    m.pos = malloc((3 * vertex_count + 1) * sizeof(double)); m.q = calloc(10 * vertex_count + 1, sizeof(double));
    Key* key = malloc((vertex_count + 1) * sizeof(Key));
    Edge* edge = malloc((3 * tris + 1) * sizeof(Edge));
    int ok = m.idx && m.dead && m.kind && m.head && m.next && m.stamp && m.mark && m.pos && m.q && key && edge;
    if (ok) memcpy(m.idx, indices, 3 * tris * sizeof(unsigned));
    for (size_t t = 0; ok && t < tris; t++)
        for (int c = 0; c < 3; c++) ok &= m.idx[3 * t + c] < vertex_count;
    if (ok)
    {
        /* Positions are divided by the largest extent of the referenced vertices, so errors are relative. */
        float lo[3] = { INFINITY, INFINITY, INFINITY }, hi[3] = { -INFINITY, -INFINITY, -INFINITY };
        for (size_t i = 0; i < 3 * tris; i++)
            for (int k = 0; k < 3; k++)
            {
                float v = ((const float*)((const char*)vertex_positions + m.idx[i] * vertex_positions_stride))[k];
                lo[k] = v < lo[k] ? v : lo[k]; hi[k] = v > hi[k] ? v : hi[k];
            }
        double extent = 0;
        for (int k = 0; k < 3; k++) extent = hi[k] - lo[k] > extent ? hi[k] - lo[k] : extent;
        if (!(extent > 0)) extent = 1;
        for (size_t v = 0; v < vertex_count; v++)
        {
            const float* p = (const float*)((const char*)vertex_positions + v * vertex_positions_stride);
            for (int k = 0; k < 3; k++) m.pos[3 * v + k] = p[k] / extent;
            m.head[v] = -1;
            if (vertex_lock && vertex_lock[v]) m.kind[v] = 2;
        }
        for (size_t t = 0; t < tris; t++)
        {
            unsigned* x = m.idx + 3 * t;
            if (x[0] == x[1] || x[1] == x[2] || x[0] == x[2]) { m.dead[t] = 1; continue; }
            live++;
            double n[3];
            normal(&m, t, 0, 0, n);
            for (int c = 0; c < 3; c++)
            {
                m.next[3 * t + c] = m.head[x[c]]; m.head[x[c]] = (int)(3 * t + c);
                add_plane(m.q + 10 * (size_t)x[c], n, m.pos + 3 * (size_t)x[c]);
                if (!m.mark[x[c]]++) { const float* p = (const float*)((const char*)vertex_positions + x[c] * vertex_positions_stride); key[keys++] = (Key){ p[0], p[1], p[2], x[c] }; }
                edge[edges++] = (Edge){ x[c] < x[(c + 1) % 3] ? x[c] : x[(c + 1) % 3], x[c] < x[(c + 1) % 3] ? x[(c + 1) % 3] : x[c], (unsigned)t };
            }
        }
        /* Seams: several vertices at one position stay where they are. */
        qsort(key, keys, sizeof(Key), by_position);
        for (size_t i = 1; i < keys; i++)
            if (!by_position(key + i - 1, key + i)) m.kind[key[i - 1].id] = m.kind[key[i].id] = 2;
        /* Edges used once are borders (with a plane along them); edges used more than twice are non-manifold. */
        memset(m.mark, 0, vertex_count * sizeof(unsigned));
        qsort(edge, edges, sizeof(Edge), by_edge);
        for (size_t i = 0, j; i < edges; i = j)
        {
            for (j = i + 1; j < edges && !by_edge(edge + i, edge + j); j++) {}
            unsigned ends[2] = { edge[i].a, edge[i].b };
            if (j - i > 2) m.kind[ends[0]] = m.kind[ends[1]] = 2;
            if (j - i != 1) continue;
            double n[3], e[3], side[3];
            normal(&m, edge[i].tri, 0, 0, n);
            for (int k = 0; k < 3; k++) e[k] = m.pos[3 * (size_t)ends[1] + k] - m.pos[3 * (size_t)ends[0] + k];
            side[0] = e[1] * n[2] - e[2] * n[1]; side[1] = e[2] * n[0] - e[0] * n[2]; side[2] = e[0] * n[1] - e[1] * n[0];
            for (int k = 0; k < 2; k++)
            {
                add_plane(m.q + 10 * (size_t)ends[k], side, m.pos + 3 * (size_t)ends[0]);
                if (m.kind[ends[k]] < 2) m.kind[ends[k]] = (options & 1) || ++m.mark[ends[k]] > 2 ? 2 : 1;
            }
        }
        memset(m.mark, 0, vertex_count * sizeof(unsigned));
        /* Passes repeat while they make progress, since skipped collapses may become valid later. */
        for (size_t collapsed = 1; ok && collapsed && live * 3 > target_index_count;)
        {
            collapsed = 0; m.size = 0;
            for (size_t t = 0; ok && t < tris; t++)
                for (int c = 0; c < 3 && !m.dead[t]; c++)
                    ok = push(&m, m.idx[3 * t + c], m.idx[3 * t + (c + 1) % 3]) && push(&m, m.idx[3 * t + (c + 1) % 3], m.idx[3 * t + c]);
            while (ok && m.size && live * 3 > target_index_count)
            {
                Candidate c = pop(&m);
                unsigned from = c.from, to = c.to;
                if (c.stamp_from != m.stamp[from] || c.stamp_to != m.stamp[to]) continue;
                if (c.cost > limit) break;
                if (!allowed(&m, from, to)) continue;
                int list = -1, next;
                for (int e = m.head[from]; e >= 0; e = next)
                {
                    next = m.next[e];
                    if (m.dead[e / 3]) continue;
                    if (has(&m, e / 3, to)) { m.dead[e / 3] = 1; live--; continue; }
                    m.idx[e] = to; m.next[e] = list; list = e;
                }
                for (int e = m.head[to]; e >= 0; e = next)
                {
                    next = m.next[e];
                    if (!m.dead[e / 3]) { m.next[e] = list; list = e; }
                }
                m.head[to] = list; m.head[from] = -1;
                for (int k = 0; k < 10; k++) m.q[10 * (size_t)to + k] += m.q[10 * (size_t)from + k];
                m.stamp[from]++; m.stamp[to]++; collapsed++;
                worst = c.cost > worst ? c.cost : worst;
                for (int e = list; ok && e >= 0; e = m.next[e])
                    for (int k = 0; ok && k < 3; k++)
                    {
                        unsigned w = m.idx[3 * (size_t)(e / 3) + k];
                        if (w != to) ok = push(&m, to, w) && push(&m, w, to);
                    }
            }
        }
    }
    /* Without memory (or with out-of-range indices) the input is returned as it came. */
    if (!ok) memmove(destination, indices, index_count * sizeof(unsigned));
    for (size_t t = 0; ok && t < tris; t++)
        if (!m.dead[t]) { memcpy(destination + written, m.idx + 3 * t, 3 * sizeof(unsigned)); written += 3; }
    if (result_error) *result_error = (float)sqrt(worst);
    free(m.idx); free(m.dead); free(m.kind); free(m.head); free(m.next); free(m.stamp); free(m.mark);
    free(m.pos); free(m.q); free(m.heap); free(key); free(edge);
    return ok ? written : index_count;
}
