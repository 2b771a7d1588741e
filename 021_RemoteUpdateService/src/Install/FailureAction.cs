namespace RemoteUpdateService.Install
{
    /// <summary>
    /// One recovery action of the service, taken after Delay minutes.
    /// </summary>
    public class FailureAction
    {
        public FailureAction(RecoverAction actionType, int actionDelay)
        {
            Type = actionType;
            Delay = actionDelay;
        }

        public RecoverAction Type { get; set; }

        public int Delay { get; set; }
    }
}
