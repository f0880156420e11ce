namespace ElveBex.ZENVIVONavigator.GnTask
{
    /// <summary>Positions in AttrVals of a value of the model's general dictionary (17 attributes).</summary>
    public enum ZENVIVODicAttrNames
    {
        GnType = 2,
        EndDummy = 17
    }
}
