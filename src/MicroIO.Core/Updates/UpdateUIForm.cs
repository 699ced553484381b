namespace MicroIO.Core.Updates
{
    public class UpdateUIForm
    {
        /// <summary>
        /// The stages the update engine reports its progress in.
        /// </summary>
        public enum UpdateState
        {
            Extracting,
            Updating,
            Paused,
            UpdatingSQL,
            Finish,
            Error
        }
    }
}
