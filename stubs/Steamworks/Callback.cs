// Stand-in for Steamworks.NET's Callback<T> (the Steam client is not shipped; see README).
using System;
using System.Collections.Generic;

namespace Steamworks
{
    // A handler of one kind of Steam notification; SteamAPI.RunCallbacks calls it on the game's thread.
    public sealed class Callback<T> : IDisposable where T : struct
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> registered = new List<Callback<T>>();

        private readonly DispatchDelegate func;

        private Callback(DispatchDelegate func)
        {
            this.func = func;
            registered.Add(this);
        }

        public static Callback<T> Create(DispatchDelegate func)
        {
            return new Callback<T>(func);
        }

        public void Dispose()
        {
            registered.Remove(this);
        }

        internal static void Dispatch(T param)
        {
            foreach (Callback<T> callback in registered.ToArray())
            {
                callback.func(param);
            }
        }
    }

    // Notifications waiting for the next SteamAPI.RunCallbacks, in the order they happened
    internal static class CallbackQueue
    {
        private static readonly Queue<Action> pending = new Queue<Action>();

        public static void Post<T>(T param) where T : struct
        {
            pending.Enqueue(() => Callback<T>.Dispatch(param));
        }

        public static void RunAll()
        {
            int count = pending.Count;
            for (int i = 0; i < count; ++i)
            {
                pending.Dequeue()();
            }
        }
    }
}
