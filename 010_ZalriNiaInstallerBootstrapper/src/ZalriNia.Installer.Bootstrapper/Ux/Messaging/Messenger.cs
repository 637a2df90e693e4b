using System;
using System.Collections.Generic;

namespace ZalriNia.Installer.Bootstrapper.Ux.Messaging
{
    public static class Messenger
    {
        static readonly ZalriNia.Logger.ILoggerEx
            Log = Logger.LogManager.GetLogger("Messenger");
           
        /// <summary>
        /// There is no locking, so registering and transmitting are expected on one thread.
        /// </summary>
        static readonly 
            Dictionary<Type, List<ListenerBase>> _listeners
            = new Dictionary<Type, List<ListenerBase>>();

        // Register a handler to a message type, typically in a View/Window constructor
        public static void RegisterListener<TMessage>(Action<TMessage> onmessage)
        {
            Log.Info("Registering listener for message [{0}]", typeof(TMessage).Name);
            var messageType = typeof(TMessage);
            if (!_listeners.ContainsKey(messageType))
            {
                _listeners[messageType] = new List<ListenerBase>();
            }
            // Duplicates are not checked, so registering a handler twice runs it twice; there is
            // no way to unregister.
            _listeners[messageType].Add(new Listener<TMessage>(onmessage));
            Log.Info("Registering listener for message [{0}] ... done", typeof(TMessage).Name);
        }
        // Transmit a message to all registered listeners for that message type
        public static void Transmit<TMessage>(TMessage message)
        {
            Log.Info("Transimitting message [{0}]", typeof(TMessage).Name);
            // Lookup uses the exact generic type, so listeners registered for a derived or base
            // type are not reached.
            var messageType = typeof(TMessage);
            if (!_listeners.ContainsKey(messageType))
            {
                Log.Info("No listeners found for message [{0}]", typeof(TMessage).Name);
                return;
            }

            var listeners = _listeners[messageType];
            Log.Info("Listeners found for message [{0}][{1}]", typeof(TMessage).Name, listeners.Count);
            // Listeners run in registration order; an exception from one stops the rest and
            // reaches the caller.
            listeners.ForEach(x => x.Execute(message));
            Log.Info("Transimitting message [{0}] ... done", typeof(TMessage).Name);
        }
    }

    // Polymorphic base class for a message of type TMessage
    internal abstract class ListenerBase
    {
        public abstract void Execute(Object message);
    }

    // Generic Listener class to encapsulate an Action<TMessage> method to execute on receipt of a message
    internal class Listener<T> : ListenerBase
    {
        private readonly Action<T> _action;
        public Listener(Action<T> action)
        {
            _action = action;
        }
        public override void Execute(object message)
        {
            // The cast holds because each list only holds listeners for its key type.
            _action((T)message);
        }
    }
}
