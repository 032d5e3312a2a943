/*
 * Adds or subtracts two sub-expressions of the same numeric type, and picks the arithmetic by the
 * runtime type of the left result. verify must run first: it checks that both operands report one
 * of Int32, Int64, Single or Double, and that both report the same type. eval relies on that,
 * because it unboxes the right result as the left result's type. Any operator string other than
 * "+" or "-", or any other type, makes eval return the shared ERROR sentinel.
 */
namespace DialogueSystem.Runtime.Expressions
{
    using System;

    public class ArithmeticalOperator : IExpr
    {
        public IExpr operand1;
        public IExpr operand2;
        /// <summary>
        /// Holds the operator text produced by the lexer's arithmetic rule, "+" or "-".
        /// </summary>
        public string type;

        public object eval(object context)
        {
            var result1 = operand1.eval(context);
            var result2 = operand2.eval(context);
            // Dispatch looks only at the left result, and the right result is unboxed to the same
            // type, which is why verify insists that the two types match.
            var t = result1.GetType();
            if (t == typeof(Int32)) {
                if (type == "+") {
                    return ((Int32) result1 + (Int32) result2);
                }
                else if (type == "-") {
                    return ((Int32) result1 - (Int32) result2);
                }
            }
            else if (t == typeof(Single)) {
                if (type == "+") {
                    return ((Single) result1 + (Single) result2);
                }
                else if (type == "-") {
                    return ((Single) result1 - (Single) result2);
                }
            }
            else if (t == typeof(Int64)) {
                if (type == "+") {
                    return ((Int64) result1 + (Int64) result2);
                }
                else if (type == "-") {
                    return ((Int64) result1 - (Int64) result2);
                }
            }
            else if (t == typeof(Double)) {
                if (type == "+") {
                    return ((Double) result1 + (Double) result2);
                }
                else if (type == "-") {
                    return ((Double) result1 - (Double) result2);
                }
            }
            return ExpressionsRunner.ERROR;
        }

        public Type getReturnType(object context)
        {
            // The left operand's type stands for the whole result, which holds once verify has
            // confirmed that both types are equal.
            return operand1.getReturnType(context);
        }

        public void verify(object context)
        {
            VerifyOperand(context, operand1, "1");
            VerifyOperand(context, operand2, "2");
            Type type1 = operand1.getReturnType(context);
            Type type2 = operand2.getReturnType(context);
            if (operand1.getReturnType(context) != operand2.getReturnType(context)) {
                throw new Exception(string.Format(
                    "Type mismatch for arithmetical operator -- {0} and {1}",
                    type1, type2));
            }
        }

        /// <summary>
        /// Accepts only the four numeric types that eval handles; pos ("1" or "2") names the
        /// operand in the error message.
        /// </summary>
        private void VerifyOperand(object context, IExpr operand, string pos)
        {
            Type type = operand.getReturnType(context);
            if (type == typeof(Int32)) {
                return;
            }
            else if (type == typeof(Int64)) {
                return;
            }
            else if (type == typeof(Single)) {
                return;
            }
            else if (type == typeof(Double)) {
                return;
            }
            throw new Exception(string.Format(
                "Unsupported operand {0} type -- {1}",
                pos, type));
        }
    }
}
