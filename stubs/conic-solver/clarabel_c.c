/*
 * Stand-in for the native Clarabel solver library (libclarabel_c.so), which no registry serves
 * here. A thin layer over the interior-point core in conic_core.c that exports the C functions and
 * struct layouts AdvancedFlightComputer.Guidance.Conic's ClarabelNative declares, shaped after
 * Clarabel's documented C API (f64 "DefaultSolver"):
 *   clarabel_DefaultSettings_f64_default, clarabel_DefaultSolver_f64_new, _solve, _solution,
 *   _free, _update_P, _update_A, _update_q, _update_b.
 * Cones: zero, nonnegative and second-order only; _new returns NULL for any other cone, for a P
 * with entries below the diagonal, or for indices out of range. Settings that concern machinery
 * this core does not have (threads, the choice of direct solver, chordal decomposition, presolve,
 * dynamic regularisation, line search) are carried but ignored; zeros in the input are always kept,
 * so the value updates always see the pattern they were built with.
 */
#include <math.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdlib.h>

#include "conic_core.h"

#define CLARABEL_API __attribute__((visibility("default")))

typedef struct
{
    uintptr_t m;
    uintptr_t n;
    const uintptr_t *colptr;
    const uintptr_t *rowval;
    const double *nzval;
} ClarabelCscMatrix_f64;

typedef enum
{
    ClarabelZeroConeT = 0,
    ClarabelNonnegativeConeT = 1,
    ClarabelSecondOrderConeT = 2,
    ClarabelExponentialConeT = 3,
    ClarabelPowerConeT = 4,
} ClarabelSupportedConeT_Tag;

typedef struct
{
    ClarabelSupportedConeT_Tag tag;
    union
    {
        uintptr_t dim;
        double power;
    };
} ClarabelSupportedConeT_f64;

typedef enum
{
    ClarabelUnsolved = 0,
    ClarabelSolved,
    ClarabelPrimalInfeasible,
    ClarabelDualInfeasible,
    ClarabelAlmostSolved,
    ClarabelAlmostPrimalInfeasible,
    ClarabelAlmostDualInfeasible,
    ClarabelMaxIterations,
    ClarabelMaxTime,
    ClarabelNumericalError,
    ClarabelInsufficientProgress,
    ClarabelCallbackTerminated,
} ClarabelSolverStatus;

typedef struct
{
    uint32_t max_iter;
    double time_limit;
    bool verbose;
    double max_step_fraction;
    double tol_gap_abs;
    double tol_gap_rel;
    double tol_feas;
    double tol_infeas_abs;
    double tol_infeas_rel;
    double tol_ktratio;
    double reduced_tol_gap_abs;
    double reduced_tol_gap_rel;
    double reduced_tol_feas;
    double reduced_tol_infeas_abs;
    double reduced_tol_infeas_rel;
    double reduced_tol_ktratio;
    bool equilibrate_enable;
    uint32_t equilibrate_max_iter;
    double equilibrate_min_scaling;
    double equilibrate_max_scaling;
    double linesearch_backtrack_step;
    double min_switch_step_length;
    double min_terminate_step_length;
    uint32_t max_threads;
    bool direct_kkt_solver;
    int32_t direct_solve_method;
    bool static_regularization_enable;
    double static_regularization_constant;
    double static_regularization_proportional;
    bool dynamic_regularization_enable;
    double dynamic_regularization_eps;
    double dynamic_regularization_delta;
    bool iterative_refinement_enable;
    double iterative_refinement_reltol;
    double iterative_refinement_abstol;
    uint32_t iterative_refinement_max_iter;
    double iterative_refinement_stop_ratio;
    bool presolve_enable;
    bool chordal_decomposition_enable;
    int32_t chordal_decomposition_merge_method;
    bool chordal_decomposition_compact;
    bool chordal_decomposition_complete_dual;
    bool input_sparse_dropzeros;
} ClarabelDefaultSettings_f64;

typedef struct
{
    double *x;
    uintptr_t x_length;
    double *z;
    uintptr_t z_length;
    double *s;
    uintptr_t s_length;
    ClarabelSolverStatus status;
    double obj_val;
    double obj_val_dual;
    double solve_time;
    uint32_t iterations;
    double r_prim;
    double r_dual;
} ClarabelDefaultSolution_f64;

typedef struct
{
    cc_solver *core;
} ClarabelDefaultSolver_f64;

CLARABEL_API ClarabelDefaultSettings_f64 clarabel_DefaultSettings_f64_default(void)
{
    cc_settings c;
    cc_default_settings(&c);
    ClarabelDefaultSettings_f64 s = {0};
    s.max_iter = (uint32_t)c.max_iter;
    s.time_limit = INFINITY;
    s.verbose = true;
    s.max_step_fraction = c.max_step_fraction;
    s.tol_gap_abs = c.tol_gap_abs;
    s.tol_gap_rel = c.tol_gap_rel;
    s.tol_feas = c.tol_feas;
    s.tol_infeas_abs = c.tol_infeas_abs;
    s.tol_infeas_rel = c.tol_infeas_rel;
    s.tol_ktratio = 1e-6;
    s.reduced_tol_gap_abs = c.reduced_tol_gap_abs;
    s.reduced_tol_gap_rel = c.reduced_tol_gap_rel;
    s.reduced_tol_feas = c.reduced_tol_feas;
    s.reduced_tol_infeas_abs = c.reduced_tol_infeas_abs;
    s.reduced_tol_infeas_rel = c.reduced_tol_infeas_rel;
    s.reduced_tol_ktratio = 1e-4;
    s.equilibrate_enable = c.equilibrate_enable != 0;
    s.equilibrate_max_iter = (uint32_t)c.equilibrate_max_iter;
    s.equilibrate_min_scaling = c.equilibrate_min_scaling;
    s.equilibrate_max_scaling = c.equilibrate_max_scaling;
    s.linesearch_backtrack_step = 0.8;
    s.min_switch_step_length = 1e-1;
    s.min_terminate_step_length = c.min_terminate_step_length;
    s.max_threads = 0;
    s.direct_kkt_solver = true;
    s.direct_solve_method = 0;
    s.static_regularization_enable = true;
    s.static_regularization_constant = c.static_reg_constant;
    s.static_regularization_proportional = c.static_reg_proportional;
    s.dynamic_regularization_enable = true;
    s.dynamic_regularization_eps = 1e-13;
    s.dynamic_regularization_delta = 2e-7;
    s.iterative_refinement_enable = c.iterative_refinement_enable != 0;
    s.iterative_refinement_reltol = c.ir_reltol;
    s.iterative_refinement_abstol = c.ir_abstol;
    s.iterative_refinement_max_iter = (uint32_t)c.ir_max_iter;
    s.iterative_refinement_stop_ratio = c.ir_stop_ratio;
    s.presolve_enable = true;
    s.chordal_decomposition_enable = false;
    s.chordal_decomposition_merge_method = 0;
    s.chordal_decomposition_compact = true;
    s.chordal_decomposition_complete_dual = true;
    s.input_sparse_dropzeros = false;
    return s;
}

static void to_core(const ClarabelDefaultSettings_f64 *s, cc_settings *c)
{
    cc_default_settings(c);
    c->max_iter = (int)(s->max_iter > 0x7fffffff ? 0x7fffffff : s->max_iter);
    c->time_limit = s->time_limit;
    c->verbose = s->verbose;
    c->max_step_fraction = s->max_step_fraction;
    c->tol_gap_abs = s->tol_gap_abs;
    c->tol_gap_rel = s->tol_gap_rel;
    c->tol_feas = s->tol_feas;
    c->tol_infeas_abs = s->tol_infeas_abs;
    c->tol_infeas_rel = s->tol_infeas_rel;
    c->reduced_tol_gap_abs = s->reduced_tol_gap_abs;
    c->reduced_tol_gap_rel = s->reduced_tol_gap_rel;
    c->reduced_tol_feas = s->reduced_tol_feas;
    c->reduced_tol_infeas_abs = s->reduced_tol_infeas_abs;
    c->reduced_tol_infeas_rel = s->reduced_tol_infeas_rel;
    c->equilibrate_enable = s->equilibrate_enable;
    c->equilibrate_max_iter = (int)s->equilibrate_max_iter;
    c->equilibrate_min_scaling = s->equilibrate_min_scaling;
    c->equilibrate_max_scaling = s->equilibrate_max_scaling;
    c->min_terminate_step_length = s->min_terminate_step_length;
    c->static_reg_constant = s->static_regularization_enable ? s->static_regularization_constant : 0.0;
    c->static_reg_proportional = s->static_regularization_enable ? s->static_regularization_proportional : 0.0;
    c->iterative_refinement_enable = s->iterative_refinement_enable;
    c->ir_reltol = s->iterative_refinement_reltol;
    c->ir_abstol = s->iterative_refinement_abstol;
    c->ir_max_iter = (int)s->iterative_refinement_max_iter;
    c->ir_stop_ratio = s->iterative_refinement_stop_ratio;
}

/* Narrows a CSC matrix of uintptr_t indices to int arrays; NULL when it does not fit. */
static int narrow(const ClarabelCscMatrix_f64 *M, int **p, int **i)
{
    uintptr_t n = M->n, nnz = M->colptr[n];
    if (n > 0x7ffffffe || nnz > 0x7fffffff) return 0;
    *p = malloc(sizeof(int) * (n + 1));
    *i = malloc(sizeof(int) * (nnz > 0 ? nnz : 1));
    if (!*p || !*i) return 0;
    for (uintptr_t j = 0; j <= n; j++) (*p)[j] = (int)M->colptr[j];
    for (uintptr_t k = 0; k < nnz; k++)
    {
        if (M->rowval[k] >= M->m) return 0;
        (*i)[k] = (int)M->rowval[k];
    }
    return 1;
}

CLARABEL_API ClarabelDefaultSolver_f64 *clarabel_DefaultSolver_f64_new(
    const ClarabelCscMatrix_f64 *P, const double *q, const ClarabelCscMatrix_f64 *A, const double *b,
    uintptr_t n_cones, const ClarabelSupportedConeT_f64 *cones, const ClarabelDefaultSettings_f64 *settings)
{
    if (P->m != A->n || P->n != A->n || n_cones > 0x7fffffff) return NULL;
    int n = (int)A->n, m = (int)A->m;
    int *Pp = NULL, *Pi = NULL, *Ap = NULL, *Ai = NULL;
    int *ctype = malloc(sizeof(int) * (n_cones > 0 ? n_cones : 1));
    int *cdim = malloc(sizeof(int) * (n_cones > 0 ? n_cones : 1));
    ClarabelDefaultSolver_f64 *solver = NULL;
    int ok = ctype && cdim && narrow(P, &Pp, &Pi) && narrow(A, &Ap, &Ai);
    for (uintptr_t k = 0; ok && k < n_cones; k++)
    {
        if (cones[k].tag > ClarabelSecondOrderConeT || cones[k].dim > 0x7fffffff) ok = 0;
        else
        {
            ctype[k] = cones[k].tag == ClarabelZeroConeT ? CC_CONE_ZERO
                : cones[k].tag == ClarabelNonnegativeConeT ? CC_CONE_NONNEG : CC_CONE_SOC;
            cdim[k] = (int)cones[k].dim;
        }
    }
    if (ok)
    {
        cc_settings cs;
        to_core(settings, &cs);
        cc_solver *core = cc_new(n, m, Pp, Pi, P->nzval, Ap, Ai, A->nzval, q, b, (int)n_cones, ctype, cdim, &cs);
        if (core)
        {
            solver = malloc(sizeof *solver);
            if (solver) solver->core = core;
            else cc_free(core);
        }
    }
    free(Pp); free(Pi); free(Ap); free(Ai); free(ctype); free(cdim);
    return solver;
}

CLARABEL_API void clarabel_DefaultSolver_f64_solve(ClarabelDefaultSolver_f64 *solver)
{
    cc_solve(solver->core);
}

CLARABEL_API ClarabelDefaultSolution_f64 clarabel_DefaultSolver_f64_solution(ClarabelDefaultSolver_f64 *solver)
{
    cc_result r;
    cc_get_result(solver->core, &r);
    ClarabelDefaultSolution_f64 s;
    s.x = (double *)r.x;
    s.x_length = (uintptr_t)r.n;
    s.z = (double *)r.z;
    s.z_length = (uintptr_t)r.m;
    s.s = (double *)r.s;
    s.s_length = (uintptr_t)r.m;
    s.status = (ClarabelSolverStatus)r.status;
    s.obj_val = r.pobj;
    s.obj_val_dual = r.dobj;
    s.solve_time = r.solve_time;
    s.iterations = (uint32_t)r.iterations;
    s.r_prim = r.r_prim;
    s.r_dual = r.r_dual;
    return s;
}

CLARABEL_API void clarabel_DefaultSolver_f64_free(ClarabelDefaultSolver_f64 *solver)
{
    if (!solver) return;
    cc_free(solver->core);
    free(solver);
}

CLARABEL_API void clarabel_DefaultSolver_f64_update_P(ClarabelDefaultSolver_f64 *solver, const double *nzval, uintptr_t nnz)
{
    cc_update_P(solver->core, nzval, (int)nnz);
}

CLARABEL_API void clarabel_DefaultSolver_f64_update_A(ClarabelDefaultSolver_f64 *solver, const double *nzval, uintptr_t nnz)
{
    cc_update_A(solver->core, nzval, (int)nnz);
}

CLARABEL_API void clarabel_DefaultSolver_f64_update_q(ClarabelDefaultSolver_f64 *solver, const double *values, uintptr_t n)
{
    cc_update_q(solver->core, values, (int)n);
}

CLARABEL_API void clarabel_DefaultSolver_f64_update_b(ClarabelDefaultSolver_f64 *solver, const double *values, uintptr_t n)
{
    cc_update_b(solver->core, values, (int)n);
}
