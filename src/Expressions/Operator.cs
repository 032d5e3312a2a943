/*
 * Assigns a right-hand value to an identifier path, or adds to it with "+=", and tries each scope
 * of the context in order until one of them accepts. Ident.getPropertyByPath locates the target's
 * container and current value, and tryConvert adapts the value to a field's or property's type
 * before it is stored. A scope that lacks the path yields the ERROR sentinel, which moves the
 * search on to the next scope.
 */
namespace DialogueSystem.Runtime.Expressions
{
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using System.Reflection;

    public class Operator : IExpr
    {
        public IExpr what;
        public Ident where;
        public string type;

        public object eval(Object context)
        {
            // The right side is evaluated once, before any scope is tried, so its side effects
            // happen only once.
            var val = what.eval(context);
            var list = context as IEnumerable<object>;
            if (list == null) list = justContext(context);
            foreach (var obj in list) {
                var result = tryEvalAtScope(val, obj);
                if (result != ExpressionsRunner.ERROR) return result;
            }
            return ExpressionsRunner.ERROR;
        }

        private IEnumerable<object> justContext(object context)
        {
            yield return context;
        }

        private object tryEvalAtScope(object val, object ctx) 
        {
            if (type == "=") {
                return setValueAtScope(val, ctx);
            }
            else if (type == "+=") {
                // For "+=", a target with an Add method, such as a list, receives the value as a
                // new element; otherwise the numeric sum is stored. Example: an int gold of 10
                // with "gold += 5" stores 10 + Convert.ToInt32(5f) = 15, and Convert.ToInt32
                // rounds, so 2.5f would add 2.
                var cv = Ident.getPropertyByPath(ctx, where.props);
                // Add is tried first, so a list target grows by one element instead of being
                // replaced.
                var m = cv.GetType().GetMethod("Add");
                if (m != null) {
                    m.Invoke(cv, new object[] { val });
                    return val;
                }
                else if (cv is double)
                    return setValueAtScope((double) cv + Convert.ToDouble(val), ctx);
                else if (cv is float)
                    return setValueAtScope((float) cv + Convert.ToSingle(val), ctx);
                else if (cv is int)
                    return setValueAtScope((int) cv + Convert.ToInt32(val), ctx);
                else if (cv is long)
                    return setValueAtScope((long) cv + Convert.ToInt64(val), ctx);
                else
                    return ExpressionsRunner.ERROR;
            }
            return val;
        }

        /// <summary>
        /// Stores val at the path's last segment, inside the object reached through the other
        /// segments. It tries in turn a field, a property, a string-keyed Dictionary entry, and
        /// finally a List whose element type equals val's type; that list is cleared and then holds
        /// only val. A field or property is written only when tryConvert succeeds, and otherwise
        /// the next option is tried.
        /// </summary>
        private object setValueAtScope(object val, object ctx) 
        {
            var container = Ident.getPropertyByPath(ctx, where.props.Take(where.props.Length - 1));
            var current = Ident.getPropertyByPath(ctx, where.props);
            var propName = where.props.Last();
            var type = container.GetType();
            var prop = type.GetProperty(propName);
            var f = type.GetField(propName);
            object converted = val;
            if (f != null && tryConvert(val, f.FieldType, out converted)) {
                f.SetValue(container, converted);
                return converted;
            }
            else if (prop != null && tryConvert(val, prop.PropertyType, out converted)) {
                prop.SetValue(container, converted, null);
                return converted;
            }
            else if (container is Dictionary<string, object>) {
                (container as Dictionary<string, object>)[propName] = val;
                // converted still equals val here, because a failed tryConvert hands the value
                // back unchanged, and Dictionary entries take the raw value without conversion.
                return converted;
            }    
            else if (current.GetType().IsGenericType &&
                     current.GetType().GetGenericTypeDefinition() == typeof(List<>) &&
                     current.GetType().GetGenericArguments()[0] == val.GetType())
            {
                current.GetType().GetMethod("Clear").Invoke(current, null);
                current.GetType().GetMethod("Add").Invoke(current, new object[] { val });
                return converted;
            }  
            return ExpressionsRunner.ERROR;
        }

        /// <summary>
        /// Converts val to toType where a rule exists and reports whether it succeeded; on failure
        /// the out value is val itself, or null for null input.
        /// </summary>
        private bool tryConvert(object val, Type toType, out object convertedType)
        {
            if (val == null) {
                convertedType = null;
                return false;
            }
            if (val.GetType() == toType) {
                convertedType = val;
                return true;
            }
            if (val.GetType() == typeof(System.Single) && toType == typeof(System.Boolean)) {
                // A float becomes a bool: below 0 gives false, above 1 gives true, and in between
                // gives true with probability f, e.g. 0.25 gives true about one time in four.
                var f = (float) val;
                if (f < 0) {
                    convertedType = false;
                }
                else if (f > 1) {
                    convertedType = true;
                }
                else {
                    convertedType = (UnityEngine.Random.value < f);
                }
                return true;
            }
            if (val.GetType() == typeof(System.Single) && toType == typeof(System.Int64)) {
                // The cast truncates toward zero, so 2.9 becomes 2 and -2.9 becomes -2.
                convertedType = (long) ((float)val);
                return true;
            }
            if (val.GetType() == typeof(System.Single) && toType == typeof(System.Int32)) {
                convertedType = (int) ((float)val);
                return true;
            }
            if (val.GetType() == typeof(System.String) && toType == typeof(System.Boolean)) {
                // Only "true" or "false", case-insensitive, converts.
                if (bool.TryParse((string) val, out var parsed)) {
                    convertedType = parsed;
                    return true;
                }
            }
            if (toType.IsEnum && val.GetType() == typeof(System.String)) {
                // Parses the string into toType, e.g. "Open" to an enum member named Open; the
                // match is case-sensitive.
                if (Enum.TryParse(toType, val.ToString(), out convertedType)) {
                    return true;
                }
            }
            convertedType = val;
            return false;
        }

        public Type getReturnType(object context)
        {
            // The result type is the type of the assigned value, not the type of the target.
            return what.getReturnType(context);
        }

        public void verify(object context)
        {
            // Verifying the target requires the path to resolve already, so with verification on
            // an assignment cannot create a new dictionary key.
            what.verify(context);
            where.verify(context);
        }
    }
}
