/*
 * Wraps a fixed value, such as the float from a number literal or the dotted string of a bare
 * identifier; its type is the value's runtime type, or null for a null value, which verify
 * rejects.
 */
namespace DialogueSystem.Runtime.Expressions
{
    using System;

    public class Const : IExpr
    {
        public object value;

        public object eval(Object context)
        {
            return this.value;
        }

        public Type getReturnType(object context)
        {
            if (value != null) {
                return this.value.GetType();
            }
            return null;
        }

        public void verify(object context)
        {
            if (value == null) {
                throw new Exception("Internal error: const value is null");
            }
        }
    }
}
