/*
 * Imitates Android's GestureDetector and ScaleGestureDetector for one pointer's taps, presses,
 * scrolls and flings and for pinch spans, with timeouts posted on the Device loop and slops scaled
 * by screen density.
 */
using System;
using Android.Content;
using Android.StandIn;

namespace Android.Views
{
    /// <summary>
    /// Android's GestureDetector: down, show-press, long press, scroll, fling, single tap up, and with
    /// a double-tap listener the single tap confirmed after the double-tap timeout, or a double tap.
    /// Its timed messages run on the device's UI loop.
    /// </summary>
    public class GestureDetector : Java.Lang.Object
    {
        const int TapTimeout = 100;
        const int LongPressTimeout = 400;
        const int DoubleTapTimeout = 300;
        const int DoubleTapMinTime = 40;

        readonly IOnGestureListener _listener;
        IOnDoubleTapListener _doubleTapListener;
        readonly float _touchSlopSquare;
        readonly float _doubleTapSlopSquare;
        readonly float _minimumFlingVelocity;

        Device.Work _showPress, _longPress, _tap;
        MotionEvent _currentDownEvent, _previousUpEvent;
        bool _stillDown, _deferConfirmSingleTap, _inLongPress, _alwaysInTapRegion, _alwaysInBiggerTapRegion, _isDoubleTapping;
        float _lastX, _lastY, _downX, _downY;

        public GestureDetector(Context context, IOnGestureListener listener)
        {
            _listener = listener;
            if (listener is IOnDoubleTapListener doubleTap)
                SetOnDoubleTapListener(doubleTap);
            float density = Device.Metrics.Density;
            _touchSlopSquare = (8 * density) * (8 * density);
            _doubleTapSlopSquare = (100 * density) * (100 * density);
            _minimumFlingVelocity = 50 * density;
        }

        public void SetOnDoubleTapListener(IOnDoubleTapListener onDoubleTapListener) => _doubleTapListener = onDoubleTapListener;

        static bool IsPending(Device.Work work) => work != null && work.Pending;

        static void Cancel(ref Device.Work work)
        {
            work?.Cancel();
            work = null;
        }

        // The single-pointer part of Android's GestureDetector.onTouchEvent.
        public bool OnTouchEvent(MotionEvent ev)
        {
            bool handled = false;
            float x = ev.GetX(), y = ev.GetY();
            // Cancel is not handled here, so pending show-press, long-press and tap messages stay
            // queued, where Android removes them and resets its state.
            switch (ev.ActionMasked)
            {
                case MotionEventActions.Down:
                    if (_doubleTapListener != null)
                    {
                        bool hadTapMessage = IsPending(_tap);
                        Cancel(ref _tap);
                        if (_currentDownEvent != null && _previousUpEvent != null && hadTapMessage && IsConsideredDoubleTap(_currentDownEvent, _previousUpEvent, ev))
                        {
                            _isDoubleTapping = true;
                            handled |= _doubleTapListener.OnDoubleTap(_currentDownEvent);
                            handled |= _doubleTapListener.OnDoubleTapEvent(ev);
                        }
                        else
                        {
                            _tap = Device.PostAt(OnTapTimeout, ev.EventTime + DoubleTapTimeout);
                        }
                    }
                    _downX = _lastX = x;
                    _downY = _lastY = y;
                    _currentDownEvent = ev;
                    _alwaysInTapRegion = _alwaysInBiggerTapRegion = _stillDown = true;
                    _inLongPress = _deferConfirmSingleTap = false;
                    Cancel(ref _longPress);
                    _longPress = Device.PostAt(DispatchLongPress, ev.DownTime + LongPressTimeout);
                    Cancel(ref _showPress);
                    _showPress = Device.PostAt(() => _listener.OnShowPress(ev), ev.DownTime + TapTimeout);
                    handled |= _listener.OnDown(ev);
                    break;

                case MotionEventActions.Move:
                    if (_inLongPress)
                        break;
                    float scrollX = _lastX - x, scrollY = _lastY - y;
                    if (_isDoubleTapping)
                    {
                        handled |= _doubleTapListener.OnDoubleTapEvent(ev);
                    }
                    else if (_alwaysInTapRegion)
                    {
                        float dx = x - _downX, dy = y - _downY;
                        if (dx * dx + dy * dy > _touchSlopSquare)
                        {
                            handled = _listener.OnScroll(_currentDownEvent, ev, scrollX, scrollY);
                            (_lastX, _lastY) = (x, y);
                            _alwaysInTapRegion = _alwaysInBiggerTapRegion = false;
                            Cancel(ref _tap);
                            Cancel(ref _showPress);
                            Cancel(ref _longPress);
                        }
                    }
                    else if (Math.Abs(scrollX) >= 1 || Math.Abs(scrollY) >= 1)
                    {
                        handled = _listener.OnScroll(_currentDownEvent, ev, scrollX, scrollY);
                        (_lastX, _lastY) = (x, y);
                    }
                    break;

                case MotionEventActions.Up:
                    _stillDown = false;
                    if (_isDoubleTapping)
                    {
                        handled |= _doubleTapListener.OnDoubleTapEvent(ev);
                    }
                    else if (_inLongPress)
                    {
                        Cancel(ref _tap);
                        _inLongPress = false;
                    }
                    else if (_alwaysInTapRegion)
                    {
                        handled = _listener.OnSingleTapUp(ev);
                        if (_deferConfirmSingleTap && _doubleTapListener != null)
                            _doubleTapListener.OnSingleTapConfirmed(ev);
                    }
                    else if (_currentDownEvent != null)
                    {
                        // Velocity is the average from down to up, so 300 px in 200 ms gives 1500
                        // px/s; Android takes it from a VelocityTracker over recent samples and
                        // caps it at a maximum fling velocity.
                        float seconds = Math.Max(1, ev.EventTime - _currentDownEvent.EventTime) / 1000f;
                        float velocityX = (x - _currentDownEvent.GetX()) / seconds, velocityY = (y - _currentDownEvent.GetY()) / seconds;
                        if (Math.Abs(velocityX) > _minimumFlingVelocity || Math.Abs(velocityY) > _minimumFlingVelocity)
                            handled = _listener.OnFling(_currentDownEvent, ev, velocityX, velocityY);
                    }
                    _previousUpEvent = ev;
                    _isDoubleTapping = _deferConfirmSingleTap = false;
                    Cancel(ref _showPress);
                    Cancel(ref _longPress);
                    break;
            }
            return handled;
        }

        void OnTapTimeout()
        {
            _tap = null;
            if (_doubleTapListener == null)
                return;
            if (!_stillDown)
                _doubleTapListener.OnSingleTapConfirmed(_currentDownEvent);
            else
                _deferConfirmSingleTap = true;
        }

        void DispatchLongPress()
        {
            _longPress = null;
            Cancel(ref _tap);
            _deferConfirmSingleTap = false;
            _inLongPress = true;
            _listener.OnLongPress(_currentDownEvent);
        }

        bool IsConsideredDoubleTap(MotionEvent firstDown, MotionEvent firstUp, MotionEvent secondDown)
        {
            if (!_alwaysInBiggerTapRegion)
                return false;
            long deltaTime = secondDown.EventTime - firstUp.EventTime;
            if (deltaTime > DoubleTapTimeout || deltaTime < DoubleTapMinTime)
                return false;
            float dx = firstDown.GetX() - secondDown.GetX(), dy = firstDown.GetY() - secondDown.GetY();
            return dx * dx + dy * dy < _doubleTapSlopSquare;
        }

        public interface IOnGestureListener
        {
            bool OnDown(MotionEvent e);
            bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY);
            void OnLongPress(MotionEvent e);
            bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY);
            void OnShowPress(MotionEvent e);
            bool OnSingleTapUp(MotionEvent e);
        }

        public interface IOnDoubleTapListener
        {
            bool OnDoubleTap(MotionEvent e);
            bool OnDoubleTapEvent(MotionEvent e);
            bool OnSingleTapConfirmed(MotionEvent e);
        }
    }

    /// <summary>Android's ScaleGestureDetector: the span of the pointers around their focus, reported as begin, scale and end.</summary>
    public class ScaleGestureDetector : Java.Lang.Object
    {
        readonly IOnScaleGestureListener _listener;
        readonly float _spanSlop;
        bool _inProgress;
        float _initialSpan;

        public ScaleGestureDetector(Context context, IOnScaleGestureListener listener)
        {
            _listener = listener;
            _spanSlop = 16 * Device.Metrics.Density;
        }

        public float CurrentSpan { get; private set; }

        float PreviousSpan;

        /// <summary>
        /// Only pinching with two or more pointers scales here; Android by default also scales on a
        /// double tap followed by a drag.
        /// </summary>
        public bool OnTouchEvent(MotionEvent ev)
        {
            var action = ev.ActionMasked;
            bool streamComplete = action == MotionEventActions.Up || action == MotionEventActions.Cancel;
            if (action == MotionEventActions.Down || streamComplete)
            {
                if (_inProgress)
                {
                    _listener.OnScaleEnd(this);
                    _inProgress = false;
                    _initialSpan = 0;
                }
                if (streamComplete)
                    return true;
            }

            bool configChanged = action == MotionEventActions.Down || action == MotionEventActions.PointerUp || action == MotionEventActions.PointerDown;
            bool pointerUp = action == MotionEventActions.PointerUp;
            int skipIndex = pointerUp ? ev.ActionIndex : -1;
            int count = ev.PointerCount;
            int div = pointerUp ? count - 1 : count;
            float sumX = 0, sumY = 0;
            for (int i = 0; i < count; i++)
            {
                if (i == skipIndex)
                    continue;
                sumX += ev.GetX(i);
                sumY += ev.GetY(i);
            }
            float focusX = sumX / div, focusY = sumY / div;
            float devX = 0, devY = 0;
            for (int i = 0; i < count; i++)
            {
                if (i == skipIndex)
                    continue;
                devX += Math.Abs(ev.GetX(i) - focusX);
                devY += Math.Abs(ev.GetY(i) - focusY);
            }
            float spanX = devX / div * 2, spanY = devY / div * 2;
            float span = (float)Math.Sqrt(spanX * spanX + spanY * spanY);

            bool wasInProgress = _inProgress;
            // Begin and end compare the span with zero, where Android's detector uses a minimum
            // span taken from its configuration.
            if (_inProgress && (span <= 0 || configChanged))
            {
                _listener.OnScaleEnd(this);
                _inProgress = false;
                _initialSpan = span;
            }
            if (configChanged)
            {
                PreviousSpan = CurrentSpan = span;
                _initialSpan = span;
            }
            if (!_inProgress && span > 0 && (wasInProgress || Math.Abs(span - _initialSpan) > _spanSlop))
            {
                PreviousSpan = CurrentSpan = span;
                _inProgress = _listener.OnScaleBegin(this);
            }
            if (action == MotionEventActions.Move)
            {
                CurrentSpan = span;
                bool updatePrevious = true;
                if (_inProgress)
                    updatePrevious = _listener.OnScale(this);
                if (updatePrevious)
                    PreviousSpan = CurrentSpan;
            }
            return true;
        }

        public interface IOnScaleGestureListener
        {
            bool OnScale(ScaleGestureDetector detector);
            bool OnScaleBegin(ScaleGestureDetector detector);
            void OnScaleEnd(ScaleGestureDetector detector);
        }
    }
}
