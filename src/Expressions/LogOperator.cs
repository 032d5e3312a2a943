/*
 * Compares two operand results and yields a bool, or the ERROR sentinel for an operator the chosen
 * branch does not support. eval chooses integer, string or float comparison from the runtime
 * types. verify checks the reported types beforehand: strings allow only "==", and integers and
 * floats each compare only among themselves.
 */
namespace DialogueSystem.Runtime.Expressions
{
    using System;

    public class LogOperator : IExpr
    {
        public IExpr operand1;
        public IExpr operand2;
        public string type;

        public Type getReturnType(object context)
        {
            return typeof(Boolean);
        }

        /// <summary>
        /// int and long count as one family and are compared as long.
        /// </summary>
        private bool isInt(Type t) {
            return t == typeof(int) || t == typeof(long);
        }

        private bool isFloat(Type t) {
            return t == typeof(double) || t == typeof(float);
        }

        public object eval(object context)
        {
            var result1 = operand1.eval(context);
            var result2 = operand2.eval(context);
            var t1 = result1.GetType();
            var t2 = result2.GetType();
            if (isInt(t1) && isInt(t2)) {
                // Widening both values to long lets an int compare with a long, e.g. 3 and 3L are
                // equal.
                long v1 = Convert.ToInt64(result1);
                long v2 = Convert.ToInt64(result2);
                switch (type) {
                    case ">": return (v1 > v2);
                    case "<": return (v1 < v2);
                    case ">=": return (v1 >= v2);
                    case "<=": return (v1 <= v2);
                    case "==": return (v1 == v2);
                }
            }
            else if (t1 == typeof(System.String) && t2 == typeof(System.String)) {
                string v1 = (string) result1;
                string v2 = (string) result2;
                switch (type) {
                    // Strings support equality only, so "<" on two strings falls through to ERROR.
                    case "==": return (v1 == v2);
                }
            }
            else {
                // Everything else is compared as float: doubles are narrowed with
                // Convert.ToSingle, and other values are unboxed as float, which requires them to
                // be floats already. verify rejects mixed integer and float operands, and that
                // keeps ints out of this branch.
                float v1 = isFloat(t1) ? Convert.ToSingle(result1) : (float) result1;
                float v2 = isFloat(t2) ? Convert.ToSingle(result2) : (float) result2;
                switch (type) {
                    case ">": return (v1 > v2);
                    case "<": return (v1 < v2);
                    case ">=": return (v1 >= v2);
                    case "<=": return (v1 <= v2);
                    case "==": return (v1 == v2);
                }
            }
            return ExpressionsRunner.ERROR;
        }

        public void verify(object context)
        {
            operand1.verify(context);
            operand2.verify(context);
            var t1 = operand1.getReturnType(context);
            var t2 = operand2.getReturnType(context);
            // Any other pairing, including a null type, fails with the mismatch message.
            bool ok = false;
            if (t1 == typeof(System.String) && t2 == typeof(System.String)) {
                ok = true;
                if (type != "==") {
                    throw new Exception(string.Format(
                        "Wrong comparison '{0}' for two strings",
                        type));
                }
            }
            else if (isInt(t1) && isInt(t2)) {
                ok = true;
            }
            else if (isFloat(t1) && isFloat(t2)) {
                ok = true;
            }
            if (!ok) {
                throw new Exception(string.Format(
                    "Type mismatch for logical operator {0} [{1} -- {2}]",
                    type, t1, t2));
            }
        }
    }
}
