/*
 * Holds a fixed string; its type is always string and verify checks nothing.
 */
namespace DialogueSystem.Runtime.Expressions
{
    using System;

    public class Literal : IExpr
    {
        private string value;

        public object eval(object context)
        {
            return this.value;
        }

        public Type getReturnType(object context)
        {
            return typeof(string);
        }

        public void verify(object context)
        {
        }
    }
}
