/*
 * Evaluates a list of sub-expressions into a List<string>; verify requires that each part reports
 * string as its return type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DialogueSystem.Runtime.Expressions.Extensions
{
    public class ListExpr : IExpr
    {
        private List<IExpr> wrapperExpr;

        public ListExpr(List<IExpr> wrapperExpr)
        {
            this.wrapperExpr = wrapperExpr;
        }

        public object eval(object context)
        {
            // Each result is cast to string, so a non-string value at run time throws
            // InvalidCastException; an empty list gives an empty List<string>.
            return wrapperExpr.Select(e => (string) e.eval(context)).ToList();
        }

        public Type getReturnType(object context)
        {
            return typeof(List<string>);
        }

        public void verify(object context)
        {
            if (wrapperExpr.Any(e => e.getReturnType(context) != typeof(string)))
            {
                throw new Exception("Only string lists are supported");
            }
        }
    }
}
