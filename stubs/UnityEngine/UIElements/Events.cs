// Stand-in for the Unity engine (UnityEngine.UIElements): callbacks, event types and dispatch with trickle-down and bubble-up, pointer capture, value-change events. Not Unity; plain holder/logic for this program.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum PropagationPhase { None, TrickleDown, AtTarget, DefaultAction, BubbleUp }
    public enum NavigationMoveDirection { None, Left, Up, Right, Down, Next, Previous }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public partial interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract partial class CallbackEventHandler : IEventHandler
    {
        internal sealed class Reg { internal Type type; internal Delegate cb; internal bool trickle; internal Action<EventBase> call; }
        internal List<Reg> regs;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            bool tr = useTrickleDown == TrickleDown.TrickleDown;
            regs ??= new List<Reg>();
            foreach (var r in regs) if (r.type == typeof(TEventType) && r.trickle == tr && Equals(r.cb, callback)) return;
            regs.Add(new Reg { type = typeof(TEventType), cb = callback, trickle = tr, call = e => callback((TEventType)e) });
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            bool tr = useTrickleDown == TrickleDown.TrickleDown;
            regs?.RemoveAll(r => r.type == typeof(TEventType) && r.trickle == tr && Equals(r.cb, callback));
        }

        public void SendEvent(EventBase e)
        {
            e.target ??= this;
            // The event is dispatched at once, whether or not the element is in a panel, so a
            // ChangeEvent from a detached field still runs its callbacks. Unity sends the event
            // through the element's panel and does not dispatch it when there is none.
            EventDispatch.Dispatch(e);
        }
    }

    public abstract partial class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public long timestamp { get; } = ScheduledItem.Now;
        public virtual bool bubbles => true;
        public virtual bool tricklesDown => true;
        internal virtual bool skipDisabled => false;   // input events skip disabled elements
        internal bool ignored;                          // FocusController.IgnoreEvent

        public void StopPropagation() { isPropagationStopped = true; }
        public void StopImmediatePropagation() { isPropagationStopped = isImmediatePropagationStopped = true; }
        public virtual void Dispose() { }
    }

    public abstract partial class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// Every call makes a new event, and Dispose above does nothing, so nothing is pooled here.
        /// Unity hands out events from a pool and takes them back on Dispose.
        /// </summary>
        public static T GetPooled() => new T();
    }

    // ---- pointer and mouse ----

    public partial interface IPointerEvent
    {
        int pointerId { get; }
        Vector3 position { get; }
        Vector3 localPosition { get; }
        int button { get; }
        int pressedButtons { get; }
        int clickCount { get; }
        bool shiftKey { get; }
        bool ctrlKey { get; }
        bool commandKey { get; }
        bool altKey { get; }
    }

    public partial interface IMouseEvent
    {
        Vector2 mousePosition { get; }
        Vector2 localMousePosition { get; }
        int button { get; }
        int pressedButtons { get; }
        int clickCount { get; }
        bool shiftKey { get; }
        bool ctrlKey { get; }
        bool commandKey { get; }
        bool altKey { get; }
    }

    public abstract partial class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; protected set; }
        public Vector3 position { get; protected set; }
        public Vector3 localPosition => currentTarget is VisualElement ve ? (Vector3)ve.WorldToLocal((Vector2)position) : position;
        public int button { get; protected set; }
        public int pressedButtons { get; protected set; }
        public int clickCount { get; protected set; }
        public bool shiftKey { get; protected set; }
        public bool ctrlKey { get; protected set; }
        public bool commandKey { get; protected set; }
        public bool altKey { get; protected set; }
        internal override bool skipDisabled => true;

        internal T Set(Vector2 pos, int btn, int pressed, int clicks, bool shift, bool ctrl, bool alt)
        {
            position = pos; button = btn; pressedButtons = pressed; clickCount = clicks;
            shiftKey = shift; ctrlKey = ctrl; altKey = alt;
            return (T)this;
        }
    }

    public abstract partial class MouseEventBase<T> : EventBase<T>, IMouseEvent where T : MouseEventBase<T>, new()
    {
        public Vector2 mousePosition { get; protected set; }
        public Vector2 localMousePosition => currentTarget is VisualElement ve ? ve.WorldToLocal(mousePosition) : mousePosition;
        public int button { get; protected set; }
        public int pressedButtons { get; protected set; }
        public int clickCount { get; protected set; }
        public bool shiftKey { get; protected set; }
        public bool ctrlKey { get; protected set; }
        public bool commandKey { get; protected set; }
        public bool altKey { get; protected set; }
        internal override bool skipDisabled => true;
    }

    public sealed partial class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed partial class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed partial class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed partial class PointerOverEvent : PointerEventBase<PointerOverEvent> { }
    public sealed partial class PointerOutEvent : PointerEventBase<PointerOutEvent> { }
    public sealed partial class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public override bool bubbles => false; }
    public sealed partial class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public override bool bubbles => false; }
    public sealed partial class ClickEvent : PointerEventBase<ClickEvent> { }

    public sealed partial class WheelEvent : MouseEventBase<WheelEvent>
    {
        public Vector3 delta { get; private set; }
        internal static WheelEvent Make(Vector2 pos, Vector3 delta) { var e = GetPooled(); e.mousePosition = pos; e.delta = delta; return e; }
    }

    // ---- keyboard ----

    public partial interface IKeyboardEvent
    {
        KeyCode keyCode { get; }
        char character { get; }
        bool shiftKey { get; }
        bool ctrlKey { get; }
        bool commandKey { get; }
        bool altKey { get; }
    }

    public abstract partial class KeyboardEventBase<T> : EventBase<T>, IKeyboardEvent where T : KeyboardEventBase<T>, new()
    {
        public KeyCode keyCode { get; protected set; }
        public char character { get; protected set; }
        public bool shiftKey { get; protected set; }
        public bool ctrlKey { get; protected set; }
        public bool commandKey { get; protected set; }
        public bool altKey { get; protected set; }
        internal override bool skipDisabled => true;

        internal static T Make(KeyCode k, char c, bool shift, bool ctrl, bool alt)
        {
            var e = GetPooled(); e.keyCode = k; e.character = c; e.shiftKey = shift; e.ctrlKey = ctrl; e.altKey = alt;
            return e;
        }
    }

    public sealed partial class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public sealed partial class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    // ---- focus ----

    public abstract partial class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public Focusable relatedTarget { get; protected set; }
        internal static T Make(Focusable related) { var e = GetPooled(); e.relatedTarget = related; return e; }
    }

    public sealed partial class FocusInEvent : FocusEventBase<FocusInEvent> { }
    public sealed partial class FocusOutEvent : FocusEventBase<FocusOutEvent> { }
    public sealed partial class FocusEvent : FocusEventBase<FocusEvent> { public override bool bubbles => false; }
    public sealed partial class BlurEvent : FocusEventBase<BlurEvent> { public override bool bubbles => false; }

    // ---- navigation ----

    public abstract partial class NavigationEventBase<T> : EventBase<T> where T : NavigationEventBase<T>, new()
    {
        internal override bool skipDisabled => true;
    }

    public sealed partial class NavigationMoveEvent : NavigationEventBase<NavigationMoveEvent>
    {
        public NavigationMoveDirection direction { get; private set; }
        internal static NavigationMoveEvent Make(NavigationMoveDirection d) { var e = GetPooled(); e.direction = d; return e; }
    }
    public sealed partial class NavigationSubmitEvent : NavigationEventBase<NavigationSubmitEvent> { }
    public sealed partial class NavigationCancelEvent : NavigationEventBase<NavigationCancelEvent> { }

    // ---- panel, geometry, values ----

    public abstract partial class PanelChangedEventBase<T> : EventBase<T> where T : PanelChangedEventBase<T>, new()
    {
        public IPanel originPanel { get; private set; }
        public IPanel destinationPanel { get; private set; }
        public override bool bubbles => false;
        public override bool tricklesDown => false;
        public static T GetPooled(IPanel origin, IPanel destination) { var e = GetPooled(); e.originPanel = origin; e.destinationPanel = destination; return e; }
    }

    public sealed partial class AttachToPanelEvent : PanelChangedEventBase<AttachToPanelEvent> { }
    public sealed partial class DetachFromPanelEvent : PanelChangedEventBase<DetachFromPanelEvent> { }

    public sealed partial class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect oldRect { get; private set; }
        public Rect newRect { get; private set; }
        public override bool bubbles => false;
        public override bool tricklesDown => false;
        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect) { var e = GetPooled(); e.oldRect = oldRect; e.newRect = newRect; return e; }
    }

    public partial interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public partial class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; protected set; }
        public T newValue { get; protected set; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) { var e = GetPooled(); e.previousValue = previousValue; e.newValue = newValue; return e; }
    }

    public static partial class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler h)) return false;
            h.RegisterCallback(callback);
            return true;
        }
    }

    // ---- pointer capture: one capturing element per pointer id ----

    public static partial class PointerCaptureHelper
    {
        internal static readonly Dictionary<int, IEventHandler> captures = new Dictionary<int, IEventHandler>();

        /// <summary>
        /// Capturing only records the handler for that pointer id, and a new capture silently
        /// replaces an old one. Unity also sends PointerCaptureEvent to the new handler and
        /// PointerCaptureOutEvent to the one that lost capture.
        /// </summary>
        public static void CapturePointer(this IEventHandler handler, int pointerId) { captures[pointerId] = handler; }
        public static void ReleasePointer(this IEventHandler handler, int pointerId) { if (HasPointerCapture(handler, pointerId)) captures.Remove(pointerId); }
        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) => captures.TryGetValue(pointerId, out var h) && h == handler;
    }

    // Dispatch: trickle-down from the root to the target's parent (TrickleDown callbacks), the target
    // (both kinds), then bubble-up to the root (NoTrickleDown callbacks).
    internal static partial class EventDispatch
    {
        /// <summary>
        /// There is no default-action phase here, so PropagationPhase.DefaultAction is never set.
        /// Unity runs the element's default actions after the callbacks. The path is collected
        /// once, before any callback runs, so parents changed during dispatch do not alter who
        /// receives this event.
        /// </summary>
        internal static void Dispatch(EventBase e)
        {
            var t = e.target as CallbackEventHandler;
            if (t == null) return;
            var path = new List<CallbackEventHandler>();
            if (t is VisualElement ve) for (var p = ve.hierarchy.parent; p != null; p = p.hierarchy.parent) path.Add(p);
            if (e.tricklesDown)
            {
                e.propagationPhase = PropagationPhase.TrickleDown;
                for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--) Invoke(path[i], e, true);
            }
            if (!e.isPropagationStopped)
            {
                e.propagationPhase = PropagationPhase.AtTarget;
                Invoke(t, e, true);
                if (!e.isImmediatePropagationStopped) Invoke(t, e, false);
            }
            if (e.bubbles)
            {
                e.propagationPhase = PropagationPhase.BubbleUp;
                for (int i = 0; i < path.Count && !e.isPropagationStopped; i++) Invoke(path[i], e, false);
            }
            e.propagationPhase = PropagationPhase.None;
            e.currentTarget = null;
        }

        static void Invoke(CallbackEventHandler h, EventBase e, bool trickle)
        {
            if (h.regs == null) return;
            if (e.skipDisabled && h is VisualElement ve && !ve.enabledInHierarchy) return;
            var type = e.GetType();
            foreach (var r in h.regs.ToArray())
            {
                if (r.type != type || r.trickle != trickle) continue;
                e.currentTarget = h;
                try { r.call(e); } catch (Exception ex) { Debug.LogException(ex); }
                if (e.isImmediatePropagationStopped) return;
            }
        }
    }
}
