/*
 * Two groups of stateless helpers. fp gives expression-style binding, branching, null checks and
 * exception capture by calling the delegates it is handed. parse wraps the framework TryParse
 * methods so that a failed parse either goes to an optional callback or gives a default value, and
 * never throws.
 */
using System;

namespace CALTADEX.f
{
    /// <summary>
    /// Expression-style helpers. Each one just calls the delegates it is given and adds no
    /// behaviour of its own.
    /// </summary>
    static class fp
    {
        /// <summary>
        /// The overloads of let differ only in how many values they bind. The Action forms return
        /// nothing; the Func forms return whatever fn returns.
        /// </summary>
        public static void let<A>(A a, Action<A> fn)
        {
            fn(a);
        }

        public static void let<A, B>(A a, B b, Action<A, B> fn)
        {
            fn(a, b);
        }

        public static void let<A, B, C>(A a, B b, C c, Action<A, B, C> fn)
        {
            fn(a, b, c);
        }

        public static void let<A, B, C, D>(A a, B b, C c, D d, Action<A, B, C, D> fn)
        {
            fn(a, b, c, d);
        }

        public static void let<A, B, C, D, E>(A a, B b, C c, D d, E e, Action<A, B, C, D, E> fn)
        {
            fn(a, b, c, d, e);
        }

        /// <summary>
        /// Lets a computed value be named inside an expression. For example, let(3, x =&gt; x * x)
        /// gives 9.
        /// </summary>
        public static R let<A, R>(A a, Func<A, R> fn)
        {
            return fn(a);
        }

        public static R let<A, B, R>(A a, B b, Func<A, B, R> fn)
        {
            return fn(a, b);
        }

        public static R let<A, B, C, R>(A a, B b, C c, Func<A, B, C, R> fn)
        {
            return fn(a, b, c);
        }

        public static R let<A, B, C, D, R>(A a, B b, C c, D d, Func<A, B, C, D, R> fn)
        {
            return fn(a, b, c, d);
        }

        public static R let<A, B, C, D, E, R>(A a, B b, C c, D d, E e, Func<A, B, C, D, E, R> fn)
        {
            return fn(a, b, c, d, e);
        }



        /// <summary>
        /// Exactly one branch runs, so el must be non-null whenever a is false.
        /// </summary>
        public static void when(bool a, Action fn, Action el)
        {
            if (a) fn(); else el();
        }

        public static R when<R>(bool a, Func<R> fn, Func<R> el)
        {
            return a ? fn() : el();
        }

        /// <summary>
        /// For value types a is never null, so fn is always called.
        /// </summary>
        public static R whenSome<A, R>(A a, Func<A, R> fn, Func<R> none)
        {
            // An empty Nullable<T> compares equal to null here, so none runs for it.
            return a == null ? none() : fn(a);
        }

        public static void whenSome<A>(A a, Action<A> fn, Action none)
        {
            if (a == null) none(); else fn(a);
        }



        /// <summary>
        /// Runs fn and discards its result.
        /// </summary>
        public static void pass<R>(Func<R> fn)
        {
            fn();
        }



        public static void @try(Action fn, Action<Exception> @catch)
        {
            // Only exceptions from fn are caught. An exception thrown by @catch itself propagates
            // to the caller.
            try { fn(); }
            catch (Exception e) { @catch(e); }
        }

        public static R @try<R>(Func<R> fn, Func<Exception, R> @catch)
        {
            try { return fn(); }
            catch (Exception e) { return @catch(e); }
        }

    }



    // Parsing
    internal static class parse
    {
        /// <summary>
        /// When parsing fails and fail is null, nothing is called and the failure is silent.
        /// </summary>
        public static void int32(string s, Action<int> fn, Action<string> fail = null)
        {
            // int.TryParse accepts leading and trailing whitespace and a sign. A value out of
            // range, such as "2147483648", fails and goes to fail.
            if (int.TryParse(s, out var result))
                fn(result);
            else if (fail != null)
                fail(s);
        }


        /// <summary>
        /// This is an extension method, so "12".int32(0) gives 12. A null or empty s gives def.
        /// </summary>
        public static int int32(this string s, int def)
        {
            if (int.TryParse(s, out var result))
                return result;
            return def;
        }


        public static void int64(string s, Action<long> fn, Action<string> fail = null)
        {
            if (long.TryParse(s, out var result))
                fn(result);
            else if (fail != null)
                fail(s);
        }


        public static long int64(string s, long def)
        {
            if (long.TryParse(s, out var result))
                return result;
            return def;
        }


        public static void real32(string s, Action<float> fn, Action<string> fail = null)
        {
            // float.TryParse uses the current culture, so whether "1,5" parses as one and a half
            // depends on the machine's settings.
            if (float.TryParse(s, out var result))
                fn(result);
            else if (fail != null)
                fail(s);
        }


        public static float real32(string s, float def)
        {
            if (float.TryParse(s, out var result))
                return result;
            return def;
        }


        public static void real64(string s, Action<double> fn, Action<string> fail = null)
        {
            if (double.TryParse(s, out var result))
                fn(result);
            else if (fail != null)
                fail(s);
        }


        public static double real64(string s, double def)
        {
            if (double.TryParse(s, out var result))
                return result;
            return def;
        }


        public static void boolean(string s, Action<bool> fn, Action<string> fail = null)
        {
            // bool.TryParse matches "true" and "false" in any case and ignores surrounding
            // whitespace. "1" and "yes" fail.
            if (bool.TryParse(s, out var result))
                fn(result);
            else if (fail != null)
                fail(s);
        }


        public static bool boolean(string s, bool def)
        {
            if (bool.TryParse(s, out var result))
                return result;
            return def;
        }


        /// <summary>
        /// Enum.TryParse also accepts numeric strings, including values that no enum member
        /// defines. Name matching is case-sensitive.
        /// </summary>
        public static T enumeration<T>(string value, T def)
            where T : struct
        {
            // Comma-separated names such as "A, B" are also accepted and combined, which matters
            // for flag enums.
            if (Enum.TryParse<T>(value, out var result))
                return result;
            return def;
        }

    }

}
