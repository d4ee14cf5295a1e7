/*
 * Looks up types and assemblies by name at run time and reads reflected fields and properties
 * through compiled delegates. VgReflect.TypeByName caches every answer, hits and misses alike, in
 * a process-wide dictionary, while AssemblyByLocation scans the loaded assemblies on each call. A
 * FastGet<T> is built once per member through For, which returns null when no typed getter can be
 * made. Get then uses the compiled delegate until it fails with an access or verification error,
 * and after that reads through reflection for good.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using HarmonyLib;

namespace ZaltaVel.Game.Shared
{
    /// <summary>Cross-companion access without a compile-time reference to them.</summary>
    internal static class VgReflect
    {
        /// <summary>
        /// Keyed by the exact full name with ordinal comparison. A cached null records a miss, so a
        /// name first asked for before its assembly is loaded keeps returning null.
        /// </summary>
        private static readonly Dictionary<string, Type> Cache
            = new Dictionary<string, Type>(StringComparer.Ordinal);

        /// <summary>Type by full name: first through <c>Type.GetType</c>, then off every
        ///  non-dynamic loaded assembly. Assemblies that throw are skipped; misses are cached too.</summary>
        internal static Type TypeByName(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) return null;
            // TryGetValue tells a cached null apart from an absent key, so a known miss is
            // answered without searching again.
            if (Cache.TryGetValue(fullName, out Type cached)) return cached;
            Type found = null;
            try
            {
                // Type.GetType given a bare full name searches only the calling assembly and
                // mscorlib, which is why every assembly is scanned when it returns null.
                found = Type.GetType(fullName, throwOnError: false);
                if (found == null)
                    foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        // Dynamic assemblies are skipped before GetType is called on them. The
                        // first non-dynamic assembly holding the name wins, in the order
                        // GetAssemblies returns them.
                        try { if (asm.IsDynamic) continue; found = asm.GetType(fullName, throwOnError: false); }
                        catch (Exception) { found = null; /* broken/unloadable: next */ }
                        if (found != null) break;
                    }
            }
            catch (Exception) { found = null; }   // ReflectionTypeLoadException & friends
            // Stored even when found is null, including after an exception, so a failing name is
            // never searched twice.
            Cache[fullName] = found;
            return found;
        }

        /// <summary>Loaded non-dynamic assembly whose name matches the file name
        ///  (without extension) of the given dll path.</summary>
        internal static Assembly AssemblyByLocation(string dllPath)
        {
            if (string.IsNullOrEmpty(dllPath)) return null;
            string name;
            try { name = System.IO.Path.GetFileNameWithoutExtension(dllPath); }
            catch { return null; }
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                try
                {
                    // Matches only on the simple assembly name, ignoring case, not on where the
                    // assembly was loaded from. For example, a path ending in Foo.Bar.dll matches
                    // a loaded assembly named foo.bar.
                    if (!asm.IsDynamic && string.Equals(asm.GetName().Name, name,
                        StringComparison.OrdinalIgnoreCase)) return asm;
                }
                catch (Exception) { }
            return null;
        }
    }

    /// <summary>One reflected member read through a compiled, typed
    ///  <c>Func&lt;object, T&gt;</c> built from an expression tree, with reflection
    ///  as the fallback.</summary>
    internal sealed class FastGet<T>
    {
        /// <summary>
        /// Exactly one of _prop and _field is set, and that one is the reflection fallback Get
        /// uses.
        /// </summary>
        private readonly PropertyInfo _prop;
        private readonly FieldInfo _field;
        /// <summary>
        /// Not readonly, because Get clears it after the first access or verification failure.
        /// </summary>
        private Func<object, T> _fast;

        private FastGet(PropertyInfo p, FieldInfo f, Func<object, T> fast)
        {
            _prop = p;
            _field = f;
            _fast = fast;
        }

        /// <summary>typeof(T) == object accepts any declared type — the caller accepts the boxing.</summary>
        private static bool TypeFits(Type t)
            => typeof(T) == typeof(object) || t == typeof(T);

        /// <summary>Compiled getter, or null when it cannot be built (indexers, a missing
        ///  getter or declaring type, a type that does not fit).</summary>
        internal static FastGet<T> For(PropertyInfo p)
        {
            try
            {
                // Indexers need arguments and are refused, and TypeFits requires the property type
                // to equal T unless T is object. For example, an int property gives a getter for
                // FastGet<int> or FastGet<object>, but null for FastGet<long>.
                if (p == null || !TypeFits(p.PropertyType) || p.GetIndexParameters().Length != 0) return null;
                MethodInfo get = p.GetGetMethod(nonPublic: true);
                if (get == null) return null;
                var o = System.Linq.Expressions.Expression.Parameter(typeof(object), "o");
                // A static member ignores the parameter o. An instance member casts o to its
                // declaring type, which unboxes when that type is a struct.
                System.Linq.Expressions.Expression body = get.IsStatic
                    ? System.Linq.Expressions.Expression.Property(null, p)
                    : (p.DeclaringType == null ? null
                        : System.Linq.Expressions.Expression.Property(
                            System.Linq.Expressions.Expression.Convert(o, p.DeclaringType), p));
                return body == null ? null : new FastGet<T>(p, null, Compile(body, o));
            }
            catch (Exception) { return null; }
        }

        internal static FastGet<T> For(FieldInfo f)
        {
            try
            {
                // Same rules as the property overload, minus the indexer and getter checks, which
                // do not apply to fields.
                if (f == null || !TypeFits(f.FieldType)) return null;
                var o = System.Linq.Expressions.Expression.Parameter(typeof(object), "o");
                System.Linq.Expressions.Expression body = f.IsStatic
                    ? System.Linq.Expressions.Expression.Field(null, f)
                    : (f.DeclaringType == null ? null
                        : System.Linq.Expressions.Expression.Field(
                            System.Linq.Expressions.Expression.Convert(o, f.DeclaringType), f));
                return body == null ? null : new FastGet<T>(null, f, Compile(body, o));
            }
            catch (Exception) { return null; }
        }

        private static Func<object, T> Compile(System.Linq.Expressions.Expression body,
            System.Linq.Expressions.ParameterExpression o)
        {
            // A Convert is added only when the types differ, which TypeFits allows only when T is
            // object; an int member is then boxed.
            if (body.Type != typeof(T)) body = System.Linq.Expressions.Expression.Convert(body, typeof(T));
            return System.Linq.Expressions.Expression
                .Lambda<Func<object, T>>(body, o).Compile();
        }

        /// <summary>The typed read; once the compiled body fails with an access or
        ///  verification error it is discarded and reflection serves the rest.</summary>
        internal T Get(object instance)
        {
            Func<object, T> fast = _fast;
            if (fast != null)
            {
                // Only these three exception types disable the fast path. Other exceptions
                // propagate to the caller, such as the NullReferenceException raised for a null
                // instance with an instance member.
                try { return fast(instance); }
                catch (System.MemberAccessException) { _fast = null; }           // incl. FieldAccessException
                catch (System.InvalidProgramException) { _fast = null; }
                catch (System.Security.VerificationException) { _fast = null; }
            }
            // Reflection returns the value as object, so it is cast back to T; a value-type member
            // is unboxed here.
            return (T)(_prop != null ? _prop.GetValue(instance, null) : _field.GetValue(instance));
        }
    }
}
