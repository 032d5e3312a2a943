/*
 * Runs a ";"-separated sequence in order, skips Empty placeholders and yields the last result,
 * while an ERROR result stops the sequence at once. Its type is the type of the last non-Empty
 * entry, or null if every entry is Empty.
 */
namespace DialogueSystem.Runtime.Expressions
{
    using System;

    public class ExprList : IExpr
    {
        public IExpr[] expr;

        public object eval(object context)
        {
            object result = null;
            foreach (var e in expr) {
                if (!(e is Empty)) {
                    result = e.eval(context);
                    // Stops early so that later steps do not run after a failure, and hands the
                    // sentinel up unchanged.
                    if (result == ExpressionsRunner.ERROR) return result;
                }
            }
            return result;
        }

        public Type getReturnType(object context)
        {
            Type result = null;
            foreach (var e in expr) {
                if (!(e is Empty)) {
                    result = e.getReturnType(context);
                }
            }
            return result;
        }

        public void verify(object context)
        {
            foreach (var e in expr) {
                e.verify(context);
            }
        }
    }
}
