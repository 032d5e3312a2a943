/*
 * An expression that reports its type, evaluates and verifies against a context object.
 */
using System;

namespace DialogueSystem.Runtime.Expressions
{
    public interface IExpr
    {
        Type getReturnType(object context);

        object eval(object context);

        void verify(object context);
    }
}
