// Stands in for UI Toolkit's value-change events (UnityEngine.UIElements): INotifyValueChanged<T>,
// RegisterValueChangedCallback/UnregisterValueChangedCallback, ChangeEvent<T> and EventCallback<T>.
// A change raised while a callback runs is queued and delivered after it returns, and an exception
// in a callback is logged, as Unity's event dispatcher does.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
    }

    public class ChangeEvent<T>
    {
        internal ChangeEvent(T p_previous, T p_new)
        {
            previousValue = p_previous;
            newValue = p_new;
        }

        public T previousValue { get; }
        public T newValue { get; }
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is VisualElement l_element) || callback == null || l_element.changeCallbacks.Contains(callback))
                return false;
            l_element.changeCallbacks.Add(callback);
            return true;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            return control is VisualElement l_element && l_element.changeCallbacks.Remove(callback);
        }
    }

    internal static class ChangeEventQueue
    {
        static readonly Queue<Action> s_pending = new Queue<Action>();
        static bool s_dispatching;

        internal static void Send<T>(VisualElement p_target, ChangeEvent<T> p_event)
        {
            s_pending.Enqueue(() => Deliver(p_target, p_event));
            if (s_dispatching)
                return;
            s_dispatching = true;
            try
            {
                while (s_pending.Count > 0)
                    s_pending.Dequeue()();
            }
            finally
            {
                s_dispatching = false;
            }
        }

        static void Deliver<T>(VisualElement p_target, ChangeEvent<T> p_event)
        {
            // Only the target's own callbacks run here, whereas in Unity a ChangeEvent also
            // trickles down and bubbles up, so callbacks on the target's ancestors receive it too.
            foreach (var l_callback in p_target.changeCallbacks.ToArray())
            {
                if (!(l_callback is EventCallback<ChangeEvent<T>> l_typed))
                    continue;
                try
                {
                    l_typed(p_event);
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
            }
        }
    }
}
