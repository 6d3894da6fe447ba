/*
 * Tells whether a non-null object's runtime type has a public property of the given name.
 */
namespace DramevioLib
{
    public static class Introspection
    {
        public static bool PropertyAvailable(object instance, string propertyName)
        {
            return instance != null && instance.GetType().GetProperty(propertyName) != null;
        }
    }
}
