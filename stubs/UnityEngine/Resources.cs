// Stand-in for the Unity engine: Resources. There are no asset files: built-in resources are blank
// placeholders and FindObjectsOfTypeAll answers from every live object, active or not.
using System;

namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var placeholder = (T)Activator.CreateInstance(typeof(T), true);
            placeholder.name = path;
            return placeholder;
        }
    }
}
