// Stand-in for the lp_solve 5.5 .NET wrapper "lpsolve55" (no registry serves it): only the calls
// that Solver makes, handed on by P/Invoke to lp_solve itself from Debian's lp-solve package
// (lpsolve55.dll.config maps the library to /usr/lib/lp_solve/liblpsolve55.so under Mono).
using System;
using System.Runtime.InteropServices;

namespace lpsolve55
{
    /// <summary>
    /// Declares by P/Invoke the lp_solve calls that build, bound, name, solve and read back a
    /// model, each acting on the IntPtr that make_lp returns.
    /// </summary>
    public static class lpsolve
    {
        private const string Library = "lpsolve55";

        /// <summary>
        /// Only three result codes are named here, unlike the public wrapper, which names them all;
        /// other codes lp_solve returns, such as 3 for an unbounded model, arrive as unnamed
        /// values.
        /// </summary>
        public enum lpsolve_return
        {
            OPTIMAL = 0,
            INFEASIBLE = 2,
            NUMFAILURE = 5
        }

        /// <summary>
        /// The public wrapper also declares the free-row type FR (0), which this stub leaves out.
        /// </summary>
        public enum lpsolve_constr_types
        {
            LE = 1,
            GE = 2,
            EQ = 3
        }

        [DllImport(Library, EntryPoint = "make_lp")]
        private static extern IntPtr make_lp_native(int rows, int columns);

        [DllImport(Library)]
        private static extern void set_verbose(IntPtr lp, int verbose);

        /// <summary>
        /// Debian's build starts a model at verbosity NORMAL (4), which prints a report of every
        /// solve to stdout: only critical messages (1) are kept.
        /// </summary>
        public static IntPtr make_lp(int rows, int columns)
        {
            var lp = make_lp_native(rows, columns);
            set_verbose(lp, 1);
            return lp;
        }

        [DllImport(Library)]
        public static extern void delete_lp(IntPtr lp);

        [DllImport(Library)]
        public static extern void set_infinite(IntPtr lp, double infinite);

        /// <summary>
        /// C long: 64 bits on Linux.
        /// </summary>
        [DllImport(Library)]
        public static extern void set_timeout(IntPtr lp, long sectimeout);

        [DllImport(Library)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool set_obj_fn(IntPtr lp, double[] row);

        [DllImport(Library)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool add_constraint(IntPtr lp, double[] row, lpsolve_constr_types constr_type, double rh);

        [DllImport(Library)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool set_lowbo(IntPtr lp, int column, double value);

        [DllImport(Library)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool set_upbo(IntPtr lp, int column, double value);

        [DllImport(Library)]
        public static extern double get_lowbo(IntPtr lp, int column);

        [DllImport(Library)]
        public static extern double get_upbo(IntPtr lp, int column);

        [DllImport(Library)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool set_col_name(IntPtr lp, int column, string new_name);

        [DllImport(Library)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool set_row_name(IntPtr lp, int row, string new_name);

        [DllImport(Library, EntryPoint = "get_col_name")]
        private static extern IntPtr get_col_name_ptr(IntPtr lp, int column);

        [DllImport(Library, EntryPoint = "get_row_name")]
        private static extern IntPtr get_row_name_ptr(IntPtr lp, int row);

        /// <summary>
        /// The name stays lp_solve's own memory: it is copied, not freed.
        /// </summary>
        public static string get_col_name(IntPtr lp, int column)
        {
            return Marshal.PtrToStringAnsi(get_col_name_ptr(lp, column));
        }

        public static string get_row_name(IntPtr lp, int row)
        {
            return Marshal.PtrToStringAnsi(get_row_name_ptr(lp, row));
        }

        [DllImport(Library)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool write_lp(IntPtr lp, string filename);

        [DllImport(Library)]
        public static extern lpsolve_return solve(IntPtr lp);

        [DllImport(Library)]
        public static extern double get_objective(IntPtr lp);

        [DllImport(Library)]
        public static extern int get_Ncolumns(IntPtr lp);

        [DllImport(Library)]
        public static extern int get_Nrows(IntPtr lp);

        [DllImport(Library)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool get_variables(IntPtr lp, [Out] double[] var);

        [DllImport(Library)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool get_constraints(IntPtr lp, [Out] double[] constr);

        [DllImport(Library)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool get_dual_solution(IntPtr lp, [Out] double[] duals);

        [DllImport(Library)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool get_sensitivity_rhs(IntPtr lp, [Out] double[] duals, [Out] double[] dualsfrom, [Out] double[] dualstill);

        [DllImport(Library)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool get_sensitivity_objex(IntPtr lp, [Out] double[] objfrom, [Out] double[] objtill, [Out] double[] objfromvalue, [Out] double[] objtillvalue);
    }
}
