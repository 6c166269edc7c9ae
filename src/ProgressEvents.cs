namespace ralreVan
{
    /// <summary>
    /// Called when an events progress updates.
    /// </summary>
    /// <param name="currentProgress">The current progress.</param>
    /// <param name="maxProgress">The maximum progress.</param>
    public delegate void ProgressEventHandler(int currentProgress, int maxProgress);
}
