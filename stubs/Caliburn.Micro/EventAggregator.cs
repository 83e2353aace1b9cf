// Stand-in for Caliburn.Micro 2.x event aggregation: IHandle<T> subscribers held weakly,
// a message handed to every subscriber that handles its type, on the chosen thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Caliburn.Micro
{
    public interface IHandle { }

    public interface IHandle<TMessage> : IHandle
    {
        void Handle(TMessage message);
    }

    public interface IEventAggregator
    {
        bool HandlerExistsFor(Type messageType);
        void Subscribe(object subscriber);
        void Unsubscribe(object subscriber);
        void Publish(object message, Action<System.Action> marshal);
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly List<Handler> _handlers = new List<Handler>();

        public bool HandlerExistsFor(Type messageType)
        {
            lock (_handlers)
                return _handlers.Any(h => h.Handles(messageType) && !h.IsDead);
        }

        public virtual void Subscribe(object subscriber)
        {
            if (subscriber == null)
                throw new ArgumentNullException(nameof(subscriber));
            lock (_handlers)
            {
                if (_handlers.Any(h => h.Matches(subscriber)))
                    return;
                _handlers.Add(new Handler(subscriber));
            }
        }

        public virtual void Unsubscribe(object subscriber)
        {
            if (subscriber == null)
                throw new ArgumentNullException(nameof(subscriber));
            lock (_handlers)
                _handlers.RemoveAll(h => h.Matches(subscriber));
        }

        public virtual void Publish(object message, Action<System.Action> marshal)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));
            if (marshal == null)
                throw new ArgumentNullException(nameof(marshal));

            Handler[] toNotify;
            lock (_handlers)
                toNotify = _handlers.ToArray();

            marshal(() =>
            {
                var messageType = message.GetType();
                var dead = toNotify.Where(h => !h.Handle(messageType, message)).ToList();
                if (dead.Any())
                    lock (_handlers)
                        dead.ForEach(d => _handlers.Remove(d));
            });
        }

        private class Handler
        {
            private readonly WeakReference _reference;
            private readonly Dictionary<Type, MethodInfo> _supportedHandlers = new Dictionary<Type, MethodInfo>();

            public Handler(object handler)
            {
                _reference = new WeakReference(handler);
                var interfaces = handler.GetType().GetInterfaces()
                    .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IHandle<>));
                foreach (var @interface in interfaces)
                {
                    var type = @interface.GetGenericArguments()[0];
                    _supportedHandlers[type] = @interface.GetMethod("Handle");
                }
            }

            public bool IsDead => _reference.Target == null;

            public bool Matches(object instance) => _reference.Target == instance;

            public bool Handles(Type messageType) => _supportedHandlers.Keys.Any(t => t.IsAssignableFrom(messageType));

            public bool Handle(Type messageType, object message)
            {
                var target = _reference.Target;
                if (target == null)
                    return false;
                foreach (var pair in _supportedHandlers)
                {
                    if (pair.Key.IsAssignableFrom(messageType))
                        pair.Value.Invoke(target, new[] { message });
                }
                return true;
            }
        }
    }

    public static class EventAggregatorExtensions
    {
        public static void PublishOnCurrentThread(this IEventAggregator eventAggregator, object message)
        {
            eventAggregator.Publish(message, action => action());
        }

        public static void PublishOnBackgroundThread(this IEventAggregator eventAggregator, object message)
        {
            // StartNew without a scheduler uses TaskScheduler.Current, so publishing from a task
            // on the UI scheduler runs handlers there. Caliburn.Micro passes
            // TaskScheduler.Default.
            eventAggregator.Publish(message, action => Task.Factory.StartNew(action));
        }

        public static void PublishOnUIThread(this IEventAggregator eventAggregator, object message)
        {
            eventAggregator.Publish(message, Execute.OnUIThread);
        }
    }
}
