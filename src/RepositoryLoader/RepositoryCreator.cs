using ElveBex.CsLibAux;
using Microsoft.Office.Core;
using System.Windows.Forms;
using Excel=Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.Vbe.Interop;
using Npgsql;
using NpgsqlTypes;
using ElveBex.ExcelXMLLoader;

namespace ElveBex.RepositoryLoader
{
    /// <summary>
    /// Declares no members, so only the implicit parameterless constructor exists.
    /// </summary>
    public class RepositoryCreator
    {
    }

}
