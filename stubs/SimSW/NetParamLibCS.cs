// Stand-in for the simulator maker's parameter document library (NetParamLibCS), which can't be had.
// A parameter doc holds one server parameter's value and calls its listeners when that value changes:
// on the thread that added the listener where that thread has a synchronization context (a UI thread, where
// the client library delivers changes), else synchronously on the thread that set the value.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace NetParamLibCS
{
    public enum ParameterType
    {
        String,
        Byte,
        READ_WRITE,
        PT_STRING,
        PLIST_VARIABLE_INTEGER,
        PLIST_PARAMETER_DOC_VALUE_INTEGER,
        INT,
        kNumeric
    }

    public abstract class ParameterDoc
    {
        private readonly string name;

        protected ParameterDoc(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            this.name = name;
        }

        public string Name
        {
            get { return name; }
        }

        public override string ToString()
        {
            return GetType().Name + " " + name;
        }
    }

    // The listener list shared by the doc classes; listeners are called outside the lock, in the order added.
    internal sealed class ListenerList
    {
        private sealed class Listener
        {
            public PropertyChangedEventHandler Handler;
            public SynchronizationContext Context;
            public int ThreadId;
        }

        private readonly object sync = new object();
        private readonly List<Listener> listeners = new List<Listener>();

        public void Add(PropertyChangedEventHandler listener)
        {
            if (listener == null)
            {
                throw new ArgumentNullException("listener");
            }
            lock (sync)
            {
                listeners.Add(new Listener { Handler = listener, Context = SynchronizationContext.Current, ThreadId = Environment.CurrentManagedThreadId });
            }
        }

        public void Call(object sender, PropertyChangedEventArgs args)
        {
            Listener[] snapshot;
            lock (sync)
            {
                snapshot = listeners.ToArray();
            }
            foreach (Listener listener in snapshot)
            {
                if (listener.Context != null && listener.ThreadId != Environment.CurrentManagedThreadId)
                {
                    PropertyChangedEventHandler handler = listener.Handler;
                    listener.Context.Post(delegate { handler(sender, args); }, null);
                }
                else
                {
                    listener.Handler(sender, args);
                }
            }
        }
    }

    public class ParameterDocValue<T> : ParameterDoc
    {
        private readonly object sync = new object();
        private readonly ListenerList listeners = new ListenerList();
        private T value;

        public ParameterDocValue(string name, T initialValue) : base(name)
        {
            value = initialValue;
        }

        public T paramValue
        {
            get
            {
                lock (sync)
                {
                    return value;
                }
            }
            set
            {
                T newValue = value;
                ChangeValue(delegate (T old) { return newValue; });
            }
        }

        public void AddValueListener(PropertyChangedEventHandler listener)
        {
            listeners.Add(listener);
        }

        // Computes the new value from the current one under the doc's lock (so a read-modify-write such
        // as a server-side delta is not lost), then calls the listeners if the value changed.
        internal void ChangeValue(Func<T, T> change)
        {
            bool changed;
            lock (sync)
            {
                T newValue = change(value);
                changed = !EqualityComparer<T>.Default.Equals(value, newValue);
                value = newValue;
            }
            if (changed)
            {
                listeners.Call(this, new PropertyChangedEventArgs("paramValue"));
            }
        }
    }

    public class ParameterVariableInteger : ParameterDoc
    {
        private readonly ParameterDocValue<int> doc;

        public ParameterVariableInteger(string name, int initialValue) : base(name)
        {
            doc = new ParameterDocValue<int>(name, initialValue);
        }

        public int paramValue
        {
            get { return doc.paramValue; }
            set { doc.paramValue = value; }
        }

        public void AddValueListener(PropertyChangedEventHandler listener)
        {
            doc.AddValueListener(delegate (object sender, PropertyChangedEventArgs args) { listener(this, args); });
        }
    }

    public class ParameterDocEvent : ParameterDoc
    {
        private readonly ListenerList listeners = new ListenerList();

        public ParameterDocEvent(string name) : base(name)
        {
        }

        public void AddEventListener(PropertyChangedEventHandler listener)
        {
            listeners.Add(listener);
        }

        // Fires the event: calls every listener with this doc as sender, on the calling thread.
        public void Fire()
        {
            listeners.Call(this, new PropertyChangedEventArgs(Name));
        }
    }
}
