/*
 * Stand-in for the native conic solver (the Clarabel and SCS libraries, which no registry serves
 * here): the one interior-point core behind libclarabel_c.so and libscs.so.
 *
 * Method. A primal-dual interior-point method on the homogeneous self-dual embedding of
 *     minimize 1/2 x'Px + q'x   subject to   Ax + s = b,  s in K,
 * with iterate (x, z, s, tau, kappa), z in K* (= K for these self-dual cones, free on zero cones):
 *     r_x = Px + A'z + q tau,   r_z = Ax + s - b tau,   r_tau = q'x + b'z + x'Px/tau + kappa.
 * Each iteration takes a Mehrotra predictor-corrector step. The linearised system is reduced to the
 * quasi-definite KKT matrix
 *     [ P   A' ]
 *     [ A  -H  ]      H = W'W (Nesterov-Todd scaling of each cone, zero on zero cones),
 * solved for two right-hand sides (the constant [-q; b] and the step's own), after which the tau
 * step follows from a scalar Schur complement and kappa from its complementarity row.
 *   - Nonnegative cones: W = diag(sqrt(s/z)), lambda = sqrt(s.z).
 *   - Second-order cones: the NT point wbar (wbar'Jwbar = 1) and eta = (s'Js / z'Jz)^(1/4) give the
 *     symmetric W = eta [w0 w1'; w1 I + w1 w1'/(1+w0)], lambda = Wz, and H = eta^2 (2 wbar wbar' - J).
 *     H is entered into the KKT matrix as a DENSE block (its upper triangle) per cone: the cones the
 *     callers use are small (dimension 3 to a few tens), where a dense block is cheapest. Products
 *     with W, W^-1, the Jordan product and its inverse are applied in O(d) without forming W.
 * The KKT pattern is fixed per problem: its fill-reducing order comes from SuiteSparse AMD, the
 * permuted upper triangle is factorised by SuiteSparse LDL (symbolic once, numeric every
 * iteration). Static regularisation (+delta on the x block, -delta on the z block) keeps every
 * pivot nonzero; optional iterative refinement against the unregularised matrix recovers the
 * accuracy. Where refinement stops short on a problem without second-order cones, the x block's
 * delta drops to the smallest curvature of the scaled cost for the rest of the solve. With refinement on, each second-order cone block of H also gets a diagonal shift of
 * 1e-14 times its largest entry, which keeps the nearly singular block definite in floating
 * point. Before solving, the data are equilibrated (Ruiz scaling of the columns and rows of
 * [P A'; A 0], one common factor per second-order cone, and a cost scale).
 * Exits: solved (residuals and gap within tolerance), primal infeasible (z with A'z ~ 0, b'z < 0),
 * dual infeasible (x with Px ~ 0, Ax + s ~ 0, q'x < 0), iteration or time limit, and, when the step
 * collapses or a factorisation fails, the "almost" variants checked against the reduced tolerances,
 * else insufficient progress or numerical error.
 */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#include <amd.h>
#include <ldl.h>

#include "conic_core.h"

/* relative shift of a second-order cone block of H, used together with iterative refinement */
static const double soc_shift_rel = 1e-14;

struct cc_solver
{
    int n, m, N;
    cc_settings set;

    /* raw data */
    int *Pp, *Pi, Pnz;
    double *Px;
    int *Ap, *Ai, Anz;
    double *Ax;
    double *q, *b;
    int ncones, nu;
    int *ctype, *cdim, *coff;

    /* equilibrated data */
    double *Ps, *As, *qs, *bs, *Dx, *Ez, cscale;

    /* KKT: permuted upper triangle and where each source value goes */
    int *Kp, *Ki, Knz;
    double *Kx;
    int *perm, *pinv;
    int *slotP, *slotA, *slotDx, *slotDz, *slotH;
    double *dreg;
    double delta;
    int stalled; /* refinement fell short (1), may not be blamed on the x block's shift (-1) */
    int *Lp, *Parent, *Lnz, *Li, *Flag, *Pattern;
    double *Lx, *Dl, *Y;

    /* iterate and scaling */
    double *x, *z, *s, tau, kappa;
    double *w, *lam, *eta;

    /* work */
    double *Pxv, *Axv, *Atz, *rx, *rz;
    double *rhs, *sol1, *sol2, *dx, *dz, *ds, *dsbar;
    double *t1, *t2, *t3, *t4;
    double *kb, *kx, *kr, *kd, *kbak;

    /* result */
    double *xr, *zr, *sr;
    cc_status status;
    int iterations;
    double pobj, dobj, r_prim, r_dual, gap_abs, setup_time, solve_time;
};

static double now_s(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (double)t.tv_sec + 1e-9 * (double)t.tv_nsec;
}

static double norm_inf(const double *v, int k)
{
    double r = 0;
    for (int i = 0; i < k; i++)
        if (fabs(v[i]) > r) r = fabs(v[i]);
    return r;
}

static double dot(const double *a, const double *b, int k)
{
    double r = 0;
    for (int i = 0; i < k; i++) r += a[i] * b[i];
    return r;
}

void cc_default_settings(cc_settings *set)
{
    set->max_iter = 200;
    set->time_limit = INFINITY;
    set->verbose = 0;
    set->max_step_fraction = 0.99;
    set->tol_gap_abs = 1e-8;
    set->tol_gap_rel = 1e-8;
    set->tol_feas = 1e-8;
    set->tol_infeas_abs = 1e-8;
    set->tol_infeas_rel = 1e-8;
    set->reduced_tol_gap_abs = 5e-5;
    set->reduced_tol_gap_rel = 5e-5;
    set->reduced_tol_feas = 1e-4;
    set->reduced_tol_infeas_abs = 5e-12;
    set->reduced_tol_infeas_rel = 5e-5;
    set->equilibrate_enable = 1;
    set->equilibrate_max_iter = 10;
    set->equilibrate_min_scaling = 1e-4;
    set->equilibrate_max_scaling = 1e4;
    set->min_terminate_step_length = 1e-4;
    set->static_reg_constant = 1e-8;
    set->static_reg_proportional = 4.9e-32;
    set->iterative_refinement_enable = 1;
    set->ir_reltol = 1e-13;
    set->ir_abstol = 1e-12;
    set->ir_max_iter = 10;
    set->ir_stop_ratio = 5.0;
}

/*
 * Sorts the triplets (ti[t], tj[t]) of an nr x nc matrix into CSC with rows ascending in each
 * column; repeated positions share one entry. slot[t] receives the entry of triplet t.
 * Returns the entry count, or -1 when memory runs out.
 */
static int compress(int nr, int nc, int nt, const int *ti, const int *tj, int **Cp, int **Ci, int *slot)
{
    int big = (nr > nc ? nr : nc) + 1;
    int *cnt = calloc((size_t)big, sizeof(int));
    int *o1 = malloc(sizeof(int) * (size_t)(nt > 0 ? nt : 1));
    int *o2 = malloc(sizeof(int) * (size_t)(nt > 0 ? nt : 1));
    int *cp = calloc((size_t)nc + 1, sizeof(int));
    int *ci = malloc(sizeof(int) * (size_t)(nt > 0 ? nt : 1));
    if (!cnt || !o1 || !o2 || !cp || !ci)
    {
        free(cnt); free(o1); free(o2); free(cp); free(ci);
        return -1;
    }
    /* stable bucket pass by row, then by column: ordered by (column, row) */
    for (int t = 0; t < nt; t++) cnt[ti[t] + 1]++;
    for (int i = 0; i < nr; i++) cnt[i + 1] += cnt[i];
    for (int t = 0; t < nt; t++) o1[cnt[ti[t]]++] = t;
    memset(cnt, 0, sizeof(int) * (size_t)big);
    for (int t = 0; t < nt; t++) cnt[tj[t] + 1]++;
    for (int j = 0; j < nc; j++) cnt[j + 1] += cnt[j];
    for (int k = 0; k < nt; k++) { int t = o1[k]; o2[cnt[tj[t]]++] = t; }
    int nnz = 0, pi = -1, pj = -1;
    for (int k = 0; k < nt; k++)
    {
        int t = o2[k];
        if (ti[t] != pi || tj[t] != pj)
        {
            ci[nnz] = ti[t];
            cp[tj[t] + 1]++;
            nnz++;
            pi = ti[t];
            pj = tj[t];
        }
        slot[t] = nnz - 1;
    }
    for (int j = 0; j < nc; j++) cp[j + 1] += cp[j];
    free(cnt); free(o1); free(o2);
    *Cp = cp;
    *Ci = ci;
    return nnz;
}

/* y = S v for a symmetric S stored as its upper triangle in CSC. */
static void symv_upper(int k, const int *Sp, const int *Si, const double *Sx, const double *v, double *y)
{
    memset(y, 0, sizeof(double) * (size_t)k);
    for (int j = 0; j < k; j++)
        for (int p = Sp[j]; p < Sp[j + 1]; p++)
        {
            int i = Si[p];
            y[i] += Sx[p] * v[j];
            if (i != j) y[j] += Sx[p] * v[i];
        }
}

/* ---- cones ------------------------------------------------------------------------------- */

/* Nesterov-Todd scaling of every cone from (s, z). Returns 0 when a point has left its cone. */
static int cones_nt(cc_solver *w)
{
    for (int k = 0; k < w->ncones; k++)
    {
        int o = w->coff[k], d = w->cdim[k];
        double *s = w->s + o, *z = w->z + o, *wb = w->w + o, *l = w->lam + o;
        if (w->ctype[k] == CC_CONE_NONNEG)
        {
            for (int i = 0; i < d; i++)
            {
                if (!(s[i] > 0) || !(z[i] > 0)) return 0;
                wb[i] = sqrt(s[i] / z[i]);
                l[i] = sqrt(s[i] * z[i]);
            }
        }
        else if (w->ctype[k] == CC_CONE_SOC)
        {
            double sn1 = sqrt(dot(s + 1, s + 1, d - 1)), zn1 = sqrt(dot(z + 1, z + 1, d - 1));
            double sres = (s[0] - sn1) * (s[0] + sn1), zres = (z[0] - zn1) * (z[0] + zn1);
            if (!(s[0] > sn1) || !(z[0] > zn1) || !(sres > 0) || !(zres > 0)) return 0;
            double sq = sqrt(sres), zq = sqrt(zres);
            /* sbar'zbar with sbar = s/sq, zbar = z/zq */
            double sz = dot(s, z, d) / (sq * zq);
            double gamma = sqrt(0.5 * (1.0 + sz));
            wb[0] = (s[0] / sq + z[0] / zq) / (2.0 * gamma);
            for (int i = 1; i < d; i++) wb[i] = (s[i] / sq - z[i] / zq) / (2.0 * gamma);
            /* keep wbar on the hyperboloid w0^2 - |w1|^2 = 1 */
            double w1n = sqrt(dot(wb + 1, wb + 1, d - 1));
            wb[0] = sqrt(1.0 + w1n * w1n);
            w->eta[k] = sqrt(sq / zq);
        }
    }
    /* lambda = W z */
    for (int k = 0; k < w->ncones; k++)
    {
        if (w->ctype[k] != CC_CONE_SOC) continue;
        int o = w->coff[k], d = w->cdim[k];
        double *z = w->z + o, *wb = w->w + o, *l = w->lam + o, e = w->eta[k];
        double w1z1 = dot(wb + 1, z + 1, d - 1);
        double c = z[0] + w1z1 / (1.0 + wb[0]);
        l[0] = e * (wb[0] * z[0] + w1z1);
        for (int i = 1; i < d; i++) l[i] = e * (z[i] + c * wb[i]);
    }
    return 1;
}

/* out = W v (inv = 0) or W^-1 v (inv = 1); zero on zero cones. out may not alias v. */
static void cones_W(const cc_solver *w, int inv, const double *v, double *out)
{
    for (int k = 0; k < w->ncones; k++)
    {
        int o = w->coff[k], d = w->cdim[k];
        const double *vv = v + o, *wb = w->w + o;
        double *r = out + o;
        if (w->ctype[k] == CC_CONE_ZERO)
            for (int i = 0; i < d; i++) r[i] = 0;
        else if (w->ctype[k] == CC_CONE_NONNEG)
            for (int i = 0; i < d; i++) r[i] = inv ? vv[i] / wb[i] : vv[i] * wb[i];
        else
        {
            double e = inv ? 1.0 / w->eta[k] : w->eta[k], sg = inv ? -1.0 : 1.0;
            double w1v1 = dot(wb + 1, vv + 1, d - 1);
            double c = sg * vv[0] + w1v1 / (1.0 + wb[0]);
            r[0] = e * (wb[0] * vv[0] + sg * w1v1);
            for (int i = 1; i < d; i++) r[i] = e * (vv[i] + c * wb[i]);
        }
    }
}

/* out = H v = W'W v; zero on zero cones. */
static void cones_H(const cc_solver *w, const double *v, double *out, double *tmp)
{
    cones_W(w, 0, v, tmp);
    cones_W(w, 0, tmp, out);
}

/* Jordan product out = u o v. */
static void cones_jprod(const cc_solver *w, const double *u, const double *v, double *out)
{
    for (int k = 0; k < w->ncones; k++)
    {
        int o = w->coff[k], d = w->cdim[k];
        if (w->ctype[k] == CC_CONE_ZERO)
            for (int i = 0; i < d; i++) out[o + i] = 0;
        else if (w->ctype[k] == CC_CONE_NONNEG)
            for (int i = 0; i < d; i++) out[o + i] = u[o + i] * v[o + i];
        else
        {
            double u0 = u[o], v0 = v[o];
            out[o] = dot(u + o, v + o, d);
            for (int i = 1; i < d; i++) out[o + i] = u0 * v[o + i] + v0 * u[o + i];
        }
    }
}

/* out = lambda \ v, the solution of lambda o out = v. */
static void cones_jdiv(const cc_solver *w, const double *v, double *out)
{
    for (int k = 0; k < w->ncones; k++)
    {
        int o = w->coff[k], d = w->cdim[k];
        const double *l = w->lam + o;
        if (w->ctype[k] == CC_CONE_ZERO)
            for (int i = 0; i < d; i++) out[o + i] = 0;
        else if (w->ctype[k] == CC_CONE_NONNEG)
            for (int i = 0; i < d; i++) out[o + i] = v[o + i] / l[i];
        else
        {
            double l1n2 = dot(l + 1, l + 1, d - 1);
            double l1v1 = dot(l + 1, v + o + 1, d - 1);
            double x0 = (l[0] * v[o] - l1v1) / (l[0] * l[0] - l1n2);
            out[o] = x0;
            for (int i = 1; i < d; i++) out[o + i] = (v[o + i] - x0 * l[i]) / l[0];
        }
    }
}

/* Largest step a >= 0 with x + a dx still in the cones (capped at amax). */
static double cones_step(const cc_solver *w, const double *x, const double *dx, double amax)
{
    double a = amax;
    for (int k = 0; k < w->ncones; k++)
    {
        int o = w->coff[k], d = w->cdim[k];
        if (w->ctype[k] == CC_CONE_NONNEG)
        {
            for (int i = o; i < o + d; i++)
                if (dx[i] < 0 && -x[i] / dx[i] < a) a = -x[i] / dx[i];
        }
        else if (w->ctype[k] == CC_CONE_SOC)
        {
            const double *u = x + o, *du = dx + o;
            double qa = du[0] * du[0] - dot(du + 1, du + 1, d - 1);
            double qb = 2.0 * (u[0] * du[0] - dot(u + 1, du + 1, d - 1));
            double un1 = sqrt(dot(u + 1, u + 1, d - 1));
            double qc = (u[0] - un1) * (u[0] + un1);
            if (qc < 0) qc = 0;
            double disc = qb * qb - 4.0 * qa * qc;
            double r = INFINITY;
            if (qc == 0)
                r = 0;
            else if ((qa > 0 && qb > 0) || disc < 0)
                r = INFINITY;
            else if (qa == 0)
                r = qb < 0 ? -qc / qb : INFINITY;
            else
            {
                double t = -0.5 * (qb + copysign(sqrt(disc), qb));
                double r1 = t != 0 ? qc / t : INFINITY, r2 = t / qa;
                if (r1 > 0 && r1 < r) r = r1;
                if (r2 > 0 && r2 < r) r = r2;
            }
            if (r < a) a = r;
        }
    }
    return a;
}

/* Moves v into the interior of its cones by adding a multiple of the identity element. */
static void cones_shift(const cc_solver *w, double *v)
{
    for (int k = 0; k < w->ncones; k++)
    {
        int o = w->coff[k], d = w->cdim[k];
        double mineig;
        if (w->ctype[k] == CC_CONE_ZERO) continue;
        if (w->ctype[k] == CC_CONE_NONNEG)
        {
            mineig = INFINITY;
            for (int i = o; i < o + d; i++) if (v[i] < mineig) mineig = v[i];
        }
        else
            mineig = v[o] - sqrt(dot(v + o + 1, v + o + 1, d - 1));
        if (mineig < 1e-8)
        {
            double add = 1.0 - mineig;
            if (w->ctype[k] == CC_CONE_NONNEG)
                for (int i = o; i < o + d; i++) v[i] += add;
            else
                v[o] += add;
        }
    }
}

/* ---- equilibration ----------------------------------------------------------------------- */

static double clampd(double v, double lo, double hi) { return v < lo ? lo : v > hi ? hi : v; }

static void equilibrate(cc_solver *w)
{
    int n = w->n, m = w->m;
    memcpy(w->Ps, w->Px, sizeof(double) * (size_t)w->Pnz);
    memcpy(w->As, w->Ax, sizeof(double) * (size_t)w->Anz);
    for (int j = 0; j < n; j++) w->Dx[j] = 1;
    for (int r = 0; r < m; r++) w->Ez[r] = 1;
    double lo = w->set.equilibrate_min_scaling, hi = w->set.equilibrate_max_scaling;
    double *cn = w->t1, *rn = w->t2; /* sizes N >= n, m */
    for (int it = 0; w->set.equilibrate_enable && it < w->set.equilibrate_max_iter; it++)
    {
        memset(cn, 0, sizeof(double) * (size_t)n);
        memset(rn, 0, sizeof(double) * (size_t)m);
        for (int j = 0; j < n; j++)
            for (int p = w->Pp[j]; p < w->Pp[j + 1]; p++)
            {
                double v = fabs(w->Ps[p]);
                int i = w->Pi[p];
                if (v > cn[j]) cn[j] = v;
                if (v > cn[i]) cn[i] = v;
            }
        for (int j = 0; j < n; j++)
            for (int p = w->Ap[j]; p < w->Ap[j + 1]; p++)
            {
                double v = fabs(w->As[p]);
                int r = w->Ai[p];
                if (v > cn[j]) cn[j] = v;
                if (v > rn[r]) rn[r] = v;
            }
        double worst = 0;
        for (int j = 0; j < n; j++)
        {
            if (cn[j] > 0) worst = fmax(worst, fabs(1.0 - cn[j]));
            cn[j] = cn[j] > 0 ? clampd(1.0 / sqrt(cn[j]), lo, hi) : 1.0;
        }
        for (int r = 0; r < m; r++)
        {
            if (rn[r] > 0) worst = fmax(worst, fabs(1.0 - rn[r]));
            rn[r] = rn[r] > 0 ? clampd(1.0 / sqrt(rn[r]), lo, hi) : 1.0;
        }
        if (worst < 1e-3) break;
        /* a second-order cone must keep one common row scale */
        for (int k = 0; k < w->ncones; k++)
            if (w->ctype[k] == CC_CONE_SOC)
            {
                int o = w->coff[k], d = w->cdim[k];
                double mean = 0;
                for (int i = o; i < o + d; i++) mean += rn[i];
                mean /= d;
                for (int i = o; i < o + d; i++) rn[i] = mean;
            }
        for (int j = 0; j < n; j++)
        {
            for (int p = w->Pp[j]; p < w->Pp[j + 1]; p++) w->Ps[p] *= cn[j] * cn[w->Pi[p]];
            for (int p = w->Ap[j]; p < w->Ap[j + 1]; p++) w->As[p] *= cn[j] * rn[w->Ai[p]];
            w->Dx[j] *= cn[j];
        }
        for (int r = 0; r < m; r++) w->Ez[r] *= rn[r];
    }
    for (int j = 0; j < n; j++) w->qs[j] = w->Dx[j] * w->q[j];
    for (int r = 0; r < m; r++) w->bs[r] = w->Ez[r] * w->b[r];
    /* cost scale from the mean column norm of P and the size of q */
    double c = 1.0;
    if (w->set.equilibrate_enable)
    {
        memset(cn, 0, sizeof(double) * (size_t)n);
        for (int j = 0; j < n; j++)
            for (int p = w->Pp[j]; p < w->Pp[j + 1]; p++)
            {
                double v = fabs(w->Ps[p]);
                int i = w->Pi[p];
                if (v > cn[j]) cn[j] = v;
                if (v > cn[i]) cn[i] = v;
            }
        double mean = 0;
        for (int j = 0; j < n; j++) mean += cn[j];
        mean = n > 0 ? mean / n : 0;
        double scale = fmax(mean, norm_inf(w->qs, n));
        if (scale > 0) c = clampd(1.0 / scale, lo, hi);
    }
    w->cscale = c;
    for (int p = 0; p < w->Pnz; p++) w->Ps[p] *= c;
    for (int j = 0; j < n; j++) w->qs[j] *= c;
}

/* ---- KKT --------------------------------------------------------------------------------- */

/* Fills the regularised KKT values; init uses H = I on the nonzero cones. */
static void kkt_fill(cc_solver *w, int init)
{
    int n = w->n, h = 0;
    memset(w->Kx, 0, sizeof(double) * (size_t)w->Knz);
    for (int p = 0; p < w->Pnz; p++) w->Kx[w->slotP[p]] += w->Ps[p];
    for (int p = 0; p < w->Anz; p++) w->Kx[w->slotA[p]] += w->As[p];
    for (int k = 0; k < w->ncones; k++)
    {
        int o = w->coff[k], d = w->cdim[k];
        if (w->ctype[k] == CC_CONE_NONNEG)
            for (int i = o; i < o + d; i++)
                w->Kx[w->slotDz[i]] -= init ? 1.0 : w->w[i] * w->w[i];
        else if (w->ctype[k] == CC_CONE_SOC)
        {
            const double *wb = w->w + o;
            double e2 = w->eta[k] * w->eta[k];
            for (int bcol = 0; bcol < d; bcol++)
                for (int arow = 0; arow <= bcol; arow++)
                {
                    double hv;
                    if (init)
                        hv = arow == bcol ? 1.0 : 0.0;
                    else
                    {
                        double jab = arow != bcol ? 0.0 : (arow == 0 ? 1.0 : -1.0);
                        hv = e2 * (2.0 * wb[arow] * wb[bcol] - jab);
                    }
                    w->Kx[w->slotH[h++]] -= hv;
                }
        }
    }
    double maxdiag = 0, dx = INFINITY;
    for (int j = 0; j < n; j++) maxdiag = fmax(maxdiag, fabs(w->Kx[w->slotDx[j]]));
    for (int r = 0; r < w->m; r++) maxdiag = fmax(maxdiag, fabs(w->Kx[w->slotDz[r]]));
    w->delta = w->set.static_reg_constant + w->set.static_reg_proportional * maxdiag;
    for (int j = 0; w->stalled > 0 && j < n; j++)
        if (w->Kx[w->slotDx[j]] > 0) dx = fmin(dx, w->Kx[w->slotDx[j]]);
    dx = fmin(dx, w->delta);
    for (int j = 0; j < n; j++)
    {
        w->Kx[w->slotDx[j]] += dx;
        w->dreg[w->pinv[j]] = dx;
    }
    for (int r = 0; r < w->m; r++)
    {
        w->Kx[w->slotDz[r]] -= w->delta;
        w->dreg[w->pinv[n + r]] = -w->delta;
    }
    /* H of a second-order cone near its boundary is known only to the rounding of its largest
     * entry; a shift of about that size keeps the block definite, and refinement (only with it)
     * removes the shift from the solution again */
    for (int k = 0; !init && w->set.iterative_refinement_enable && k < w->ncones; k++)
        if (w->ctype[k] == CC_CONE_SOC)
        {
            int o = w->coff[k];
            double shift = soc_shift_rel * w->eta[k] * w->eta[k] * (2.0 * w->w[o] * w->w[o] - 1.0);
            for (int r = o; r < o + w->cdim[k]; r++)
            {
                w->Kx[w->slotDz[r]] -= shift;
                w->dreg[w->pinv[n + r]] -= shift;
            }
        }
}

/* Numeric LDL'; a zero pivot raises the regularisation and tries again. Returns 0 on failure. */
static int kkt_factor(cc_solver *w)
{
    for (int attempt = 0; attempt < 4; attempt++)
    {
        int ok = ldl_numeric(w->N, w->Kp, w->Ki, w->Kx, w->Lp, w->Parent, w->Lnz, w->Li, w->Lx,
                             w->Dl, w->Y, w->Pattern, w->Flag, NULL, NULL);
        if (ok == w->N) return 1;
        double more = fmax(w->delta, 1e-8) * 99.0;
        for (int j = 0; j < w->n; j++) w->Kx[w->slotDx[j]] += more;
        for (int r = 0; r < w->m; r++) w->Kx[w->slotDz[r]] -= more;
        for (int k = 0; k < w->N; k++) w->dreg[k] += w->dreg[k] > 0 ? more : -more;
        w->delta += more;
    }
    return 0;
}

static void ldl_apply(cc_solver *w, double *v)
{
    ldl_lsolve(w->N, v, w->Lp, w->Li, w->Lx);
    ldl_dsolve(w->N, v, w->Dl);
    ldl_ltsolve(w->N, v, w->Lp, w->Li, w->Lx);
}

/* r = b - (K - diag(dreg)) x in the permuted order; returns its infinity norm. */
static double kkt_residual(cc_solver *w, const double *bp, const double *xp, double *r)
{
    symv_upper(w->N, w->Kp, w->Ki, w->Kx, xp, r);
    for (int k = 0; k < w->N; k++) r[k] = bp[k] - r[k] + w->dreg[k] * xp[k];
    return norm_inf(r, w->N);
}

/* Solves K sol = rhs (original order), with iterative refinement when enabled. */
static void kkt_solve(cc_solver *w, const double *rhs, double *sol)
{
    int N = w->N;
    double *bp = w->kb, *xp = w->kx, *r = w->kr, *d = w->kd, *bak = w->kbak;
    for (int k = 0; k < N; k++) bp[k] = rhs[w->perm[k]];
    memcpy(xp, bp, sizeof(double) * (size_t)N);
    ldl_apply(w, xp);
    if (w->set.iterative_refinement_enable)
    {
        double tol = w->set.ir_abstol + w->set.ir_reltol * norm_inf(bp, N);
        double nr = kkt_residual(w, bp, xp, r);
        for (int it = 0; it < w->set.ir_max_iter; it++)
        {
            if (nr <= tol) break;
            memcpy(d, r, sizeof(double) * (size_t)N);
            ldl_apply(w, d);
            memcpy(bak, xp, sizeof(double) * (size_t)N);
            for (int k = 0; k < N; k++) xp[k] += d[k];
            double nr2 = kkt_residual(w, bp, xp, r);
            if (!(nr2 < nr))
            {
                memcpy(xp, bak, sizeof(double) * (size_t)N);
                break;
            }
            if (nr2 * w->set.ir_stop_ratio > nr)
            {
                if (w->stalled >= 0) w->stalled |= nr2 > tol;
                break;
            }
            nr = nr2;
        }
    }
    for (int k = 0; k < N; k++) sol[w->perm[k]] = xp[k];
}

/* ---- setup ------------------------------------------------------------------------------- */

static void *xalloc(size_t count, size_t size, int *fail)
{
    void *p = calloc(count > 0 ? count : 1, size);
    if (!p) *fail = 1;
    return p;
}

cc_solver *cc_new(int n, int m,
                  const int *Pp, const int *Pi, const double *Px,
                  const int *Ap, const int *Ai, const double *Ax,
                  const double *q, const double *b,
                  int ncones, const int *cone_type, const int *cone_dim,
                  const cc_settings *set)
{
    double t0 = now_s();
    if (n < 0 || m < 0 || ncones < 0) return NULL;
    /* validate the cones and both matrices before taking anything */
    int sum = 0;
    for (int k = 0; k < ncones; k++)
    {
        if (cone_type[k] < CC_CONE_ZERO || cone_type[k] > CC_CONE_SOC || cone_dim[k] < 1) return NULL;
        if (cone_type[k] == CC_CONE_SOC && cone_dim[k] < 2) return NULL;
        sum += cone_dim[k];
    }
    if (sum != m) return NULL;
    if (Pp[0] != 0 || Ap[0] != 0) return NULL;
    for (int j = 0; j < n; j++)
    {
        if (Pp[j + 1] < Pp[j] || Ap[j + 1] < Ap[j]) return NULL;
        for (int p = Pp[j]; p < Pp[j + 1]; p++) if (Pi[p] < 0 || Pi[p] > j) return NULL;
        for (int p = Ap[j]; p < Ap[j + 1]; p++) if (Ai[p] < 0 || Ai[p] >= m) return NULL;
    }

    int fail = 0;
    cc_solver *w = xalloc(1, sizeof(cc_solver), &fail);
    if (fail) return NULL;
    int N = n + m;
    w->n = n; w->m = m; w->N = N;
    w->set = *set;
    w->Pnz = Pp[n];
    w->Anz = Ap[n];
    w->Pp = xalloc((size_t)n + 1, sizeof(int), &fail);
    w->Pi = xalloc((size_t)w->Pnz, sizeof(int), &fail);
    w->Px = xalloc((size_t)w->Pnz, sizeof(double), &fail);
    w->Ap = xalloc((size_t)n + 1, sizeof(int), &fail);
    w->Ai = xalloc((size_t)w->Anz, sizeof(int), &fail);
    w->Ax = xalloc((size_t)w->Anz, sizeof(double), &fail);
    w->q = xalloc((size_t)n, sizeof(double), &fail);
    w->b = xalloc((size_t)m, sizeof(double), &fail);
    w->ncones = ncones;
    w->ctype = xalloc((size_t)ncones, sizeof(int), &fail);
    w->cdim = xalloc((size_t)ncones, sizeof(int), &fail);
    w->coff = xalloc((size_t)ncones, sizeof(int), &fail);
    w->eta = xalloc((size_t)ncones, sizeof(double), &fail);
    w->Ps = xalloc((size_t)w->Pnz, sizeof(double), &fail);
    w->As = xalloc((size_t)w->Anz, sizeof(double), &fail);
    w->qs = xalloc((size_t)n, sizeof(double), &fail);
    w->bs = xalloc((size_t)m, sizeof(double), &fail);
    w->Dx = xalloc((size_t)n, sizeof(double), &fail);
    w->Ez = xalloc((size_t)m, sizeof(double), &fail);
    double **vecN[] = {&w->rhs, &w->sol1, &w->sol2, &w->t1, &w->t2, &w->t3, &w->t4,
                       &w->kb, &w->kx, &w->kr, &w->kd, &w->kbak, &w->dreg};
    for (size_t i = 0; i < sizeof vecN / sizeof vecN[0]; i++) *vecN[i] = xalloc((size_t)N, sizeof(double), &fail);
    double **vecn[] = {&w->x, &w->Pxv, &w->Atz, &w->rx, &w->dx, &w->xr};
    for (size_t i = 0; i < sizeof vecn / sizeof vecn[0]; i++) *vecn[i] = xalloc((size_t)n, sizeof(double), &fail);
    double **vecm[] = {&w->dsbar, &w->z, &w->s, &w->w, &w->lam, &w->Axv, &w->rz, &w->dz, &w->ds, &w->zr, &w->sr};
    for (size_t i = 0; i < sizeof vecm / sizeof vecm[0]; i++) *vecm[i] = xalloc((size_t)m, sizeof(double), &fail);
    if (fail) { cc_free(w); return NULL; }

    memcpy(w->Pp, Pp, sizeof(int) * ((size_t)n + 1));
    memcpy(w->Pi, Pi, sizeof(int) * (size_t)w->Pnz);
    memcpy(w->Px, Px ? Px : w->Px, sizeof(double) * (size_t)w->Pnz);
    memcpy(w->Ap, Ap, sizeof(int) * ((size_t)n + 1));
    memcpy(w->Ai, Ai, sizeof(int) * (size_t)w->Anz);
    memcpy(w->Ax, Ax ? Ax : w->Ax, sizeof(double) * (size_t)w->Anz);
    memcpy(w->q, q, sizeof(double) * (size_t)n);
    memcpy(w->b, b, sizeof(double) * (size_t)m);
    int off = 0, nH = 0;
    w->nu = 0;
    for (int k = 0; k < ncones; k++)
    {
        w->ctype[k] = cone_type[k];
        w->cdim[k] = cone_dim[k];
        w->coff[k] = off;
        off += cone_dim[k];
        if (cone_type[k] == CC_CONE_NONNEG) w->nu += cone_dim[k];
        if (cone_type[k] == CC_CONE_SOC)
        {
            w->nu += 1;
            nH += cone_dim[k] * (cone_dim[k] + 1) / 2;
        }
    }

    /* KKT triplets: P, x diagonal, A' (above the diagonal), z diagonal, SOC blocks */
    int nt = w->Pnz + n + w->Anz + m + nH;
    int *ti = malloc(sizeof(int) * (size_t)(nt > 0 ? nt : 1));
    int *tj = malloc(sizeof(int) * (size_t)(nt > 0 ? nt : 1));
    int *slot = malloc(sizeof(int) * (size_t)(nt > 0 ? nt : 1));
    int *Cp = NULL, *Ci = NULL;
    if (!ti || !tj || !slot) { free(ti); free(tj); free(slot); cc_free(w); return NULL; }
    int t = 0;
    for (int j = 0; j < n; j++)
        for (int p = Pp[j]; p < Pp[j + 1]; p++) { ti[t] = Pi[p]; tj[t] = j; t++; }
    for (int j = 0; j < n; j++) { ti[t] = j; tj[t] = j; t++; }
    for (int j = 0; j < n; j++)
        for (int p = Ap[j]; p < Ap[j + 1]; p++) { ti[t] = j; tj[t] = n + Ai[p]; t++; }
    for (int r = 0; r < m; r++) { ti[t] = n + r; tj[t] = n + r; t++; }
    for (int k = 0; k < ncones; k++)
        if (cone_type[k] == CC_CONE_SOC)
            for (int bcol = 0; bcol < cone_dim[k]; bcol++)
                for (int arow = 0; arow <= bcol; arow++)
                {
                    ti[t] = n + w->coff[k] + arow;
                    tj[t] = n + w->coff[k] + bcol;
                    t++;
                }

    /* fill-reducing order of the pattern */
    w->perm = xalloc((size_t)N, sizeof(int), &fail);
    w->pinv = xalloc((size_t)N, sizeof(int), &fail);
    int nnz = fail ? -1 : compress(N, N, nt, ti, tj, &Cp, &Ci, slot);
    if (nnz < 0) fail = 1;
    if (!fail && N > 0)
    {
        int st = amd_order(N, Cp, Ci, w->perm, NULL, NULL);
        if (st != AMD_OK && st != AMD_OK_BUT_JUMBLED) fail = 1;
    }
    free(Cp); free(Ci);
    if (!fail)
    {
        for (int k = 0; k < N; k++) w->pinv[w->perm[k]] = k;
        /* the permuted upper triangle */
        for (int u = 0; u < nt; u++)
        {
            int a = w->pinv[ti[u]], c = w->pinv[tj[u]];
            ti[u] = a < c ? a : c;
            tj[u] = a < c ? c : a;
        }
        w->Knz = compress(N, N, nt, ti, tj, &w->Kp, &w->Ki, slot);
        if (w->Knz < 0) fail = 1;
    }
    free(ti); free(tj);
    if (fail) { free(slot); cc_free(w); return NULL; }
    w->slotP = slot;
    w->slotDx = slot + w->Pnz;
    w->slotA = w->slotDx + n;
    w->slotDz = w->slotA + w->Anz;
    w->slotH = w->slotDz + m;

    w->Kx = xalloc((size_t)w->Knz, sizeof(double), &fail);
    w->Lp = xalloc((size_t)N + 1, sizeof(int), &fail);
    w->Parent = xalloc((size_t)N, sizeof(int), &fail);
    w->Lnz = xalloc((size_t)N, sizeof(int), &fail);
    w->Flag = xalloc((size_t)N, sizeof(int), &fail);
    w->Pattern = xalloc((size_t)N, sizeof(int), &fail);
    w->Dl = xalloc((size_t)N, sizeof(double), &fail);
    w->Y = xalloc((size_t)N, sizeof(double), &fail);
    if (fail) { cc_free(w); return NULL; }
    ldl_symbolic(N, w->Kp, w->Ki, w->Lp, w->Parent, w->Lnz, w->Flag, NULL, NULL);
    w->Li = xalloc((size_t)w->Lp[N], sizeof(int), &fail);
    w->Lx = xalloc((size_t)w->Lp[N], sizeof(double), &fail);
    if (fail) { cc_free(w); return NULL; }
    w->status = CC_UNSOLVED;
    w->setup_time = now_s() - t0;
    return w;
}

int cc_update_P(cc_solver *w, const double *Px, int nnz)
{
    if (nnz != w->Pnz) return -1;
    memcpy(w->Px, Px, sizeof(double) * (size_t)nnz);
    return 0;
}

int cc_update_A(cc_solver *w, const double *Ax, int nnz)
{
    if (nnz != w->Anz) return -1;
    memcpy(w->Ax, Ax, sizeof(double) * (size_t)nnz);
    return 0;
}

int cc_update_q(cc_solver *w, const double *q, int n)
{
    if (n != w->n) return -1;
    memcpy(w->q, q, sizeof(double) * (size_t)n);
    return 0;
}

int cc_update_b(cc_solver *w, const double *b, int m)
{
    if (m != w->m) return -1;
    memcpy(w->b, b, sizeof(double) * (size_t)m);
    return 0;
}

void cc_set_settings(cc_solver *w, const cc_settings *set) { w->set = *set; }

/* ---- the interior-point iteration -------------------------------------------------------- */

/* Quantities of the current iterate, in the original (unscaled) units. */
typedef struct
{
    double pobj, dobj, gap_abs, gap_rel, r_prim, r_dual;
    int feas_p, feas_d;
    double bz, qx, Atz, Px, Axs;   /* homogeneous certificate measures */
} iter_info;

/* Residuals of the embedding; fills w->rx, w->rz and returns r_tau. */
static double residuals(cc_solver *w, iter_info *it)
{
    int n = w->n, m = w->m;
    double tau = w->tau, c = w->cscale;
    symv_upper(n, w->Pp, w->Pi, w->Ps, w->x, w->Pxv);
    memset(w->Axv, 0, sizeof(double) * (size_t)m);
    for (int j = 0; j < n; j++)
    {
        double aj = 0, xj = w->x[j];
        for (int p = w->Ap[j]; p < w->Ap[j + 1]; p++)
        {
            w->Axv[w->Ai[p]] += w->As[p] * xj;
            aj += w->As[p] * w->z[w->Ai[p]];
        }
        w->Atz[j] = aj;
    }
    for (int j = 0; j < n; j++) w->rx[j] = w->Pxv[j] + w->Atz[j] + w->qs[j] * tau;
    for (int r = 0; r < m; r++) w->rz[r] = w->Axv[r] + w->s[r] - w->bs[r] * tau;
    double xPx = dot(w->x, w->Pxv, n), qx = dot(w->qs, w->x, n), bz = dot(w->bs, w->z, m);
    double rtau = qx + bz + xPx / tau + w->kappa;

    it->pobj = (0.5 * xPx / (tau * tau) + qx / tau) / c;
    it->dobj = (-0.5 * xPx / (tau * tau) - bz / tau) / c;
    it->gap_abs = fabs(it->pobj - it->dobj);
    it->gap_rel = it->gap_abs / fmax(1.0, fmin(fabs(it->pobj), fabs(it->dobj)));
    double rp = 0, rd = 0, nx = 0, ns = 0, nz = 0, nb = 0, nq = 0, Atz = 0, Px = 0, Axs = 0;
    for (int j = 0; j < n; j++)
    {
        rd = fmax(rd, fabs(w->rx[j] / w->Dx[j]));
        nx = fmax(nx, fabs(w->x[j] * w->Dx[j]));
        nq = fmax(nq, fabs(w->q[j]));
        Atz = fmax(Atz, fabs(w->Atz[j] / w->Dx[j]));
        Px = fmax(Px, fabs(w->Pxv[j] / w->Dx[j]));
    }
    for (int r = 0; r < m; r++)
    {
        rp = fmax(rp, fabs(w->rz[r] / w->Ez[r]));
        ns = fmax(ns, fabs(w->s[r] / w->Ez[r]));
        nz = fmax(nz, fabs(w->z[r] * w->Ez[r]));
        nb = fmax(nb, fabs(w->b[r]));
        Axs = fmax(Axs, fabs((w->Axv[r] + w->s[r]) / w->Ez[r]));
    }
    it->r_prim = rp / tau;
    it->r_dual = rd / (c * tau);
    nx /= tau;
    ns /= tau;
    nz /= c * tau;
    it->feas_p = it->r_prim < fmax(1.0, nb + nx + ns);
    it->feas_d = it->r_dual < fmax(1.0, nq + nx + nz);
    /* keep the scale factors of the tests; compared against the tolerances by converged() */
    it->r_prim /= fmax(1.0, nb + nx + ns);
    it->r_dual /= fmax(1.0, nq + nx + nz);
    it->bz = bz / c;
    it->qx = qx / c;
    it->Atz = Atz / c;
    it->Px = Px / c;
    it->Axs = Axs;
    return rtau;
}

/* 1 solved, 2 primal infeasible, 3 dual infeasible, 0 none, at the given tolerances. */
static int converged(const iter_info *it, double gap_abs, double gap_rel, double feas,
                     double infeas_abs, double infeas_rel)
{
    if (it->r_prim < feas && it->r_dual < feas && (it->gap_abs < gap_abs || it->gap_rel < gap_rel))
        return 1;
    if (it->bz < -infeas_abs && it->Atz < -it->bz * infeas_rel) return 2;
    if (it->qx < -infeas_abs && it->Px < -it->qx * infeas_rel && it->Axs < -it->qx * infeas_rel) return 3;
    return 0;
}

/*
 * tau step of the reduced system: with K [u1;v1] = step rhs and K [u2;v2] = [-q; b],
 * dtau = (-d_tau + d_kappa/tau - (q + 2Px/tau)'u1 - b'v1)
 *        / -((u2 - x/tau)'P(u2 - x/tau) + v2'H v2 + kappa/tau).
 */
static double tau_step(cc_solver *w, const double *sol1, double dtau_rhs, double dkappa_rhs)
{
    int n = w->n, m = w->m;
    double tau = w->tau;
    const double *u1 = sol1, *v1 = sol1 + n, *u2 = w->sol2, *v2 = w->sol2 + n;
    double num = -dtau_rhs + dkappa_rhs / tau - dot(w->bs, v1, m);
    for (int j = 0; j < n; j++) num -= (w->qs[j] + 2.0 * w->Pxv[j] / tau) * u1[j];
    double *e = w->t1, *Pe = w->t2, *Hv = w->t3, *tmp = w->t4;
    for (int j = 0; j < n; j++) e[j] = u2[j] - w->x[j] / tau;
    symv_upper(n, w->Pp, w->Pi, w->Ps, e, Pe);
    cones_H(w, v2, Hv, tmp);
    double den = dot(e, Pe, n) + dot(v2, Hv, m) + w->kappa / tau;
    return num / -den;
}

/* dx, dz, ds, dkappa from sol1 and dtau; dsbar is the s part (ds = -dsbar - H dz). */
static double step_from(cc_solver *w, const double *sol1, double dtau, const double *dsbar, double dkappa_rhs)
{
    int n = w->n, m = w->m;
    for (int j = 0; j < n; j++) w->dx[j] = sol1[j] + dtau * w->sol2[j];
    for (int r = 0; r < m; r++) w->dz[r] = sol1[n + r] + dtau * w->sol2[n + r];
    cones_H(w, w->dz, w->ds, w->t4);
    for (int r = 0; r < m; r++) w->ds[r] = -dsbar[r] - w->ds[r];
    return (-dkappa_rhs - w->kappa * dtau) / w->tau;
}

static double step_length(cc_solver *w, double dtau, double dkappa)
{
    double a = cones_step(w, w->s, w->ds, 1e30);
    a = cones_step(w, w->z, w->dz, a);
    if (dtau < 0 && -w->tau / dtau < a) a = -w->tau / dtau;
    if (dkappa < 0 && -w->kappa / dkappa < a) a = -w->kappa / dkappa;
    return a;
}

static void finish(cc_solver *w, cc_status st, int iter, const iter_info *it)
{
    int n = w->n, m = w->m;
    int cert = st == CC_PRIMAL_INFEASIBLE || st == CC_DUAL_INFEASIBLE
        || st == CC_ALMOST_PRIMAL_INFEASIBLE || st == CC_ALMOST_DUAL_INFEASIBLE;
    double tau = cert ? 1.0 : w->tau, c = w->cscale;
    for (int j = 0; j < n; j++) w->xr[j] = w->x[j] * w->Dx[j] / tau;
    for (int r = 0; r < m; r++)
    {
        w->zr[r] = w->z[r] * w->Ez[r] / (c * tau);
        w->sr[r] = w->s[r] / w->Ez[r] / tau;
    }
    w->status = st;
    w->iterations = iter;
    if (cert)
    {
        w->pobj = st == CC_PRIMAL_INFEASIBLE || st == CC_ALMOST_PRIMAL_INFEASIBLE ? INFINITY : -INFINITY;
        w->dobj = w->pobj;
    }
    else
    {
        w->pobj = it->pobj;
        w->dobj = it->dobj;
    }
    w->r_prim = it->r_prim;
    w->r_dual = it->r_dual;
    w->gap_abs = it->gap_abs;
}

static const char *status_name(cc_status s)
{
    static const char *names[] = {"unsolved", "solved", "primal infeasible", "dual infeasible",
                                  "almost solved", "almost primal infeasible", "almost dual infeasible",
                                  "max iterations", "max time", "numerical error", "insufficient progress"};
    return names[s];
}

/* Exit after a failure: the reduced tolerances decide between an "almost" status and fallback. */
static cc_status reduced_or(const cc_solver *w, const iter_info *it, cc_status fallback)
{
    switch (converged(it, w->set.reduced_tol_gap_abs, w->set.reduced_tol_gap_rel, w->set.reduced_tol_feas,
                      w->set.reduced_tol_infeas_abs, w->set.reduced_tol_infeas_rel))
    {
    case 1: return CC_ALMOST_SOLVED;
    case 2: return CC_ALMOST_PRIMAL_INFEASIBLE;
    case 3: return CC_ALMOST_DUAL_INFEASIBLE;
    default: return fallback;
    }
}

cc_status cc_solve(cc_solver *w)
{
    double t0 = now_s();
    int n = w->n, m = w->m;
    const cc_settings *set = &w->set;
    iter_info it;
    memset(&it, 0, sizeof it);
    it.gap_abs = it.r_prim = it.r_dual = INFINITY;
    cc_status st = CC_UNSOLVED;
    int iter = 0;

    equilibrate(w);
    /* a static shift larger than the cost's smallest curvature outweighs it, and refinement
     * cannot win that back: once it stops short, the x block's shift drops to that curvature.
     * Second-order cones shift their H blocks too, so there the shortfall is not the x block's */
    w->stalled = 0;
    for (int k = 0; k < w->ncones; k++)
        if (w->ctype[k] == CC_CONE_SOC) w->stalled = -1;

    /* start: K(H = I) [x; z] = [-q; b], s = -z, both moved into their cones */
    kkt_fill(w, 1);
    if (!kkt_factor(w))
    {
        finish(w, CC_NUMERICAL_ERROR, 0, &it);
        w->solve_time = now_s() - t0;
        return w->status;
    }
    for (int j = 0; j < n; j++) w->rhs[j] = -w->qs[j];
    for (int r = 0; r < m; r++) w->rhs[n + r] = w->bs[r];
    kkt_solve(w, w->rhs, w->sol1);
    memcpy(w->x, w->sol1, sizeof(double) * (size_t)n);
    for (int k = 0; k < w->ncones; k++)
        for (int r = w->coff[k]; r < w->coff[k] + w->cdim[k]; r++)
        {
            w->z[r] = w->sol1[n + r];
            w->s[r] = w->ctype[k] == CC_CONE_ZERO ? 0.0 : -w->z[r];
        }
    cones_shift(w, w->s);
    cones_shift(w, w->z);
    w->tau = 1.0;
    w->kappa = 1.0;

    if (set->verbose)
        printf("conic stand-in: n = %d, m = %d, cones = %d, KKT nnz = %d, L nnz = %d\n"
               "iter    pcost         dcost        gap       pres      dres      k/t       step\n",
               n, m, w->ncones, w->Knz, w->Lp[w->N]);
    double step = 0;
    for (iter = 0;; iter++)
    {
        double rtau = residuals(w, &it);
        if (set->verbose)
            printf("%3d  %+.5e  %+.5e  %.2e  %.2e  %.2e  %.2e  %.2e\n", iter, it.pobj, it.dobj,
                   it.gap_abs, it.r_prim, it.r_dual, w->kappa / w->tau, step);
        int cv = converged(&it, set->tol_gap_abs, set->tol_gap_rel, set->tol_feas,
                           set->tol_infeas_abs, set->tol_infeas_rel);
        if (cv == 1) { st = CC_SOLVED; break; }
        if (cv == 2) { st = CC_PRIMAL_INFEASIBLE; break; }
        if (cv == 3) { st = CC_DUAL_INFEASIBLE; break; }
        if (iter >= set->max_iter) { st = CC_MAX_ITERATIONS; break; }
        if (isfinite(set->time_limit) && set->time_limit > 0 && now_s() - t0 > set->time_limit)
        {
            st = CC_MAX_TIME;
            break;
        }
        if (!cones_nt(w)) { st = reduced_or(w, &it, CC_NUMERICAL_ERROR); break; }
        double sz = 0;
        for (int k = 0; k < w->ncones; k++)
            if (w->ctype[k] != CC_CONE_ZERO) sz += dot(w->s + w->coff[k], w->z + w->coff[k], w->cdim[k]);
        double mu = (sz + w->tau * w->kappa) / (w->nu + 1);

        kkt_fill(w, 0);
        if (!kkt_factor(w)) { st = reduced_or(w, &it, CC_NUMERICAL_ERROR); break; }
        for (int j = 0; j < n; j++) w->rhs[j] = -w->qs[j];
        for (int r = 0; r < m; r++) w->rhs[n + r] = w->bs[r];
        kkt_solve(w, w->rhs, w->sol2);

        /* predictor: d_s = lambda o lambda, so dsbar = W'lambda = s */
        for (int j = 0; j < n; j++) w->rhs[j] = -w->rx[j];
        for (int r = 0; r < m; r++) w->rhs[n + r] = -w->rz[r] + w->s[r];
        kkt_solve(w, w->rhs, w->sol1);
        double dkap_rhs = w->tau * w->kappa;
        double dtau_a = tau_step(w, w->sol1, rtau, dkap_rhs);
        double dkap_a = step_from(w, w->sol1, dtau_a, w->s, dkap_rhs);
        double alpha_a = step_length(w, dtau_a, dkap_a);
        if (alpha_a > 1) alpha_a = 1;
        double sigma = (1 - alpha_a) * (1 - alpha_a) * (1 - alpha_a);

        /* corrector: d_s = lambda o lambda + (W^-T ds_a) o (W dz_a) - sigma mu e */
        double *a1 = w->t1, *a2 = w->t2, *ds_c = w->t3;
        cones_W(w, 1, w->ds, a1);
        cones_W(w, 0, w->dz, a2);
        cones_jprod(w, a1, a2, ds_c);
        cones_jprod(w, w->lam, w->lam, a1);
        for (int k = 0; k < w->ncones; k++)
        {
            int o = w->coff[k], d = w->cdim[k];
            if (w->ctype[k] == CC_CONE_ZERO) continue;
            for (int i = o; i < o + d; i++) ds_c[i] += a1[i];
            if (w->ctype[k] == CC_CONE_NONNEG)
                for (int i = o; i < o + d; i++) ds_c[i] -= sigma * mu;
            else
                ds_c[o] -= sigma * mu;
        }
        cones_jdiv(w, ds_c, a1);
        cones_W(w, 0, a1, w->dsbar);
        for (int j = 0; j < n; j++) w->rhs[j] = -(1 - sigma) * w->rx[j];
        for (int r = 0; r < m; r++) w->rhs[n + r] = -(1 - sigma) * w->rz[r] + w->dsbar[r];
        kkt_solve(w, w->rhs, w->sol1);
        double dkap_c = w->tau * w->kappa + dtau_a * dkap_a - sigma * mu;
        double dtau = tau_step(w, w->sol1, (1 - sigma) * rtau, dkap_c);
        double dkap = step_from(w, w->sol1, dtau, w->dsbar, dkap_c);
        step = step_length(w, dtau, dkap);
        step = fmin(1.0, set->max_step_fraction * step);
        if (step < set->min_terminate_step_length)
        {
            st = reduced_or(w, &it, CC_INSUFFICIENT_PROGRESS);
            break;
        }
        for (int j = 0; j < n; j++) w->x[j] += step * w->dx[j];
        for (int r = 0; r < m; r++)
        {
            w->z[r] += step * w->dz[r];
            w->s[r] += step * w->ds[r];
        }
        w->tau += step * dtau;
        w->kappa += step * dkap;
    }
    finish(w, st, iter, &it);
    w->solve_time = now_s() - t0;
    if (set->verbose)
        printf("%s after %d iterations, objective %.8e, %.3f ms\n", status_name(st), iter, w->pobj,
               1e3 * w->solve_time);
    if (set->verbose) fflush(stdout);
    return st;
}

void cc_get_result(const cc_solver *w, cc_result *out)
{
    out->x = w->xr;
    out->z = w->zr;
    out->s = w->sr;
    out->n = w->n;
    out->m = w->m;
    out->status = w->status;
    out->iterations = w->iterations;
    out->pobj = w->pobj;
    out->dobj = w->dobj;
    out->r_prim = w->r_prim;
    out->r_dual = w->r_dual;
    out->gap_abs = w->gap_abs;
    out->setup_time = w->setup_time;
    out->solve_time = w->solve_time;
}

void cc_free(cc_solver *w)
{
    if (!w) return;
    void *all[] = {w->Pp, w->Pi, w->Px, w->Ap, w->Ai, w->Ax, w->q, w->b, w->ctype, w->cdim, w->coff,
                   w->eta, w->Ps, w->As, w->qs, w->bs, w->Dx, w->Ez, w->Kp, w->Ki, w->Kx, w->perm,
                   w->pinv, w->slotP, w->dreg, w->Lp, w->Parent, w->Lnz, w->Li, w->Flag, w->Pattern,
                   w->Lx, w->Dl, w->Y, w->x, w->z, w->s, w->w, w->lam, w->Pxv, w->Axv, w->Atz, w->rx,
                   w->rz, w->dsbar, w->rhs, w->sol1, w->sol2, w->dx, w->dz, w->ds, w->t1, w->t2, w->t3, w->t4,
                   w->kb, w->kx, w->kr, w->kd, w->kbak, w->xr, w->zr, w->sr};
    for (size_t i = 0; i < sizeof all / sizeof all[0]; i++) free(all[i]);
    free(w);
}
