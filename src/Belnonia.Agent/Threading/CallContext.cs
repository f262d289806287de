using System.Collections.Concurrent;
using System.Threading;

namespace Belnonia.Agent.Threading
{
    /// <summary>
    /// Each name maps to one AsyncLocal, so a value set here flows into tasks and continuations
    /// started afterwards, and a value set inside a child flow does not flow back to its caller.
    /// </summary>
    public static class CallContext
    {
        /// <summary>
        /// Entries are only ever added, so freeing a slot stores null but keeps the name in the
        /// dictionary; a null name makes the dictionary throw.
        /// </summary>
        static readonly ConcurrentDictionary<string, AsyncLocal<object>> State = new ConcurrentDictionary<string, AsyncLocal<object>>();

        /// <summary>
        /// Stores a given object and associates it with the specified name.
        /// </summary>
        /// <param name="name">The name with which to associate the new item in the call context.</param>
        /// <param name="data">The object to store in the call context.</param>
        public static void SetData(string name, object data) =>
            State.GetOrAdd(name, _ => new AsyncLocal<object>()).Value = data;

        /// <summary>
        /// Retrieves an object with the specified name from the <see cref="CallContext"/>.
        /// </summary>
        /// <param name="name">The name of the item in the call context.</param>
        /// <returns>The object in the call context associated with the specified name.</returns>
        public static object GetData(string name) =>
            State.TryGetValue(name, out AsyncLocal<object> data) ? data.Value : null;

        /// <summary>
        /// Frees the named data slot in the current call context; other flows keep their data.
        /// </summary>
        /// <param name="name">The name of the data slot to be freed.</param>
        public static void FreeNamedDataSlot(string name) =>
            SetData(name, null);

    }

    /// <summary>
    /// The static state is per closed generic type, so CallContext&lt;int&gt; and
    /// CallContext&lt;string&gt; keep separate slots under the same name, apart from the
    /// non-generic class.
    /// </summary>
    public static class CallContext<T>
    {
        static readonly ConcurrentDictionary<string, AsyncLocal<T>> State = new ConcurrentDictionary<string, AsyncLocal<T>>();

        /// <summary>
        /// Stores a given generic object and associates it with the specified name.
        /// </summary>
        /// <param name="name">The name with which to associate the new item in the call context.</param>
        /// <param name="data">The object to store in the call context.</param>
        public static void SetData(string name, T data)
        {
            // Null or empty names are ignored here, and GetData returns default for them, instead
            // of throwing.
            if (!string.IsNullOrEmpty(name))
            {
                State.GetOrAdd(name, _ => new AsyncLocal<T>()).Value = data;
            }
        }

        /// <summary>
        /// Retrieves an object with the specified name from the <see cref="CallContext"/>.
        /// </summary>
        /// <param name="name">The name of the item in the call context.</param>
        /// <returns>The object in the call context associated with the specified name.</returns>
        public static T GetData(string name) =>
            !string.IsNullOrEmpty(name) && State.TryGetValue(name, out AsyncLocal<T> data) && data != null ? data.Value : default;

        /// <summary>
        /// Frees the named data slot in the current call context; other flows keep their data.
        /// </summary>
        /// <param name="name">The name of the data slot to be freed.</param>
        public static void FreeNamedDataSlot(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                // Freeing stores default(T), so for value types a freed slot reads the same as one
                // set to that default.
                SetData(name, default);
            }
        }
    }
}
