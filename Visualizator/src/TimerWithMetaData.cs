/*
 * Drives a discrete playback clock that moves from TMin toward TMax in steps of Dt. While playing,
 * a System.Threading.Timer fires every TReal seconds and advances Step on a pool thread, and the
 * manual stepping methods and the TCurrent setter write the same index. The Step setter wraps or
 * clamps the index, raises a change carrying the old and new values, and signals an
 * AutoResetEvent. A background thread started by the constructor waits on that event and raises
 * ValueChanged with TCurrent while HistoryManager is held read-only.
 */
using System;
using System.ComponentModel;
using System.Threading;

using Visualizator.History;

using Contracts;

namespace Visualizator
{
    internal class TimerWithMetaData : ObjectWithMetaData, ITimerWithMetaData, INotifyPropertyChanged
    {
        public const String TCURRENT_PROPERTY = "TCurrent";

        private readonly double _initTreal;
        private readonly Timer _timer;
        private readonly AutoResetEvent _handler;
        private int _step;
        private double _treal;
        /// <summary>
        /// Out-of-range indexes wrap when Repeat is set (below 0 to _maxStep, above it to 0) and
        /// clamp otherwise. Running past the end without Repeat also pauses. Notification and
        /// signaling happen only when the index really changes.
        /// </summary>
        protected int Step
        {
            get
            {
                return _step;
            }
            set
            {
                var old = _step;
                if (value < 0)
                {
                    value = Repeat ? _maxStep : 0;
                }
                if (value > _maxStep)
                {
                    if (Repeat)
                    {
                        value = 0;
                    }
                    else
                    {
                        value = _maxStep;
                        Pause();
                    }
                }
                _step = value;
                if (old == value)
                    return;
                NotifyPropertyChanged(TCURRENT_PROPERTY, old, value, true);
                _handler.Set();
            }
        }
        /// <summary>
        /// Truncated step count: tMin 0, tMax 10 and dt 0.3 give 33, so the last reachable time is
        /// 9.9.
        /// </summary>
        private readonly int _maxStep;

        /// <param name="dt">Дискретизация, сек</param>
        /// <param name="tReal">Вещественное время, сек</param>
        public TimerWithMetaData(double tMin, double tMax, double dt, double tReal, String name,
                                 String title = null)
        {
            // Dt is the divisor in both _maxStep and the TCurrent setter.
            if (dt <= 0)
            {
                throw new ArgumentException("dt<=0");
            }
            Name = name;
            Title = title ?? name;
            TMax = tMax;
            Dt = dt;
            _initTreal = _treal = tReal;
            IsPaused = true;
            Repeat = false;

            // An infinite due time creates the timer disarmed. It first fires once Play sets both
            // the due time and the period to TReal in milliseconds.
            _timer = new Timer(TimerCallback, this, Timeout.Infinite, (int)(TReal * 1000.0));
            _handler = new AutoResetEvent(false);
            new Thread(() => EventLoop()) {IsBackground = true}.Start();
            TMin = tMin;
            // Must be set before Step is first assigned, because the setter clamps against it.
            _maxStep = (int)((TMax - TMin) / Dt);
            Step = 0;
        }

        public double Dt { get; private set; }

        public event OnTimerStateChanged StateChanged;

        protected virtual void OnStateChanged()
        {
            var handler = StateChanged;
            if (handler != null) handler(this);
        }

        public double TReal
        {
            get { return _treal; }
            set
            {
                // Floors the period at 1 ms.
                if (value < 0.001) value = 0.001;
                _treal = value;
                if (!IsPaused)
                {
                    Play();
                }
                else
                {
                    OnStateChanged();
                }
            }
        }

        public void Play()
        {
            IsPaused = false;
            var mls = (int)(TReal * 1000.0);
            _timer.Change(mls, mls);
            OnStateChanged();
        }

        public void Pause()
        {
            IsPaused = true;
            // An infinite due time stops further callbacks until Play re-arms the timer.
            _timer.Change(Timeout.Infinite, (int)(TReal * 1000.0));
            OnStateChanged();
        }

        public void Reset()
        {
            Stop();
            _treal = _initTreal;
            Repeat = false;
        }

        public void Stop()
        {
            Pause();
            Step = 0;
        }

        public void StepBack()
        {
            --Step;
        }

        public void StepForward()
        {
            ++Step;
        }

        #region Implementation of ITimerWithMetaData

        public double TMin { get; private set; }

        public bool Repeat { get; set; }

        public double TCurrent
        {
            get { return TMin + Dt * _step; }
            set
            {
                // Rounds to the nearest step. With TMin 0 and Dt 0.5, a value of 3.3 gives 6.6, so
                // step 7, which reads back as 3.5. The Step setter then wraps or clamps it.
                Step = (int) Math.Round((value - TMin)/Dt);
            }
        }

        public double TMax { get; private set; }
        public event OnTimerValueChanged ValueChanged;
        public bool IsPaused { get; private set; }

        #endregion

        private void EventLoop()
        {
            var hm = HistoryManager.Instance;
            while (true)
            {
                // The AutoResetEvent clears itself on release, so several changes made before this
                // thread wakes collapse into one ValueChanged carrying the latest TCurrent.
                _handler.WaitOne();
                _handler.Reset();
                var backup = hm.ReadOnly;
                hm.ReadOnly = true;
                var handler = ValueChanged;
                if (handler != null)
                    handler(TCurrent);
                hm.ReadOnly = backup;
            }
        }

        private void TimerCallback(object state)
        {
            // Runs on a pool thread, so Step's notifications are raised off the thread that called
            // Play.
            ++Step;
        }
    }
}
