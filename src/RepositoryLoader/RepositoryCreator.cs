/*
 * Declares RepositoryCreator, a class with no fields, methods or state.
 */
using Microsoft.Office.Core;
using System.Windows.Forms;
using Excel=Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Ribbon;
using Npgsql;
using NpgsqlTypes;

namespace ElveBex.RepositoryLoader
{
    /// <summary>
    /// Only the implicit parameterless constructor exists.
    /// </summary>
    public class RepositoryCreator
    {
    }

}
