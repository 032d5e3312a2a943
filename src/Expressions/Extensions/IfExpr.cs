/*
 * Evaluates a three-part conditional expression: the first sub-expression picks which of the other
 * two runs. verify checks the part count and types, and getReturnType reports the shared branch
 * type.
 */
using System;
using System.Collections.Generic;

namespace DialogueSystem.Runtime.Expressions.Extensions
{
    /// <summary>
    /// If statement. Evaluates second parameter if first has evaluated to true, otherwise evaluates third parameters
    /// </summary>
    public class IfExpr : IExpr
    {
        private List<IExpr> wrapperExpr;

        public IfExpr(List<IExpr> wrapperExpr)
        {
            this.wrapperExpr = wrapperExpr;
        }

        public object eval(object context)
        {
            // Only the chosen branch is evaluated; a condition that is not a boxed bool throws on
            // the cast.
            if ((bool) wrapperExpr[0].eval(context))
            {
                return wrapperExpr[1].eval(context);
            }

            return wrapperExpr[2].eval(context);
        }

        /// <summary>
        /// Indexes parts 1 and 2 without checking the count, so verify must pass first; mismatched
        /// branch types give null.
        /// </summary>
        public Type getReturnType(object context)
        {
            var tpe1 = wrapperExpr[1].getReturnType(context);
            var tpe2 = wrapperExpr[2].getReturnType(context);
            if (tpe1 != tpe2)
            {
                return null;
            }

            return tpe1;
        }

        public void verify(object context)
        {
            if (wrapperExpr.Count != 3)
            {
                throw new Exception("Conditional has wrong number of params");
            }

            // All three types are read before checking; for example, (bool, int, string) fails on
            // the branch mismatch.
            Type type0 = wrapperExpr[0].getReturnType(context);
            Type type1 = wrapperExpr[1].getReturnType(context);
            Type type2 = wrapperExpr[2].getReturnType(context);

            if (type0 != typeof(bool))
            {
                throw new Exception("Conditional does not evaluate to bool");
            }

            if (type1 != type2)
            {
                throw new Exception("Types of sub expressions does not match");
            }
        }
    }
}
