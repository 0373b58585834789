namespace Contracts
{
    /// <summary>
    /// Gets the timer whose play state or period changed.
    /// </summary>
    public delegate void OnTimerStateChanged(ITimerWithMetaData timer);

    /// <summary>
    /// Gets the timer's new current time.
    /// </summary>
    public delegate void OnTimerValueChanged(double tCurrent);

    /// <summary>
    /// Таймер с описанием: шаги от TMin до TMax с шагом Dt, один шаг за TReal секунд
    /// </summary>
    public interface ITimerWithMetaData : IObjectWithMetaData
    {
        double TMin { get; }
        double TMax { get; }
        double Dt { get; }
        /// <summary>
        /// Current time; a set snaps it to the Dt grid.
        /// </summary>
        double TCurrent { get; set; }
        /// <summary>
        /// Real seconds a step takes.
        /// </summary>
        double TReal { get; set; }
        bool Repeat { get; set; }
        bool IsPaused { get; }

        event OnTimerStateChanged StateChanged;
        event OnTimerValueChanged ValueChanged;

        void Play();
        void Pause();
        void Stop();
        void Reset();
        void StepBack();
        void StepForward();
    }
}
