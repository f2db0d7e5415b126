// Stand-in for the outside modelling library "Optimization" (no registry serves it), written from
// what com.torroria.optimization calls and nothing more: linear expressions over variables,
// constraints, objectives and a model that holds them. The solving itself is lp_solve's.
using System;
using System.Collections.Generic;
using System.Linq;
using Optimization.Interfaces;

namespace Optimization.Interfaces
{
    public interface IVariable
    {
        string Name { get; }
        double LowerBound { get; }
        double UpperBound { get; }
    }
}

namespace Optimization
{
    public enum VariableType
    {
        Real
    }

    public class Variable : IVariable
    {
        public string Name { get; set; }
        public double LowerBound { get; set; }
        public double UpperBound { get; set; } = double.PositiveInfinity;

        /// <summary>
        /// Real is the only type there is; bounds start at 0 and +Infinity.
        /// </summary>
        public Variable(string name, VariableType type = VariableType.Real)
        {
            Name = name;
        }

        public static Expression operator *(double factor, Variable variable)
        {
            return new Expression(new[] { new Term(variable, factor) });
        }

        public static Expression operator *(Variable variable, double factor)
        {
            return factor * variable;
        }
    }

    public class Term
    {
        public IVariable Variable { get; private set; }
        public double Factor { get; private set; }

        internal Term(IVariable variable, double factor)
        {
            Variable = variable;
            Factor = factor;
        }
    }

    public class Expression
    {
        /// <summary>
        /// Null when the expression has no terms.
        /// </summary>
        public List<Term> Terms { get; private set; }

        /// <summary>
        /// Each variable once, in the order of its first term; null when there are no terms.
        /// </summary>
        public List<IVariable> Variables
        {
            get { return Terms == null ? null : Terms.Select(t => t.Variable).Distinct().ToList(); }
        }

        private IEnumerable<Term> AllTerms
        {
            get { return Terms ?? Enumerable.Empty<Term>(); }
        }

        internal Expression(IEnumerable<Term> terms)
        {
            var list = terms.ToList();
            Terms = list.Count == 0 ? null : list;
        }

        /// <summary>
        /// One term per variable, its factors added up.
        /// </summary>
        public Expression Normalize()
        {
            return new Expression(AllTerms.GroupBy(t => t.Variable).Select(g => new Term(g.Key, g.Sum(t => t.Factor))));
        }

        public static Expression Sum(IEnumerable<Variable> variables)
        {
            return new Expression(variables.Select(v => new Term(v, 1)));
        }

        public static Expression Sum(IEnumerable<Expression> expressions)
        {
            return new Expression(expressions.SelectMany(e => e.AllTerms));
        }

        public static Expression operator *(Expression expression, double factor)
        {
            return new Expression(expression.AllTerms.Select(t => new Term(t.Variable, t.Factor * factor)));
        }

        public static Expression operator +(Expression left, Expression right)
        {
            return new Expression(left.AllTerms.Concat(right.AllTerms));
        }

        public static Expression operator -(Expression left, Expression right)
        {
            return left + right * -1;
        }

        public static Expression operator +(Expression left, Variable right)
        {
            return left + 1 * right;
        }

        public static Expression operator -(Expression left, Variable right)
        {
            return left - 1 * right;
        }

        /// <summary>
        /// The comparisons give a constraint on left - right against 0.
        /// </summary>
        public static Constraint operator ==(Expression left, Expression right)
        {
            return new Constraint(left - right, null, 0, 0);
        }

        public static Constraint operator !=(Expression left, Expression right)
        {
            throw new NotSupportedException("A linear model has no 'not equal' constraint");
        }

        public static Constraint operator >=(Expression left, Expression right)
        {
            return new Constraint(left - right, null, 0, double.PositiveInfinity);
        }

        public static Constraint operator <=(Expression left, Expression right)
        {
            return new Constraint(left - right, null, double.NegativeInfinity, 0);
        }
    }

    public class Constraint
    {
        public Expression Expression { get; set; }
        public string Name { get; set; }
        public double LowerBound { get; set; }
        public double UpperBound { get; set; }

        public Constraint(Expression expression, string name, double lowerBound, double upperBound)
        {
            Expression = expression;
            Name = name;
            LowerBound = lowerBound;
            UpperBound = upperBound;
        }
    }

    public class Objective
    {
        public Expression Expression { get; set; }
        public string Name { get; private set; }

        internal Objective(Expression expression, string name)
        {
            Expression = expression;
            Name = name;
        }
    }

    public class Model
    {
        private readonly List<IVariable> variables = new List<IVariable>();
        private readonly List<Constraint> constraints = new List<Constraint>();
        private readonly List<Objective> objectives = new List<Objective>();

        /// <summary>
        /// The variables added by hand, then those that the objectives and the constraints use,
        /// each once.
        /// </summary>
        public IEnumerable<IVariable> Variables
        {
            get
            {
                return variables
                    .Concat(objectives.SelectMany(o => o.Expression.Variables ?? new List<IVariable>()))
                    .Concat(constraints.SelectMany(c => c.Expression.Variables ?? new List<IVariable>()))
                    .Distinct().ToList();
            }
        }

        public int VariablesCount
        {
            get { return Variables.Count(); }
        }

        public IEnumerable<Constraint> Constraints
        {
            get { return constraints; }
        }

        public IEnumerable<Objective> Objectives
        {
            get { return objectives; }
        }

        public void AddVariable(IVariable variable)
        {
            variables.Add(variable);
        }

        public void AddVariables(IEnumerable<IVariable> variables)
        {
            this.variables.AddRange(variables);
        }

        public void AddConstraint(Constraint constraint)
        {
            constraints.Add(constraint);
        }

        public void AddConstraints(IEnumerable<Constraint> constraints)
        {
            this.constraints.AddRange(constraints);
        }

        public void AddObjective(Expression expression, string name)
        {
            objectives.Add(new Objective(expression, name));
        }

        public IVariable GetVariable(string name)
        {
            return Variables.FirstOrDefault(v => v.Name == name);
        }

        public Objective GetObjective(string name)
        {
            return objectives.FirstOrDefault(o => o.Name == name);
        }
    }
}
