/*
 * Calls a public method, found by reflection on the scope objects in the context, with the
 * evaluated arguments. eval, getReturnType and verify all use findMethodWithName for the lookup,
 * so they agree on which object and which method are used. The static VerificationLevel decides
 * how methods without the ScriptCallable attribute are treated: verify warns, logs or throws, and
 * at THROW eval also refuses to call them.
 */
namespace DialogueSystem.Runtime.Expressions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using UnityEngine;


    /// <summary>
    /// Marks a method as callable from expressions; the check also looks for the attribute on
    /// inherited declarations.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Method,
        Inherited = true, 
        AllowMultiple = false)]
    public class ScriptCallable : Attribute
    {
    }

    public class FuncCall : IExpr
    {
        /// <summary>
        /// Shared by every call node, so changing it affects the verification and evaluation of all
        /// calls.
        /// </summary>
        public static FuncCallVerificationLevel VerificationLevel;

        public Ident name;
        public List<IExpr> argList;

        public object eval(object context)
        {
            object ctx;
            MethodInfo method;
            // Arguments are evaluated before the lookup, so their side effects happen even when no
            // method is found.
            var args = argList.Select((e) => e.eval(context)).ToArray();
            if (findMethodWithName(context, out ctx, out method)) {
                if (
                    VerificationLevel == FuncCallVerificationLevel.THROW &&
                    method.GetCustomAttributes(typeof(ScriptCallable), true).Length == 0)
                {
                    UnityEngine.Debug.LogErrorFormat(
                        "Method {0} han no 'ScriptCallable' attribute",
                        method.Name);
                    return ExpressionsRunner.ERROR;
                }
                // The method runs on the object where it was found, not on the whole context.
                return method.Invoke(ctx, args);
            }
            else {
                return ExpressionsRunner.ERROR;
            }
        }

        private IEnumerable<object> justContext(object context)
        {
            yield return context;
        }

        /// <summary>
        /// The context may be a sequence of scopes or a single object; scopes are searched in
        /// order, and the first one with a public method named after the first path segment wins. A
        /// scope that is itself a collection is searched element by element, and the matching
        /// element becomes the target; e.g. context [game, [inventory, quest]] checks game, then
        /// inventory, then quest. Type.GetMethod(string) throws when several public methods share
        /// the name, so overloaded names cannot be resolved.
        /// </summary>
        public bool findMethodWithName(object context, out object ctx, out MethodInfo method)
        {
            ctx = null;
            method = null;
            var list = context as IEnumerable<object>;
            if (list == null) list = justContext(context);

            string funcName = name.props[0];
            foreach (var o in list) {
                ctx = o;
                var collection = ctx as System.Collections.IEnumerable;
                if (collection != null) {
                    foreach (var ctxInner in collection) {
                        var t = ctxInner.GetType();
                        method = t.GetMethod(funcName);
                        if (method != null) {
                            ctx = ctxInner;
                            return true;
                        }
                    }
                }
                else {
                    method = ctx.GetType().GetMethod(funcName);
                }
                if (method != null) {
                    return true;
                }
            }
            return false;
        }

        public Type getReturnType(object context)
        {
            object ctx;
            MethodInfo method;
            if (findMethodWithName(context, out ctx, out method)) {
                return method.ReturnType;
            }
            return null;
        }

        public void verify(object context)
        {
            var funcName = this.name.props[0];
            object ctx;
            MethodInfo method;
            // The returned flag is ignored here; a null method signals failure instead.
            findMethodWithName(context, out ctx, out method);
            if (method == null) {
                throw new Exception(string.Format(
                    "No method with name [{0}] in library",
                    funcName));
            }
            if (VerificationLevel != FuncCallVerificationLevel.NONE &&
                method.GetCustomAttributes(typeof(ScriptCallable), true).Length == 0) 
            {
                string message = string.Format(
                       "Method {0} has no 'ScriptCallable' attribute",
                       funcName);
                switch (VerificationLevel) {
                    case FuncCallVerificationLevel.WARN:
                        Debug.LogWarning(message);
                        break;
                    case FuncCallVerificationLevel.ERROR:
                        Debug.LogError(message);
                        break;
                    case FuncCallVerificationLevel.THROW:
                        throw new Exception(message);
                    default:
                        throw new Exception(string.Format(
                            "Unknown verification level {0}",
                            VerificationLevel));
                }
            }
            // A call must produce a value, so methods returning void are rejected.
            if (method.ReturnType == typeof(void)) {
                throw new Exception(string.Format(
                       "No method [{0}] does not return any value",
                       funcName));
            }
            
            // Parameters must match by exact type, with no conversion; number literals are floats,
            // so Foo(3) fails against Foo(int) and needs Foo(float).
            var mParams = method.GetParameters();
            if (mParams.Length != argList.Count) {
                throw new Exception(string.Format(
                    "Method {0} has {1} params, but there are given {2}",
                    funcName, mParams.Length, argList.Count));
            }
            for (int i = 0; i < argList.Count; i++) {
                // Each argument is verified before its type is read.
                argList[i].verify(context);
                var given = argList[i].getReturnType(context);
                if (mParams[i].ParameterType != given) {
                    throw new Exception(string.Format(
                        "Parameter at {0} type mismatch for {1} [{2} -- {3}]",
                        i, funcName, mParams[i].ParameterType, given));
                }
            }
        }
    }
}
