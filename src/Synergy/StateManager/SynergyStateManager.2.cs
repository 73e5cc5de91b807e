/*
 * Keeps the process-wide registry behind the state system: published state holders by type,
 * subscriptions that attach callbacks to state fields, and actions waiting for holders not yet
 * published. Holders arrive through AddToSingletons and leave through RemoveFromSingletons; each
 * change fires pending waiters for that type and notifies fields that recorded interest in it
 * while computing. Subscribers are tracked by an arbitrary key object, so ClearAllSubscriptions
 * can undo everything they set up in one call. CallbackAsOne batches field callbacks so each
 * distinct one runs once after a group of changes. Reflection helpers discover holder types and
 * their state fields and cache the results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Threading.Tasks;
using UnityEngine;

namespace Synergy.StateManager
{
    public delegate void StateChangeCallback();
    public static class SynergyStateManager
    {
        /// <summary>
        /// Per holder type, the callback of each field that looked that type up while recording. It
        /// is filled by RecordSingletonInterest and fired by NotifySingletonWatchers.
        /// </summary>
        private static readonly Dictionary<Type, Dictionary<StateFieldBase, StateChangeCallback>> _singletonTypesToWatchers = new();
        /// <summary>
        /// Reverse index of the map above, letting ClearSingletonInterest remove a field from every
        /// type it watched.
        /// </summary>
        private static readonly Dictionary<StateFieldBase, List<Type>> _watchersToTypes = new();

        private static List<Type> _stateHolderTypes = null;
        /// <summary>
        /// Per subscriber key, the callback/field pairs it attached, so the callbacks can later be
        /// detached from each field.
        /// </summary>
        private static readonly Dictionary<object, List<Tuple<StateChangeCallback, StateFieldBase>>> _subscribers = new();
        /// <summary>
        /// A holder is stored under its concrete type and under each ancestor reached by the
        /// registration walk.
        /// </summary>
        private static readonly Dictionary<Type, StateHolderBase> _singletons = new();

        /// <summary>
        /// Combined pending action per holder type, removed and invoked once when that type is
        /// registered.
        /// </summary>
        private static readonly Dictionary<Type, Action> _waitingForStateHolder = new();
        /// <summary>
        /// Per subscriber key, the type/action pairs added to the map above, so
        /// ClearAllSubscriptions can take them back out.
        /// </summary>
        private static readonly Dictionary<object, List<Tuple<Type, Action>>> _singletonWaiters = new();
        /// <summary>
        /// One token source per subscriber key, shared by all its GetSingletonAsync calls and
        /// cancelled by ClearAllSubscriptions.
        /// </summary>
        private static readonly Dictionary<object, System.Threading.CancellationTokenSource> _asyncWaiters = new();
        private static readonly Dictionary<Type, List<FieldInfo>> _stateFieldCache = new();

        // these are for logging
        public static readonly Dictionary<string, Dictionary<string, StateFieldBase>> SingletonFieldDictionary = new();

        #region FieldInterface
        internal static void AddToSingletons(StateHolderBase stateHolderBase)
        {
            RecursiveRegisterSingleton(stateHolderBase.GetType(), stateHolderBase);
        }

        private static void RecursiveRegisterSingleton(Type singletonType, StateHolderBase stateHolderBase)
        {
            // Walks from the concrete type up its base chain. For B : A : StateHolderBase it adds
            // B, A and StateHolderBase, then stops at Object. For a type whose base is a generic
            // class deriving directly from StateHolderBase, only the type itself is added. A key
            // already present logs and ends the walk, leaving the levels added so far in place.
            while (true)
            {
                if (_singletons.ContainsKey(singletonType))
                {
                    Debug.LogError("Double registration of singleton stateholder " + singletonType);
                    return;
                }
                _singletons.Add(singletonType, stateHolderBase);
                SingletonFieldDictionary.Add(singletonType.Name, stateHolderBase.GetFieldDict());
                // The type is in _singletons before its waiters run, so they can look it up. The
                // combined action is removed first, so it fires only once.
                if (_waitingForStateHolder.Remove(singletonType, out var callback))
                {
                    callback?.Invoke();
                }
                NotifySingletonWatchers(singletonType);
                // recursive for subclasses
                Type baseType = singletonType.BaseType;
                if ((baseType.IsGenericType && baseType.BaseType == typeof(StateHolderBase)) ||
                    baseType == typeof(System.Object)
                )
                {
                    // we're not going to store stateholders of generic types. There will be at most one level of subclassing involved and none of the holders implement leaf states, so the generic parent can never collide. We can also reject the base object
                    break;
                }
                singletonType = baseType;
            }
        }

        internal static void RemoveFromSingletons(StateHolderBase stateHolderBase)
        {
            // The entry for the concrete type is removed, then ancestor entries that map to this
            // holder. A mismatched holder is logged but its entry is still removed.
            Type type = stateHolderBase.GetType();
            if (_singletons.TryGetValue(type, out var prevHolder))
            {
                if (prevHolder != stateHolderBase)
                {
                    Debug.LogError("Attempt to remove mismatched singleton stateholder " + type);
                }
                _singletons.Remove(type);
                SingletonFieldDictionary.Remove(type.Name);
            }
            // Watchers are notified for the concrete type even when no entry was found.
            NotifySingletonWatchers(type);
            // Ancestors registered during the same walk as the concrete type.
            Type baseType = type.BaseType;
            while (baseType != null &&
                   !(baseType.IsGenericType && baseType.BaseType == typeof(StateHolderBase)) &&
                   baseType != typeof(System.Object))
            {
                if (_singletons.TryGetValue(baseType, out var ancestorHolder) && ancestorHolder == stateHolderBase)
                {
                    _singletons.Remove(baseType);
                    SingletonFieldDictionary.Remove(baseType.Name);
                    NotifySingletonWatchers(baseType);
                }
                baseType = baseType.BaseType;
            }
        }

        public static void Subscribe<SubscriberType>(SubscriberType subscriber, StateChangeCallback callback, params StateFieldBase[] stateFields)
        {
            List<Tuple<StateChangeCallback, StateFieldBase>> myFields = null;
            if (!_subscribers.TryGetValue(subscriber, out myFields))
            {
                myFields = new List<Tuple<StateChangeCallback, StateFieldBase>>();
                _subscribers.Add(subscriber, myFields);
            }


            //ensure fields are all valid
            for (int i = 0; i < stateFields.Length; ++i)
            {
                StateFieldBase field = stateFields[i];

                // An invalid field ends the whole call: fields earlier in the list stay attached
                // and the callback is not called.
                if (!field.Valid)
                {
                    Debug.LogError("Trying to subscribe to invalid field " + i + " of type " + field.GetType());
                    return;
                }

                var subscriptionTuple = new Tuple<StateChangeCallback, StateFieldBase>(callback, field);
                // Tuple and delegate equality compare by value, so subscribing the same callback
                // to the same field again attaches nothing new.
                if (!myFields.Contains(subscriptionTuple))
                {
                    field.Callbacks += callback;
                    myFields.Add(subscriptionTuple);
                }
            }

            // Each Subscribe that gets this far gives the callback one initial call, even with no
            // fields. The call runs now or is deferred by CallbackAsOne.
            CallOrDefer(callback);
        }

        public static void Unsubscribe<SubscriberType>(SubscriberType subscriber, StateChangeCallback callback)
        {
            if (_subscribers.TryGetValue(subscriber, out var tuples))
            {
                // Iterates over a copy because matching pairs are removed from the list during the
                // loop. The subscriber's entry is dropped once no pairs remain.
                foreach (var tuple in new List<Tuple<StateChangeCallback, StateFieldBase>>(tuples))
                {
                    if (tuple.Item1 == callback)
                    {
                        tuple.Item2.Callbacks -= callback;
                        tuples.Remove(tuple);
                    }
                }
                if (tuples.Count == 0)
                    _subscribers.Remove(subscriber);
            }
        }

        public static void ClearAllSubscriptions<SubscriberType>(SubscriberType subscriber)
        {
            if (_subscribers.TryGetValue(subscriber, out var tuples))
            {
                foreach (var tuple in tuples)
                {
                    tuple.Item2.Callbacks -= tuple.Item1;
                }
            }
            _subscribers.Remove(subscriber);

            if (_singletonWaiters.TryGetValue(subscriber, out var waiters))
            {
                foreach (Tuple<Type, Action> waiter in waiters)
                {
                    if (_waitingForStateHolder.TryGetValue(waiter.Item1, out var curWaiter))
                    {
                        // Delegate removal builds a new delegate, so the result has to be written
                        // back, or the key deleted when nothing is left.
                        curWaiter -= waiter.Item2;
                        if (curWaiter == null)
                            _waitingForStateHolder.Remove(waiter.Item1);
                        else
                            _waitingForStateHolder[waiter.Item1] = curWaiter;
                    }
                }
                _singletonWaiters.Remove(subscriber);
            }

            if (_asyncWaiters.Remove(subscriber, out var source))
            {
                // Cancelling makes each pending GetSingletonAsync task of this subscriber end as
                // cancelled.
                source.Cancel();
            }
        }

        /// <summary>
        /// Nesting depth of CallbackAsOne; while it is above zero, CallOrDefer queues instead of
        /// calling.
        /// </summary>
        private static int _blockCallbacks = 0;
        /// <summary>
        /// A set, so a callback triggered by several changes in one batch runs once. Delegates with
        /// the same target and method count as equal.
        /// </summary>
        private static readonly HashSet<StateChangeCallback> _deferredCallbacks = new();

        /// <summary>
        /// Runs action with callbacks deferred. Nested calls only raise the depth, and deferred
        /// callbacks run when the outermost call finishes. An exception from action is logged, not
        /// rethrown, and the deferred callbacks still run. For example, two field changes inside
        /// action that both queue the same ReEvaluate delegate through CallOrDefer produce one
        /// call.
        /// </summary>
        public static void CallbackAsOne(Action action)
        {
            ++_blockCallbacks;
            try
            {
                action?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                --_blockCallbacks;
                if (_blockCallbacks == 0)
                {
                    // The set is copied and cleared before the calls, so callbacks can queue or
                    // run new callbacks without disturbing this loop.
                    var deferredCopy = new List<StateChangeCallback>(_deferredCallbacks);
                    _deferredCallbacks.Clear();
                    foreach (var d in deferredCopy)
                        d?.Invoke();
                }
            }
        }

        internal static void CallOrDefer(StateChangeCallback callbacks)
        {
            if (_blockCallbacks == 0)
            {
                callbacks?.Invoke();
            }
            else
            {
                _deferredCallbacks.Add(callbacks);
            }
        }
        #endregion

        /// <summary>
        /// Cache of GetAllSubclassesOf results, keyed by base type.
        /// </summary>
        private static Dictionary<Type, List<Type>> _subclassDict = new();

        internal static List<Type> FindAllStateHolders()
        {
            // Built once, so assemblies loaded later are not scanned. Abstract and generic types
            // are never in the list.
            if (_stateHolderTypes == null)
            {
                _stateHolderTypes = GetAllSubclassesOf(typeof(StateHolderBase));
                foreach (var type in _stateHolderTypes)
                {
                    // For a type deriving directly from a FuncStateHolder<> construction, its
                    // static constructor is run and the base's public static Instance field is
                    // read, so that instance exists once discovery has run.
                    if ((type.BaseType?.IsGenericType ?? false) && type.BaseType.GetGenericTypeDefinition() == typeof(FuncStateHolder<>))
                    {
                        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                        var instanceField = type.BaseType.GetField("Instance", BindingFlags.Public | BindingFlags.Static);
                        if (instanceField != null)
                            instanceField.GetValue(null); // force construction
                    }
                }
            }

            return _stateHolderTypes;
        }

        private static List<Type> GetAllSubclassesOf(Type baseType)
        {
            // Look for results in the cache
            if (!_subclassDict.TryGetValue(baseType, out var subclasses))
            {
                subclasses = new List<Type>();
                // The list is cached before it is filled, so an interface base type also caches
                // its empty result.
                _subclassDict[baseType] = subclasses;

                //ignore any interface
                if (baseType.IsClass == false)
                {
                    return subclasses;
                }

                //Loop through all assemblies GetLoadableTypes
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    foreach (var type in GetLoadableTypes(assembly))
                    {
                        if (null != type)
                            if (type.IsClass && !type.IsAbstract && !type.IsGenericType && type.IsSubclassOf(baseType))
                            {
                                subclasses.Add(type);
                            }
                    }
                }
            }

            return subclasses;
        }

        internal static List<FieldInfo> GetStateFields(Type holderType)
        {
            if (!_stateFieldCache.TryGetValue(holderType, out var result))
            {
                result = new List<FieldInfo>();
                _stateFieldCache[holderType] = result;
                Type stateFieldBaseType = typeof(StateFieldBase);
                // Only fields with a generic declared type derived from StateFieldBase are kept,
                // unlike StateHolderBase.GetFieldDict, which also keeps non-generic ones.
                foreach (var field in holderType.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy))
                {
                    if (field.FieldType.IsGenericType && field.FieldType.IsSubclassOf(stateFieldBaseType))
                    {
                        result.Add(field);
                    }
                }
            }
            return result;
        }

        public static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types that failed to load appear as null in this array, which is why
                // GetAllSubclassesOf checks for null.
                return e.Types;
            }
        }

        public static StateHolderBase GetSingleton(Type type, bool silent = false)
        {
            // Interest is recorded before the lookup, so a field computing now is notified when
            // this type is later registered or removed, even if the type is missing now.
            RecordSingletonInterest(type);
            if (!_singletons.TryGetValue(type, out var result))
            {
                if (!silent)
                    Debug.LogError("No Singleton of type " + type.FullName + " registered");
                return null;
            }

            return result;
        }

        public static T GetSingleton<T>(bool silent = false)
            where T : StateHolderBase
        {
            RecordSingletonInterest(typeof(T));
            if (!_singletons.TryGetValue(typeof(T), out var result))
            {
                if (!silent)
                    Debug.LogError("No Singleton of type " + typeof(T).FullName + " registered");
                return null;
            }

            return result as T;
        }

        /// <summary>
        /// The lookup of GetSingleton&lt;T&gt;() for a caller that names itself, as it does for
        /// GetSingletonAsync.
        /// </summary>
        public static T GetSingleton<T>(System.Object subscriber)
            where T : StateHolderBase
        {
            return GetSingleton<T>();
        }

        private static void NotifySingletonWatchers(Type type)
        {
            // Callbacks are combined first and invoked after the loop, so a callback that records
            // new interest does not change the dictionary during enumeration. They run directly,
            // not through CallOrDefer.
            StateChangeCallback result = null;
            if (_singletonTypesToWatchers.TryGetValue(type, out var watchers))
            {
                foreach (var callback in watchers.Values)
                {
                    result += callback;
                }
            }
            result?.Invoke();
        }

        public static void RecordSingletonInterest(Type type)
        {
            // Interest is recorded only while StateFieldBase has a callback being recorded. The
            // current field then maps to that callback, replacing any earlier one it had for this
            // type.
            if (StateFieldBase._currentlyRecordingCallback == null)
            {
                // not recording
                return;
            }

            if (!_singletonTypesToWatchers.TryGetValue(type, out var watcherDict))
            {
                watcherDict = new Dictionary<StateFieldBase, StateChangeCallback>();
                _singletonTypesToWatchers[type] = watcherDict;
            }
            watcherDict[StateFieldBase._currentlyRecordingField] = StateFieldBase._currentlyRecordingCallback;
            if (!_watchersToTypes.TryGetValue(StateFieldBase._currentlyRecordingField, out var types))
            {
                types = new List<Type>();
                _watchersToTypes[StateFieldBase._currentlyRecordingField] = types;
            }
            if (!types.Contains(type))
            {
                types.Add(type);
            }
        }

        internal static void ClearSingletonInterest(StateFieldBase field)
        {
            // Uses the reverse index to remove the field from every type it watched.
            if (_watchersToTypes.TryGetValue(field, out var types))
            {
                foreach (var type in types)
                {
                    if (_singletonTypesToWatchers.TryGetValue(type, out var watcherDict))
                    {
                        watcherDict.Remove(field);
                    }
                }
                _watchersToTypes.Remove(field);
            }
        }

        public static StateHolderBase GetStateHolderBaseSingleton(Type type)
        {
            // Plain lookup: no interest is recorded and nothing is logged when the type is absent.
            if (!_singletons.TryGetValue(type, out var result))
            {
                return null;
            }
            return result;
        }

        public static async Task<T> GetSingletonAsync<T>(System.Object subscriber)
        where T : StateHolderBase
        {
            // One token source per subscriber is reused across calls, so cancelling it ends all of
            // that subscriber's waits.
            if (!_asyncWaiters.TryGetValue(subscriber, out var source))
            {
                source = new System.Threading.CancellationTokenSource();
                _asyncWaiters.Add(subscriber, source);
            }

            var cancellationToken = source.Token;
            if (_singletons.TryGetValue(typeof(T), out var result))
            {
                return result as T;
            }

            var completion = new TaskCompletionSource<T>();

            _ = cancellationToken.Register(() =>
            {
                completion.TrySetCanceled();
            });

            // The waiter is filed under the completion object as its key. ClearAllSubscriptions on
            // the subscriber ends this wait through the token, after which the later TrySetResult
            // has no effect.
            WaitForSingleton<T>(completion, () =>
            {
                // Registration adds the type to _singletons before running waiters, so this
                // indexer finds the holder.
                completion.TrySetResult(_singletons[typeof(T)] as T);
            });

            return await completion.Task;
        }

        public static void WaitForSingleton<T>(System.Object subscriber, System.Action callback) where T : StateHolderBase
        {
            WaitForSingleton(typeof(T), subscriber, callback);
        }

        public static void WaitForSingleton(Type type, System.Object subscriber, System.Action callback)
        {
            // A holder already present gets the callback at once. Otherwise the callback is
            // appended to the type's pending action and recorded for the subscriber; registering
            // the same callback twice makes it run twice.
            if (_singletons.ContainsKey(type))
            {
                callback?.Invoke();
            }
            else
            {
                if (!_waitingForStateHolder.TryGetValue(type, out var waitingAction))
                    waitingAction = null;
                waitingAction += callback;
                _waitingForStateHolder[type] = waitingAction;
                if (!_singletonWaiters.TryGetValue(subscriber, out var waiters))
                {
                    waiters = new List<Tuple<Type, Action>>();
                    _singletonWaiters.Add(subscriber, waiters);
                }
                waiters.Add(new Tuple<Type, Action>(type, callback));
            }
        }
    }
}
