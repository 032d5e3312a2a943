using System;
using System.Linq;
using UnityEngine;

namespace DialogueSystem.Runtime.Expressions
{
    /// <summary>
    /// Selects value from array of parameters based on their probabilities
    /// </summary>
    public class Variant : IExpr
    {
        /// <summary>
        /// Parallel to val: prob[i] is the weight of val[i]. Every weight must evaluate to a float,
        /// or eval returns null.
        /// </summary>
        public IExpr[] prob;
        public IExpr[] val;

        public object eval(object context)
        {
            //Collect probabilities
            var raw_prob = prob.Select(e => (e.eval(context) as float?)).ToArray();
            //Null prob means one of the params returns non float value
            if (raw_prob.Any(p => !p.HasValue))
                return null;

            //Get the probabilities
            var parsed_prob = raw_prob.Select(p => p.Value).ToArray();
            // Weights are divided by their sum, so they need not add up to 1. For example, weights
            // 1 and 3 pick the first value 25% of the time and the second 75%.
            var total = parsed_prob.Sum();

            var r = UnityEngine.Random.value;
            for (var i = 0; i < parsed_prob.Length; i++)
            {
                // Each step removes one value's share from r, and the first value that brings r to
                // zero or below is chosen.
                r -= parsed_prob[i] / total;
                if (r <= 0) return val[i].eval(context);
            }

            return null;
        }

        public Type getReturnType(object context)
        {
            //Pick the type on the first params, every other type will be validated by verify method in any case
            return val[0].getReturnType(context);
        }

        public void verify(object context)
        {
            if (this.val.Length == 0)
            {
                throw new Exception("Empty range");
            }

            var types = val.Select(e => e.getReturnType(context)).Distinct().ToArray();
            if (types.Length > 1)
            {
                throw new Exception($"Range has non-homogenous types [{string.Join(", ", types.Select(t => t.ToString()).ToArray())}]");
            }

            var calc = prob.Select(e => e.getReturnType(context)).Where(t => t != typeof(float)).ToArray();
            if (calc.Length != 0)
            {
                throw new Exception($"Range has not float types as probabilities [{string.Join(", ", calc.Select(t => t.ToString()).ToArray())}]");
            }
        }
    }
}
