/*
 * Stand-in for the native SCS solver library (libscs.so), which no registry serves here. A thin
 * layer over the interior-point core in conic_core.c (not an operator-splitting method) that
 * exports the C functions and struct layouts AdvancedFlightComputer.Guidance.Conic's ScsWorkspace
 * declares, shaped after SCS 3's documented C API with 32-bit scs_int and double scs_float:
 *   scs_set_default_settings, scs_init, scs_solve, scs_update, scs_finish.
 * Cones: zero (z), nonnegative (l) and second-order (q) only; scs_init returns NULL when a box,
 * semidefinite, exponential or power cone is given. The problem data are copied at scs_init, so
 * the caller's arrays may go once it returns. eps_abs is used for the feasibility and absolute
 * gap tolerances, eps_rel for the relative gap, eps_infeas for the infeasibility certificates.
 * A warm start is accepted but not used: the interior-point core always starts from its own
 * point. normalize, scale, adaptive_scale, rho_x, alpha, the acceleration settings and the file
 * names are carried but ignored.
 */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#include "conic_core.h"

#define SCS_API __attribute__((visibility("default")))

typedef int scs_int;
typedef double scs_float;

#define SCS_INFEASIBLE_INACCURATE (-7)
#define SCS_UNBOUNDED_INACCURATE (-6)
#define SCS_SIGINT (-5)
#define SCS_FAILED (-4)
#define SCS_INDETERMINATE (-3)
#define SCS_INFEASIBLE (-2)
#define SCS_UNBOUNDED (-1)
#define SCS_UNFINISHED (0)
#define SCS_SOLVED (1)
#define SCS_SOLVED_INACCURATE (2)

typedef struct
{
    scs_float *x;
    scs_int *i;
    scs_int *p;
    scs_int m;
    scs_int n;
} ScsMatrix;

typedef struct
{
    scs_int m;
    scs_int n;
    ScsMatrix *A;
    ScsMatrix *P;
    scs_float *b;
    scs_float *c;
} ScsData;

typedef struct
{
    scs_int z;
    scs_int l;
    scs_float *bu;
    scs_float *bl;
    scs_int bsize;
    scs_int *q;
    scs_int qsize;
    scs_int *s;
    scs_int ssize;
    scs_int ep;
    scs_int ed;
    scs_float *p;
    scs_int psize;
} ScsCone;

typedef struct
{
    scs_int normalize;
    scs_float scale;
    scs_int adaptive_scale;
    scs_float rho_x;
    scs_int max_iters;
    scs_float eps_abs;
    scs_float eps_rel;
    scs_float eps_infeas;
    scs_float alpha;
    scs_float time_limit_secs;
    scs_int verbose;
    scs_int warm_start;
    scs_int acceleration_lookback;
    scs_int acceleration_interval;
    const char *write_data_filename;
    const char *log_csv_filename;
} ScsSettings;

typedef struct
{
    scs_float *x;
    scs_float *y;
    scs_float *s;
} ScsSolution;

typedef struct
{
    scs_int iter;
    char status[128];
    char lin_sys_solver[128];
    scs_int status_val;
    scs_int scale_updates;
    scs_float pobj;
    scs_float dobj;
    scs_float res_pri;
    scs_float res_dual;
    scs_float gap;
    scs_float res_infeas;
    scs_float res_unbdd_a;
    scs_float res_unbdd_p;
    scs_float setup_time;
    scs_float solve_time;
    scs_float scale;
    scs_float comp_slack;
    scs_int rejected_accel_steps;
    scs_int accepted_accel_steps;
    scs_float lin_sys_time;
    scs_float cone_time;
    scs_float accel_time;
} ScsInfo;

typedef struct
{
    cc_solver *core;
    scs_int n, m;
    scs_float scale;
} ScsWork;

SCS_API void scs_set_default_settings(ScsSettings *stgs)
{
    stgs->normalize = 1;
    stgs->scale = 0.1;
    stgs->adaptive_scale = 1;
    stgs->rho_x = 1e-6;
    stgs->max_iters = 100000;
    stgs->eps_abs = 1e-4;
    stgs->eps_rel = 1e-4;
    stgs->eps_infeas = 1e-7;
    stgs->alpha = 1.5;
    stgs->time_limit_secs = 0;
    stgs->verbose = 1;
    stgs->warm_start = 0;
    stgs->acceleration_lookback = 10;
    stgs->acceleration_interval = 10;
    stgs->write_data_filename = NULL;
    stgs->log_csv_filename = NULL;
}

SCS_API ScsWork *scs_init(const ScsData *d, const ScsCone *k, const ScsSettings *stgs)
{
    if (k->bsize > 0 || k->ssize > 0 || k->ep > 0 || k->ed > 0 || k->psize > 0) return NULL;
    if (k->z < 0 || k->l < 0 || k->qsize < 0) return NULL;
    int ncones = 0, *type = malloc(sizeof(int) * (size_t)(k->qsize + 2));
    int *dim = malloc(sizeof(int) * (size_t)(k->qsize + 2));
    if (!type || !dim) { free(type); free(dim); return NULL; }
    if (k->z > 0) { type[ncones] = CC_CONE_ZERO; dim[ncones++] = k->z; }
    if (k->l > 0) { type[ncones] = CC_CONE_NONNEG; dim[ncones++] = k->l; }
    for (int i = 0; i < k->qsize; i++) { type[ncones] = CC_CONE_SOC; dim[ncones++] = k->q[i]; }

    cc_settings cs;
    cc_default_settings(&cs);
    cs.max_iter = stgs->max_iters;
    cs.time_limit = stgs->time_limit_secs > 0 ? stgs->time_limit_secs : INFINITY;
    cs.verbose = stgs->verbose;
    cs.tol_feas = stgs->eps_abs;
    cs.tol_gap_abs = stgs->eps_abs;
    cs.tol_gap_rel = stgs->eps_rel;
    cs.tol_infeas_rel = stgs->eps_infeas;

    /* an absent P is an empty n x n matrix */
    int n = d->n, m = d->m;
    int *emptyP = NULL;
    const int *Pp, *Pi;
    const double *Px;
    if (d->P)
    {
        Pp = d->P->p; Pi = d->P->i; Px = d->P->x;
    }
    else
    {
        emptyP = calloc((size_t)n + 1, sizeof(int));
        if (!emptyP) { free(type); free(dim); return NULL; }
        Pp = emptyP; Pi = emptyP; Px = NULL;
    }
    ScsWork *w = NULL;
    if (d->A->m == m && d->A->n == n && (!d->P || (d->P->m == n && d->P->n == n)))
    {
        cc_solver *core = cc_new(n, m, Pp, Pi, Px, d->A->p, d->A->i, d->A->x, d->c, d->b, ncones, type, dim, &cs);
        if (core)
        {
            w = malloc(sizeof *w);
            if (w) { w->core = core; w->n = n; w->m = m; w->scale = stgs->scale; }
            else cc_free(core);
        }
    }
    free(emptyP); free(type); free(dim);
    return w;
}

SCS_API scs_int scs_update(ScsWork *w, scs_float *b, scs_float *c)
{
    if (b) cc_update_b(w->core, b, w->m);
    if (c) cc_update_q(w->core, c, w->n);
    return 0;
}

static scs_int status_val(cc_status s, const char **text)
{
    switch (s)
    {
    case CC_SOLVED: *text = "solved"; return SCS_SOLVED;
    case CC_ALMOST_SOLVED: *text = "solved (inaccurate - reached max_iters)"; return SCS_SOLVED_INACCURATE;
    case CC_MAX_ITERATIONS: *text = "solved (inaccurate - reached max_iters)"; return SCS_SOLVED_INACCURATE;
    case CC_MAX_TIME: *text = "solved (inaccurate - reached time_limit_secs)"; return SCS_SOLVED_INACCURATE;
    case CC_PRIMAL_INFEASIBLE: *text = "infeasible"; return SCS_INFEASIBLE;
    case CC_ALMOST_PRIMAL_INFEASIBLE: *text = "infeasible (inaccurate)"; return SCS_INFEASIBLE_INACCURATE;
    case CC_DUAL_INFEASIBLE: *text = "unbounded"; return SCS_UNBOUNDED;
    case CC_ALMOST_DUAL_INFEASIBLE: *text = "unbounded (inaccurate)"; return SCS_UNBOUNDED_INACCURATE;
    case CC_UNSOLVED: *text = "unfinished"; return SCS_UNFINISHED;
    default: *text = "failure"; return SCS_FAILED;
    }
}

SCS_API scs_int scs_solve(ScsWork *w, ScsSolution *sol, ScsInfo *info, scs_int warm_start)
{
    (void)warm_start;
    cc_status st = cc_solve(w->core);
    cc_result r;
    cc_get_result(w->core, &r);
    if (!sol->x) sol->x = malloc(sizeof(double) * (size_t)(w->n > 0 ? w->n : 1));
    if (!sol->y) sol->y = malloc(sizeof(double) * (size_t)(w->m > 0 ? w->m : 1));
    if (!sol->s) sol->s = malloc(sizeof(double) * (size_t)(w->m > 0 ? w->m : 1));
    if (sol->x) memcpy(sol->x, r.x, sizeof(double) * (size_t)w->n);
    if (sol->y) memcpy(sol->y, r.z, sizeof(double) * (size_t)w->m);
    if (sol->s) memcpy(sol->s, r.s, sizeof(double) * (size_t)w->m);
    const char *text;
    memset(info, 0, sizeof *info);
    info->status_val = status_val(st, &text);
    snprintf(info->status, sizeof info->status, "%s", text);
    snprintf(info->lin_sys_solver, sizeof info->lin_sys_solver, "%s", "sparse-ldl (interior-point stand-in)");
    info->iter = r.iterations;
    info->pobj = r.pobj;
    info->dobj = r.dobj;
    info->res_pri = r.r_prim;
    info->res_dual = r.r_dual;
    info->gap = r.gap_abs;
    info->setup_time = 1e3 * r.setup_time;
    info->solve_time = 1e3 * r.solve_time;
    info->scale = w->scale;
    return info->status_val;
}

SCS_API void scs_finish(ScsWork *w)
{
    if (!w) return;
    cc_free(w->core);
    free(w);
}
