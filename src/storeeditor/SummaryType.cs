namespace storeeditor
{
    /// <summary>
    /// What a queued matrix summary sums: one row (stX), one column (stY) or the whole matrix
    /// (stXY).
    /// </summary>
    public enum SummaryType
    {
        stX,
        stY,
        stXY
    }
}
