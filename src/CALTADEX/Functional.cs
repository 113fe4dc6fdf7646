using System;

namespace CALTADEX
{
    /// <summary>
    /// Expression-style helpers called as extensions (x.let(...)); fp in CALTADEX.f holds the
    /// plain static forms.
    /// </summary>
    public static class Functional
    {
        /// <summary>
        /// Skips fn when a is null.
        /// </summary>
        public static void let<A>(this A a, Action<A> fn)
        {
            if (a != null) fn(a);
        }

        /// <summary>
        /// Always calls fn, also with a null a.
        /// </summary>
        public static R let<A, R>(this A a, Func<A, R> fn)
        {
            return fn(a);
        }

        public static R let<A, B, C, R>(this A a, B b, C c, Func<A, B, C, R> fn)
        {
            return fn(a, b, c);
        }

        public static void @try(Action fn, Action<Exception> @catch)
        {
            try { fn(); }
            catch (Exception e) { @catch(e); }
        }
    }
}
