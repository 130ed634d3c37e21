namespace CtgGUI.Ctg
{
    /// <summary>
    /// Where a preset comes from; parsed by name from a pattern's "Source" parameter.
    /// </summary>
    public enum CtgPresetSource
    {
        Local,
        Simulation,
        Server
    }

    /// <summary>
    /// What a pattern in the editor is: a combined preset or a pattern of one kind.
    /// </summary>
    public enum PatternType
    {
        Preset,
        FHRPattern,
        BVPattern,
        UAPattern
    }

    /// <summary>
    /// Paper speed of the strip chart. Numbered from 1: ToggleRegion steps through them, and the default value is none of them.
    /// </summary>
    public enum CtgDisplayRegion
    {
        US = 1,
        NonUS = 2,
        CH = 3
    }
}
