/*
 * Stand-in for the native conic solver (the Clarabel and SCS libraries, which no registry serves
 * here). This header declares the one interior-point core that both thin API layers
 * (clarabel_c.c -> libclarabel_c.so, scs.c -> libscs.so) are built on. See conic_core.c for the
 * method.
 *
 * Problem:   minimize   1/2 x'Px + q'x
 *            subject to Ax + s = b,  s in K
 * K is a product of cones in row order: zero cones {0}^d, nonnegative orthants R+^d and
 * second-order cones {(t, u) : t >= ||u||}. P is given as its upper triangle only.
 */
#ifndef CONIC_CORE_H
#define CONIC_CORE_H

#define CC_API __attribute__((visibility("hidden")))

typedef enum
{
    CC_CONE_ZERO = 0,
    CC_CONE_NONNEG = 1,
    CC_CONE_SOC = 2,
} cc_cone_type;

/* Exit states, in the order the Clarabel layer reports them. */
typedef enum
{
    CC_UNSOLVED = 0,
    CC_SOLVED,
    CC_PRIMAL_INFEASIBLE,
    CC_DUAL_INFEASIBLE,
    CC_ALMOST_SOLVED,
    CC_ALMOST_PRIMAL_INFEASIBLE,
    CC_ALMOST_DUAL_INFEASIBLE,
    CC_MAX_ITERATIONS,
    CC_MAX_TIME,
    CC_NUMERICAL_ERROR,
    CC_INSUFFICIENT_PROGRESS,
} cc_status;

typedef struct
{
    int max_iter;
    double time_limit;          /* seconds; <= 0 or infinite: none */
    int verbose;
    double max_step_fraction;
    double tol_gap_abs, tol_gap_rel, tol_feas, tol_infeas_abs, tol_infeas_rel;
    double reduced_tol_gap_abs, reduced_tol_gap_rel, reduced_tol_feas;
    double reduced_tol_infeas_abs, reduced_tol_infeas_rel;
    int equilibrate_enable;
    int equilibrate_max_iter;
    double equilibrate_min_scaling, equilibrate_max_scaling;
    double min_terminate_step_length;
    double static_reg_constant, static_reg_proportional;
    int iterative_refinement_enable;
    double ir_reltol, ir_abstol;
    int ir_max_iter;
    double ir_stop_ratio;
} cc_settings;

typedef struct cc_solver cc_solver;

/* Defaults of the tolerances and switches above. */
CC_API void cc_default_settings(cc_settings *set);

/*
 * Copies the problem (CSC, 0-based int indices, P upper triangle) and prepares the KKT pattern,
 * its AMD ordering and the symbolic LDL factorisation. Cones are listed in row order and their
 * dimensions must sum to m. Returns NULL on invalid input (an entry of P below the diagonal, an
 * index out of range, a cone type it does not know) or when memory runs out.
 */
CC_API cc_solver *cc_new(int n, int m,
                         const int *Pp, const int *Pi, const double *Px,
                         const int *Ap, const int *Ai, const double *Ax,
                         const double *q, const double *b,
                         int ncones, const int *cone_type, const int *cone_dim,
                         const cc_settings *set);

/* New values with the same pattern; the counts must match what cc_new was given (else -1). */
CC_API int cc_update_P(cc_solver *w, const double *Px, int nnz);
CC_API int cc_update_A(cc_solver *w, const double *Ax, int nnz);
CC_API int cc_update_q(cc_solver *w, const double *q, int n);
CC_API int cc_update_b(cc_solver *w, const double *b, int m);
CC_API void cc_set_settings(cc_solver *w, const cc_settings *set);

/* Runs the interior-point method from scratch on the current data. */
CC_API cc_status cc_solve(cc_solver *w);

/* Results of the last solve (unscaled). The arrays belong to the solver. */
typedef struct
{
    const double *x, *z, *s;
    int n, m;
    cc_status status;
    int iterations;
    double pobj, dobj;
    double r_prim, r_dual, gap_abs;
    double setup_time, solve_time;
} cc_result;

CC_API void cc_get_result(const cc_solver *w, cc_result *out);
CC_API void cc_free(cc_solver *w);

#endif
