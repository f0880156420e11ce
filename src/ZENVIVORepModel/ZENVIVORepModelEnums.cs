namespace ElveBex.ZENVIVORepModel
{
    /// <summary>Working mode of the model panel: development of the model or management of versions.</summary>
    public enum ZENVIVOModelRegime
    {
        Development,
        Managment
    }

    /// <summary>What the development tab shows: the area editor, the object tree, or both.</summary>
    public enum ZENVIVODevelopmentRegime
    {
        ShowAreaAndObjects,
        ShowAreaOnly,
        ShowObjectsOnly
    }

    /// <summary>Which version edit is pending on the management tab.</summary>
    public enum ManagementVersionEditKind
    {
        None,
        NewVersion,
        Parameters
    }

    /// <summary>State of a version workbook file in the management file list.</summary>
    public enum ManagementFileStatus
    {
        FileNotCreated,
        FileNotOpen,
        FileOpen
    }

    /// <summary>Editor control shown for the selected development tree object.</summary>
    public enum DevelopmentObjectControlType
    {
        None,
        GnAreaControl,
        GnDescProperties,
        GnSheetControl,
        DictionaryControl,
        GnReportControl,
        GnTaskControl
    }

    /// <summary>Saved state of a dictionary value (MShDicValue.State): 2 marks a deleted value.</summary>
    public enum ShSaveState
    {
        del = 2
    }

    /// <summary>State of a dictionary value (MShDicValue.State): 2 marks a deleted value.</summary>
    public enum StateType
    {
        Delete = 2
    }

    /// <summary>Index of a role in MSHFixesValues.Roles.</summary>
    public enum ZENVIVORoles
    {
        User = 0,
        SuperUser = 1,
        Modeller = 2
    }
}
