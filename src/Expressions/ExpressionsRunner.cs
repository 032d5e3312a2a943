/*
 * Turns expression text into a tree of IExpr nodes with a recursive-descent parser over the
 * lexer's tokens, and runs such trees against a context. Parse primes the cursor and then descends
 * ExprList → LogicExpr → AritExpr → Expr; each level consumes tokens through Next and leaves
 * currentToken on the first token it did not use. The tokens, hasMoreTokens and currentToken
 * fields carry that cursor between methods, so one instance parses only one expression at a time.
 * Run parses, optionally verifies and evaluates; RunParsed does the same for a tree built earlier.
 */
namespace DialogueSystem.Runtime.Expressions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using UnityEngine;

    using DialogueSystem.Runtime.Expressions.Lexer;
    using DialogueSystem.Runtime.Expressions.Extensions;

    public class EmptyFuncLibrary
    {
    }

    public class ExpressionsRunner
    {
        private ILexer lexer;

        /// <summary>
        /// The status is boxed once here, and nodes compare results with this object by reference,
        /// so an error counts as one only when it is this exact instance.
        /// </summary>
        public static readonly object ERROR = ExpressionStatus.ERROR;
        public static readonly EmptyFuncLibrary EMPTY_FUNC_LIB = new EmptyFuncLibrary();

        private IEnumerator<Token> tokens;

        private bool hasMoreTokens;
        private Token currentToken;

        /// <summary>
        /// A quoted string runs to the next apostrophe, so it cannot contain one; Text strips the
        /// quotes later.
        /// </summary>
        static Regex quotedTextRegex = new Regex(@"'[^']*'", RegexOptions.IgnoreCase);
        static Regex whitespaceRegex = new Regex(@"\s+", RegexOptions.IgnoreCase);
        /// <summary>
        /// Identifiers may contain '&amp;' and '-', and may end in a numeric suffix in braces. The
        /// quoted-text rule is defined before this one.
        /// </summary>
        static Regex identifierRegex = new Regex(@"[a-zA-Z_]+[a-zA-Z0-9_&\-]*({(\+|\-)?[0-9]?\.?[0-9]+})?", RegexOptions.IgnoreCase);
        /// <summary>
        /// A number literal may carry a leading minus and a fraction, e.g. "-2.5"; Digit turns each
        /// one into a float.
        /// </summary>
        static Regex numberRegex = new Regex(@"\-?[0-9]+(\.[0-9]+)?", RegexOptions.IgnoreCase);
        static Regex comparisonRegex = new Regex(@"(<|>)=?", RegexOptions.IgnoreCase);
        static Regex equalityRegex = new Regex(@"==", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches "=", "+=" and "-=". The "==" rule is added earlier, so equality is taken as a
        /// comparison.
        /// </summary>
        static Regex assignmentRegex = new Regex(@"(\+|\-)?=", RegexOptions.IgnoreCase);
        static Regex arithmeticRegex = new Regex(@"(\+|\-)", RegexOptions.IgnoreCase);
        /// <summary>
        /// These separators carry the structure: "[", "]", ",", ":" and "|" for ranges and weighted
        /// choices, "{" and "}" for groups, "." for paths, ";" between expressions, "$" before
        /// variable paths, and parentheses for calls.
        /// </summary>
        static Regex separatorRegex = new Regex(@"\[|\]|,|:|\||\.|;|{|}|\(|\)|\$", RegexOptions.IgnoreCase);

        public ExpressionsRunner()
        {
            // The parser tests the token type names set here; "(tx)" covers both quoted text and
            // identifiers, so Ident accepts either form.
            lexer = new Lexer.Lexer();
            lexer.AddDefinition(new TokenDefinition("(tx)", quotedTextRegex));
            lexer.AddDefinition(new TokenDefinition("(ws)", whitespaceRegex));
            lexer.AddDefinition(new TokenDefinition("(tx)", identifierRegex));
            lexer.AddDefinition(new TokenDefinition("(nr)", numberRegex));
            lexer.AddDefinition(new TokenDefinition("(log)", comparisonRegex));
            lexer.AddDefinition(new TokenDefinition("(log)", equalityRegex));
            lexer.AddDefinition(new TokenDefinition("(op)", assignmentRegex));
            lexer.AddDefinition(new TokenDefinition("(arit)", arithmeticRegex));
            lexer.AddDefinition(new TokenDefinition("(sep)", separatorRegex));

            // A call whose name is a key here is built by the factory from its parsed arguments
            // instead of becoming a FuncCall, e.g. If(...) becomes an IfExpr.
            extensions["L"] = (expr) => new ListExpr(expr);
            extensions["If"] = (expr) => new IfExpr(expr);
        }

        private Dictionary<string, Func<List<IExpr>, IExpr>> extensions = new Dictionary<string, Func<List<IExpr>, IExpr>>();

        /// <summary>
        /// Any exception from parsing, verifying or evaluating is logged and turned into null, so a
        /// null result can mean a failure, a null exp, or an expression whose value is null.
        /// </summary>
        public object Run(object ctx, string exp, bool verify=true)
        {
            try {
                if (exp == null) return null;
                IExpr expObj = Parse(exp);
                if (verify) expObj.verify(ctx);
                return expObj.eval(ctx);
            }
            catch (Exception e) {
                Debug.LogError("Exception thrown in expression " + exp);
                Debug.LogError(e);
                return null;
            }
        }

        /// <summary>
        /// Unlike Run, this lets exceptions reach the caller; a null tree yields null.
        /// </summary>
        public object RunParsed(object ctx, IExpr expObj, bool verify=true)
        {
            if (expObj == null) return null;
            if (verify) expObj.verify(ctx);
            return expObj.eval(ctx);
        }

        public IExpr Parse(string p) 
        {
            if (!string.IsNullOrEmpty(p)) {
                // Full-width parentheses are mapped to ASCII ones so that the separator rule
                // recognises them.
                p = p.Replace('（', '(').Replace('）', ')');
            }
            tokens = lexer.Tokenize(p).GetEnumerator();
            hasMoreTokens = true;
            // Primes currentToken, because every parse method expects it to hold the first unread
            // token.
            Next();
            IExpr result = ExprList();
            if (currentToken.Type == "(ws)") {
                Next();
            }
            // Requires the end token here, so a leftover token such as the ")" in "a)" throws
            // instead of being ignored.
            ExpectType("(end)");
            return result;
        }

        /// <summary>
        /// Advances to the next non-whitespace token by recursion; hasMoreTokens records whether
        /// the previous MoveNext succeeded, so reading past the end throws "Unexpected EOF".
        /// </summary>
        private void Next(bool ignoreWhitespace=true)
        {
            if (!hasMoreTokens) throw new Exception("Unexpected EOF");
            hasMoreTokens = tokens.MoveNext();
            currentToken = tokens.Current;
            if (currentToken.Type == "(ws)" && ignoreWhitespace) {
                Next(ignoreWhitespace);
            }
        }

        private IExpr ExprList()
        {
            var e = LogicExpr();
            var exprList = new List<IExpr>();
            exprList.Add(e);
            // Each ";" adds another expression and a trailing ";" adds an Empty; a lone expression
            // is returned unwrapped, without an ExprList.
            while (currentToken.Value == ";") {
                Next();
                exprList.Add(LogicExpr());
            }
            if (exprList.Count == 1) {
                return exprList[0];
            }
            return new ExprList { expr = exprList.ToArray() };
        }

        /// <summary>
        /// Comparisons recurse to the right, so "a &lt; b == c" parses as a &lt; (b == c).
        /// </summary>
        private IExpr LogicExpr()
        {
            var left = AritExpr();
            if (currentToken.Type == "(log)") {
                var lo = currentToken.Value;
                Next();
                var right = LogicExpr();
                return new LogOperator {
                    operand1 = left,
                    operand2 = right,
                    type = lo
                };
            }
            else {
                return left;
            }
        }

        private IExpr AritExpr()
        {
            var left = Expr();
            // Left-associative: a-b-c evaluates as (a-b)-c, so 10-3-2 gives 5.
            while (currentToken.Type == "(arit)") {
                var ar = currentToken.Value;
                Next();
                var right = Expr();
                left = new ArithmeticalOperator {
                    operand1 = left,
                    operand2 = right,
                    type = ar
                };
            }
            return left;
        }

        private IExpr Expr()
        {
            // A number literal becomes a float constant.
            if (currentToken.Type == "(nr)") {
                return Digit();
            }
            else if (currentToken.Type == "(tx)") {
                var i = Ident();
                // A name followed by "=", "+=" or "-=" is an assignment: the name path is the
                // target, and a whole LogicExpr is the value, so "x = 1 + 2" assigns the sum.
                if (currentToken.Type == "(op)") {
                    var op = currentToken.Value;
                    Next();
                    var right = LogicExpr();
                    return new Operator {
                        what = right,
                        where = i,
                        type = op
                    };
                }
                else if (currentToken.Value == "(") {
                    // A name followed by "(" is a call; the arguments are comma-separated
                    // LogicExprs, and "()" gives an empty list.
                    var args = new List<IExpr>();
                    Next();
                    if (currentToken.Value != ")") {
                        args.Add(LogicExpr());
                        while (currentToken.Value == ",") {
                            Next();
                            args.Add(LogicExpr());
                        }
                    }
                    Expect(")");
                    
                    // Only the first path segment names the extension or function, so "a.b(...)"
                    // is looked up as "a".
                    if (extensions.ContainsKey(i.props[0])) {
                        return extensions[i.props[0]](args);
                    }
                    
                    return new FuncCall {
                        name = i,
                        argList = args
                    };
                }
                else {
                    // A bare name is not looked up: "foo.bar" becomes the string constant
                    // "foo.bar", and reading a variable needs the "$" prefix.
                    return new Const {
                        value = String.Join(".", i.props)
                    };
                }
            }
            else if (currentToken.Value == "[") {
                // "[" starts either a weighted choice "[p1:v1|p2:v2]" or a range "[from,to]", told
                // apart by the token after the first expression; anything else falls through to
                // the throw below.
                Next();
                var left = LogicExpr();
                if (currentToken.Value == ":") {
                    Next();
                    var right = LogicExpr();
                    var probs = new List<IExpr>();
                    var vals = new List<IExpr>();
                    probs.Add(left);
                    vals.Add(right);
                    while (currentToken.Value == "|") {
                        Next();
                        left = LogicExpr();
                        Expect(":");
                        right = LogicExpr();
                        probs.Add(left);
                        vals.Add(right);
                    }
                    Expect("]");
                    return new Variant {
                        prob = probs.ToArray(),
                        val = vals.ToArray()
                    };
                }
                else if (currentToken.Value == ",") {
                    Next();
                    var right = LogicExpr();
                    Expect("]");
                    return new Range {
                        from = left,
                        to = right
                    };
                }
            }
            else if (currentToken.Value == "{") {
                // Braces group an expression list, so "{a;b}" can stand where a single operand is
                // expected.
                Next();
                var e = ExprList();
                Expect("}");
                return e;
            }
            else if (currentToken.Value == "$") {
                Next();
                return Ident();
            }
            else if (currentToken.Type == "(end)" || 
                currentToken.Value == "}" || currentToken.Value == ";")
            {
                // A missing expression; the terminator stays unread for the caller to consume.
                return new Empty();
            }
            throw new Exception("Unexpected token [type: " + currentToken.Type + "] value = " + currentToken.Value);
        }

        private IExpr Digit()
        {
            var r = new Const();
            // The invariant culture keeps "1.5" valid whatever the system locale, and every
            // literal is read as a float, so "3" gives 3f.
            r.value = float.Parse(currentToken.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            Next();
            return r;
        }

        /// <summary>
        /// Reads a dotted path whose segments may be identifiers or quoted text, e.g. "a.'b c'.d"
        /// gives ["a", "b c", "d"]; a "." not followed by a text token throws.
        /// </summary>
        private Ident Ident()
        {
            var p = new List<string>();
            p.Add(Text(currentToken.Value));
            Next();
            while (currentToken.Value == ".") {
                Next();
                if (currentToken.Type != "(tx)") throw new Exception("Unexpected token " + currentToken.Value);
                p.Add(Text(currentToken.Value));
                Next();
            }
            return new Ident {
                props = p.ToArray()
            };
        }

        /// <summary>
        /// Strips one pair of surrounding apostrophes and passes any other value through unchanged.
        /// </summary>
        private string Text(string value)
        {
            if (value.StartsWith("'") && value.EndsWith("'")) {
                return value.Substring(1, value.Length - 2);
            }
            return value;
        }

        /// <summary>
        /// Consumes the token only when its value matches, and otherwise throws, naming both the
        /// value found and the value expected.
        /// </summary>
        private void Expect(string v)
        {
            if (currentToken.Value != v) {
                throw new Exception(string.Format("Unexpected token {0}, expected {1}", currentToken.Value, v));
            }
            Next();
        }

        /// <summary>
        /// Performs the same check against the token's type instead of its value.
        /// </summary>
        private void ExpectType(string v)
        {
            if (currentToken.Type != v) {
                throw new Exception(string.Format("Unexpected token {0} [v = '{1}'], expected of type {2}",
                    currentToken.Type, currentToken.Value, v));
            }
            Next();
        }
    }
}
