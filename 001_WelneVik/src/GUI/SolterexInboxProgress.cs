namespace WelneVik.GUI
{
    /// <summary>
    ///   Shows the progress of a check for new messages.
    /// </summary>
    public class SolterexInboxProgress : SolterexProgress
    {
        public SolterexInboxProgress()
        {
            Name = "SolterexInboxProgress";
            Text = "Solterex - Check for new messages";
        }
    }
}
