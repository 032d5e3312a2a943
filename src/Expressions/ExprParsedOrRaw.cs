/*
 * Pairs an expression's source text with its parse tree and with an id used in log messages, and
 * parses eagerly whenever a value is made from a string. A parse failure is logged and leaves
 * parsed null while raw keeps the text, so ToString can report the entry as "unparsed".
 */
using System;
using UnityEngine;

namespace DialogueSystem.Runtime.Expressions
{
    [Serializable]
    public struct ExprParsedOrRaw
    {
        /// <summary>
        /// A single runner is shared by every value; Parse keeps its token cursor in the runner's
        /// fields, so parses through it must run one at a time.
        /// </summary>
        private static ExpressionsRunner PREPARSER = new ExpressionsRunner();

        public static implicit operator ExprParsedOrRaw(string expr)
        {
            return Make("(implicit)", expr);
        }

        /// <summary>
        /// Appending text re-parses the whole combined string and keeps the left side's id.
        /// </summary>
        public static ExprParsedOrRaw operator +(ExprParsedOrRaw left, string right)
        {
            return Make(left.id, left.raw + right);
        }

        public string id;
        public string raw;
        public IExpr parsed;

        internal static ExprParsedOrRaw Make(string id, string action)
        {
            IExpr parsed = null;
            if (!string.IsNullOrEmpty(action)) {
                try {
                    parsed = PREPARSER.Parse(action);
                } catch (Exception e) {
                    Debug.LogException(e);
                    Debug.LogErrorFormat(
                        "Exception for {0} while parsing expression {1}: {2}",
                        id, action, e.Message);
                }
            }
            return new ExprParsedOrRaw {
                id = id, raw = action, parsed = parsed
            };
        }

        public override string ToString()
        {
            return "EXPR[" + id + "]["+ raw + "]["+ (parsed != null ? "parsed" : "unparsed") + "]";
        }
    }
}
