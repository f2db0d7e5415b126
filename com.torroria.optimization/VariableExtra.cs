/*
 * Declares a real-valued solver variable that keeps a ConstraintInfo in its public Extra field.
 */
using com.torroria.domain;
using Optimization;

namespace com.torroria.optimization
{
    class VariableExtra : Variable
    {
        public ConstraintInfo Extra;

        public VariableExtra(string name, ConstraintInfo extra) : base(name, type: VariableType.Real)
        {
            Extra = extra;
        }
    }
}
