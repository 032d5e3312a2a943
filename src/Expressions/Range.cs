/*
 * Produces a random float between two float bounds, written as "[2,6]". verify requires both
 * bounds to report float, which number literals always do because the parser reads them as floats.
 */
namespace DialogueSystem.Runtime.Expressions
{
    using System;
    using UnityEngine;

    public class Range : IExpr
    {
        public IExpr from;
        public IExpr to;

        public object eval(object context)
        {
            float? f = from.eval(context) as float?;
            float? t = to.eval(context) as float?;
            if (f != null && t != null) {
                // Interpolates linearly by Random.value: with bounds 2 and 6 and a draw of 0.25,
                // the result is 2 + 0.25 * 4 = 3. Reversed bounds also work and land between 6 and
                // 2.
                return (f + UnityEngine.Random.value * (t - f));
            }
            // Non-float bounds yield 0.
            return 0f;
        }

        public Type getReturnType(object context)
        {
            return typeof(float);
        }

        public void verify(object context)
        {
            Type tFrom = from.getReturnType(context);
            if (tFrom != typeof(float)) {
                throw new Exception(string.Format(
                    "Invalid type [{0}] at range start",
                    tFrom.ToString()));
            }
            Type tTo = to.getReturnType(context);
            if (tTo != typeof(float)) {
                throw new Exception(string.Format(
                    "Invalid type [{0}] at range end",
                    tTo.ToString()));
            }
        }
    }
}
