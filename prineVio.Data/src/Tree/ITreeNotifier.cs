namespace prineVio.Data.Tree
{
    /// <summary>
    /// Bridge that lets the tree host surface notifications without the data layer
    /// taking a reference to a UI service type.
    /// </summary>
    public interface ITreeNotifier
    {
        /// <summary>
        /// One method per notification level, so the tree host picks how each level is shown.
        /// </summary>
        void Error(string message);
        void Warning(string message);
        void Info(string message);
        void Success(string message);
    }
}
