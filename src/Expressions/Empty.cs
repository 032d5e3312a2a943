/*
 * Stands for a missing expression, such as the one after a trailing ";"; it evaluates to null, has
 * no type and always verifies.
 */
namespace DialogueSystem.Runtime.Expressions
{
    using System;

    public class Empty : IExpr
    {
        public object eval(object context)
        {
            return null;
        }

        public Type getReturnType(object context)
        {
            return null;
        }

        public void verify(object context)
        {
        }
    }
}
