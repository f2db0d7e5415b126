/*
 * Wraps a solver constraint so it carries a ConstraintInfo along with its expression and bounds.
 */
using com.torroria.domain;
using Optimization;

namespace com.torroria.optimization
{
    class ConstraintExtra : Constraint
    {
        public ConstraintInfo info;
        public ConstraintExtra(string name, double lowerBound, double upperBound, Expression expression, ConstraintInfo info)
            : base(expression, name, lowerBound, upperBound)
        {
            this.info = info;
        }

        /// <summary>
        /// Copies the expression and both bounds from an existing constraint, but the given name
        /// replaces that constraint's own name.
        /// </summary>
        public ConstraintExtra(string name, Constraint constraint, ConstraintInfo info)
            : base(constraint.Expression, name, constraint.LowerBound, constraint.UpperBound)
        {
            this.info = info;
        }
    }
}
