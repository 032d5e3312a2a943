/*
 * Reads a value by following a dotted path of field, property or dictionary-key names from a
 * context object. When the context is a sequence of scopes, each scope is tried in order, and the
 * first that resolves the whole path wins. Failure is reported with the ERROR sentinel rather than
 * with an exception. Operator also uses getPropertyByPath to locate the targets of assignments.
 */
namespace DialogueSystem.Runtime.Expressions
{

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using UnityEngine;

    public class Ident : IExpr
    {
        public string[] props;

        public object eval(object context)
        {
            return getProp(context, props);
        }

        /// <summary>
        /// Reports the runtime type of the current value, so the result depends on the context and
        /// is null for a null value.
        /// </summary>
        public Type getReturnType(object context)
        {
            var e = eval(context);
            if (e == null) return null;
            return e.GetType();
        }

        private object getProp(object ctx, IEnumerable<string> props)
        {
            // With scopes [player, world] and path "gold", this returns player.gold if player has
            // it, and otherwise world.gold.
            var collection = ctx as IEnumerable<object>;
            if (collection != null) {
                foreach (var elem in collection) {
                    object val = getPropertyByPath(elem, props);
                    if (val != ExpressionsRunner.ERROR) {
                        return val;
                    }
                }
                return ExpressionsRunner.ERROR;
            }
            return getPropertyByPath(ctx, props);
        }

        public static object getPropertyByPath(object ctx, IEnumerable<string> props)
        {
            object current = ctx;
            foreach (var prop in props) {
                // A null partway along the path fails, but a null final value is returned as null.
                if (current == null) return ExpressionsRunner.ERROR;

                var p = current.GetType().GetProperty(prop);
                var f = current.GetType().GetField(prop);
                // A field wins over a property of the same name, and dictionary lookup is used
                // only when neither exists.
                if (f != null) {
                    current = f.GetValue(current);
                }
                else if (p != null) {
                    current = p.GetValue(current, null);
                }
                else if (current is IReadOnlyDictionary<string, object>) {
                    var dict = current as IReadOnlyDictionary<string, object>;
                    if (dict.ContainsKey(prop)) {
                        current = dict[prop];
                    }
                    else {
                        return ExpressionsRunner.ERROR;
                    }
                }
                else {
                    return ExpressionsRunner.ERROR;
                }
            }
            return current;
        }

        public void verify(object context)
        {
            if (getProp(context, props) == ExpressionsRunner.ERROR) {
                // For path a.b.c the message reads "No element c at a.b"; it names the last
                // segment even when an earlier segment was the one missing.
                string[] knownProps = props.Take(props.Length - 1).ToArray();
                throw new Exception(string.Format("No element {0} at {1}",
                    props.Last(), knownProps.Length > 0 ? string.Join(".", knownProps) : "<root>"));
            }
        }
    }
}
