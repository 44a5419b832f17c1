/*
 * Event data that carries a settable TA_TrialStatus value.
 */
namespace wyDay.TurboActivate
{
    public class StatusArgs : EventArgs
    {
        public TA_TrialStatus Status { get; set; }
    }
}
