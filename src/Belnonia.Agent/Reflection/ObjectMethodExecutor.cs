using System.Reflection;

namespace Belnonia.Agent.Reflection
{
    /// <summary>
    /// Invokes a method found by reflection on a target object.
    /// </summary>
    public class ObjectMethodExecutor
    {
        private readonly MethodInfo _methodInfo;

        private ObjectMethodExecutor(MethodInfo methodInfo)
        {
            _methodInfo = methodInfo;
        }

        /// <summary>
        /// Creates an executor for <paramref name="methodInfo"/> declared on or inherited by <paramref name="targetTypeInfo"/>.
        /// </summary>
        public static ObjectMethodExecutor Create(MethodInfo methodInfo, TypeInfo targetTypeInfo)
        {
            return new ObjectMethodExecutor(methodInfo);
        }

        /// <summary>
        /// Invokes the method on <paramref name="target"/> with <paramref name="args"/> and returns its result.
        /// </summary>
        public object Execute(object target, params object[] args)
        {
            return _methodInfo.Invoke(target, args);
        }
    }
}
