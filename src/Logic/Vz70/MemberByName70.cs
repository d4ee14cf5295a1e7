/*
 * Finds a field or a readable, non-indexed property by name anywhere in a type's inheritance
 * chain, including private members of base classes, and reads its declared type or value through
 * the returned MemberInfo.
 */
using System;
using System.Reflection;

namespace ZaltaVel.Logic.Vz70
{
    public static class MemberByName70
    {
        private const BindingFlags Flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        public static MemberInfo FieldOrProperty(Type type, string name)
        {
            if (type == null || string.IsNullOrEmpty(name)) return null;
            // Each level is searched with DeclaredOnly, so the most derived declaration wins while
            // base privates are still reached; within a level a field is preferred over a
            // property.
            for (Type t = type; t != null; t = t.BaseType)
            {
                var f = t.GetField(name, Flags);
                if (f != null) return f;
                var p = t.GetProperty(name, Flags);
                if (p != null && p.GetIndexParameters().Length == 0 && p.GetGetMethod(true) != null) return p;
            }
            return null;
        }
        public static Type TypeOf(MemberInfo m)
        {
            switch (m)
            {
                case FieldInfo f: return f.FieldType;
                case PropertyInfo p: return p.PropertyType;
                default: return null;
            }
        }
        public static object Read(MemberInfo m, object instance)
        {
            switch (m)
            {
                // The instance may be null for static members.
                case FieldInfo f: return f.GetValue(instance);
                case PropertyInfo p: return p.GetValue(instance, null);
                default: return null;
            }
        }
    }
}
