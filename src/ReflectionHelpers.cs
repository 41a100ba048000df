/*
 * Reads and writes the game's private fields and calls its private methods through Harmony's
 * AccessTools, which also looks through the base types.
 */
using HarmonyLib;

namespace norvirel
{
    public static class ReflectionHelpers
    {
        /// <summary>
        /// The instance field of that name on the instance's type or a base, or default when there
        /// is none.
        /// </summary>
        public static T GetField<T>(object instance, string name)
        {
            var field = AccessTools.Field(instance.GetType(), name);
            return field is null ? default : (T)field.GetValue(instance);
        }

        public static void SetField(object instance, string name, object value)
        {
            AccessTools.Field(instance.GetType(), name).SetValue(instance, value);
        }

        /// <summary>
        /// Calls the method of that name declared by T, whatever its visibility.
        /// </summary>
        public static object CallMethod<T>(object instance, string name, params object[] args)
        {
            return AccessTools.Method(typeof(T), name).Invoke(instance, args);
        }
    }
}
