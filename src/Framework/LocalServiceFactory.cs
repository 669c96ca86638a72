/*
 * Casts an implementation object to T and throws InvalidCastException if it isn't one.
 */
namespace ALNOVIK.Framework.ServiceModel
{
    public static class LocalServiceFactory
    {
        public static T CreateService<T>(object implementation)
        {
            return (T)implementation;
        }
    }
}
