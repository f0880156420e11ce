/*
 * Handlers for operations on the formula rows of one measure in a data area, plus one handler that
 * sets a horizontal or vertical axis filter. Every formula handler follows the same path: it takes
 * the area code from input "gnCode" (or from the target's ObjectId when that is blank), finds the
 * area, checks the measure, and locates the row by sessionUniqueKey with an optional iList
 * position. It then applies the change through MShArea methods and re-reads the area to confirm
 * the result. Bad input returns Fail, an operation that would change nothing returns Cancelled,
 * and success returns a JSON object with a restore payload built from the values captured before
 * the change.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using ElveBex.MSHData;
using ElveBex.DraroTro;
using ElveBex.MSHNavigator;
using ElveBex.ZENVIVONavigator.GnArea;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.GeneralObjects
{
    public static partial class MShGnOperationsRegistrar
    {
        /// <summary>
        /// Appends a new formula row at the end of the measure's list and checks that nothing else
        /// moved. If the check fails, the new row is deleted again, so a failed create leaves the
        /// list as it was.
        /// </summary>
        private static MShOperationResult ExecuteCreateAreaMeasureFormulaOperation( MShOperationExecutionContext context )
        {
            string lsGnCode = GetOptionalString( context?.InputData, "gnCode" );
            // An explicit "gnCode" in the input takes priority. The target's ObjectId is used only
            // when the input value is missing or blank, and the null-conditional operators let a
            // null context reach the blank-code failure below.
            if ( string.IsNullOrWhiteSpace( lsGnCode ) && context?.Target != null )
                lsGnCode = context.Target.ObjectId;

            if ( string.IsNullOrWhiteSpace( lsGnCode ) )
                return MShOperationResult.Fail( "Не задан код области данных для создания формулы.", "Некорректные аргументы операции." );

            MShArea loArea = FindAreaByCode( lsGnCode );
            if ( loArea == null )
                return MShOperationResult.Fail( "Не найдена область данных с кодом '" + lsGnCode + "'." );

            string lsMeasIdnt = GetOptionalString( context?.InputData, "measIdnt" );
            if ( string.IsNullOrWhiteSpace( lsMeasIdnt ) )
                return MShOperationResult.Fail( "Не задан идентификатор переменной для создания формулы.", "Некорректные аргументы операции." );

            // The measure must exist in this area before any formula work; the check's own error
            // text becomes the failure message.
            if ( !TryGetExistingAreaMeasureForFormulaOperation( loArea, lsMeasIdnt, out MShDicValue loMeasure, out string lsMeasureError ) )
                return MShOperationResult.Fail( lsMeasureError, "Проверка переменной перед создания формулы не пройдена." );

            // A missing "formula" is passed as an empty string, so the validator always gets a
            // non-null value and decides on its own whether empty text is allowed.
            string lsFormula = GetOptionalString( context?.InputData, "formula" ) ?? string.Empty;
            if ( !TryValidateAreaMeasureFormula( loArea, lsMeasIdnt, lsFormula, out string lsNormalizedFormula, out string lsFormulaError ) )
                return MShOperationResult.Fail( "Некорректная формула: " + lsFormulaError, "Проверка синтаксиса формулы не пройдена." );

            // From here the validator's normalized text is stored, not the raw input.
            lsFormula = lsNormalizedFormula;
            string lsComments = GetOptionalString( context?.InputData, "comments" );
            // A missing or non-integer iExtHeader is passed on as -1.
            if ( !TryGetInteger( context?.InputData, "iExtHeader", out int liExtHeader ) )
                liExtHeader = -1;

            // The count, keys and texts of the existing rows are snapshotted so the post-create
            // check can compare each position. A null row is recorded as key long.MinValue with
            // null text, which the comparison below treats as "this slot was empty".
            List<MShMeasFormula> loFormulasBefore = loArea.GetMeasureFormulas( lsMeasIdnt );
            int liCountBefore = loFormulasBefore == null ? 0 : loFormulasBefore.Count;
            List<long> loUniqueKeysBefore = loFormulasBefore == null
                ? new List<long>()
                : loFormulasBefore.Select( item => item == null ? long.MinValue : item.SessionUniqueKey ).ToList();
            List<string> loFormulasTextBefore = loFormulasBefore == null
                ? new List<string>()
                : loFormulasBefore.Select( item => item == null ? null : item.Formula ).ToList();

            // Row index -1 and key -1L are the arguments used here to request a new row. The
            // returned tuple carries the row index (Item1), the session key (Item2) and the
            // formula object (Item3), and all three are checked next.
            var loCreateResult = loArea.SetMeasureFormula( lsMeasIdnt, -1, lsFormula, -1L, lsComments, liExtHeader );
            if ( loCreateResult.Item3 == null || loCreateResult.Item1 < 0 || loCreateResult.Item2 < 0 )
                return MShOperationResult.Fail( "Не удалось создать следующую строку формулы переменной области данных." );

            List<MShMeasFormula> loFormulasAfter = loArea.GetMeasureFormulas( lsMeasIdnt );
            // Four conditions must all hold. For example, with 3 rows before: the list must now
            // hold 4, Item1 must be 3 (the new last slot), and the new key must not match any of
            // the 3 earlier keys. lbNewRowAtEnd can only be true when the count check passed.
            bool lbCountIncreased = loFormulasAfter != null && loFormulasAfter.Count == liCountBefore + 1;
            bool lbNewRowAtEnd = lbCountIncreased && loCreateResult.Item1 == liCountBefore;
            bool lbNewUniqueKeyUnique = !loUniqueKeysBefore.Contains( loCreateResult.Item2 );
            // The row-by-row comparison runs only when the count grew by exactly one; otherwise
            // the flag is already false. This keeps loFormulasAfter[liRow] inside the list's
            // bounds.
            bool lbExistingArrayUnchanged = lbCountIncreased;
            if ( lbExistingArrayUnchanged )
            {
                for ( int liRow = 0; liRow < liCountBefore; liRow++ )
                {
                    MShMeasFormula loAfter = loFormulasAfter[ liRow ];
                    // A slot that was null before must still be null. Any other slot must still
                    // hold a row with the same session key and the same formula text, compared
                    // ordinally, so a reorder or a changed text anywhere in the earlier rows fails
                    // the check.
                    if ( loUniqueKeysBefore[ liRow ] == long.MinValue
                        ? loAfter != null
                        : ( loAfter == null || loAfter.SessionUniqueKey != loUniqueKeysBefore[ liRow ]
                            || !string.Equals( loAfter.Formula, loFormulasTextBefore[ liRow ], StringComparison.Ordinal ) ) )
                    {
                        lbExistingArrayUnchanged = false;
                        break;
                    }
                }
            }

            if ( !lbCountIncreased || !lbNewRowAtEnd || !lbNewUniqueKeyUnique || !lbExistingArrayUnchanged )
            {
                // Rollback removes exactly the row the create call reported, using both its index
                // and its key, before the failure is returned.
                loArea.DeleteMeasureFormula( lsMeasIdnt, loCreateResult.Item1, loCreateResult.Item2 );
                return MShOperationResult.Fail( "Следующая строка формулы не была добавлена корректно: количество или порядок строк не соответствует ожидаемому.",
                    "Проверка результата создания формулы не пройдена." );
            }

            JObject loResult = new JObject();
            SetAreaLikeEditedObjectOutput( loResult, lsGnCode );
            loResult[ "measIdnt" ] = lsMeasIdnt;
            loResult[ "iList" ] = loCreateResult.Item1;
            loResult[ "sessionUniqueKey" ] = loCreateResult.Item2;
            loResult[ "formula" ] = loCreateResult.Item3.Formula;
            loResult[ "createdNewRow" ] = true;
            loResult[ "createdAtNextRow" ] = true;
            // Both counts are returned so the caller can see the growth, for example 3 before and
            // 4 after.
            loResult[ "formulaCountBefore" ] = liCountBefore;
            loResult[ "formulaCountAfter" ] = loFormulasAfter.Count;
            loResult[ "formulasAfter" ] = BuildAreaMeasureFormulaState( loArea, lsMeasIdnt );
            // The restore payload for a create needs only the new row's position and key.
            loResult[ "dictionaryValuesRestoreJson" ] = BuildAreaMeasureFormulaCreateRestoreJson( lsMeasIdnt, loCreateResult.Item1, loCreateResult.Item2 );

            return MShOperationResult.Ok( "", loResult );
        }

        /// <summary>
        /// Changes the formula text, the comments or iExtHeader of one existing row found by
        /// sessionUniqueKey. Only fields present in the input change; absent fields keep their
        /// current values.
        /// </summary>
        private static MShOperationResult ExecuteEditAreaMeasureFormulaOperation( MShOperationExecutionContext context )
        {
            string lsGnCode = GetOptionalString( context?.InputData, "gnCode" );
            if ( string.IsNullOrWhiteSpace( lsGnCode ) && context?.Target != null )
                lsGnCode = context.Target.ObjectId;

            if ( string.IsNullOrWhiteSpace( lsGnCode ) )
                return MShOperationResult.Fail( "Не задан код области данных для редактирования формулы.", "Некорректные аргументы операции." );

            MShArea loArea = FindAreaByCode( lsGnCode );
            if ( loArea == null )
                return MShOperationResult.Fail( "Не найдена область данных с кодом '" + lsGnCode + "'." );

            JObject loInput = context?.InputData;
            string lsMeasIdnt = GetOptionalString( loInput, "measIdnt" );
            if ( string.IsNullOrWhiteSpace( lsMeasIdnt ) )
                return MShOperationResult.Fail( "Не задан идентификатор переменной для редактирования формулы.", "Некорректные аргументы операции." );

            if ( !TryGetExistingAreaMeasureForFormulaOperation( loArea, lsMeasIdnt, out MShDicValue loMeasure, out string lsMeasureError ) )
                return MShOperationResult.Fail( lsMeasureError, "Проверка переменной перед редактированием формулы не пройдена." );

            // sessionUniqueKey is required. iList is optional, and when it is missing or not an
            // integer it is looked up from the key, with a negative result meaning no row has that
            // key.
            if ( !TryGetInt64( loInput, "sessionUniqueKey", out long liTargetSessionUniqueKey ) )
                return MShOperationResult.Fail( "Не задан sessionUniqueKey строки формулы.", "Некорректные аргументы операции." );

            if ( !TryGetInteger( loInput, "iList", out int liIList ) )
                liIList = FindAreaMeasureFormulaIndex( loArea, lsMeasIdnt, liTargetSessionUniqueKey );

            if ( liIList < 0 )
                return MShOperationResult.Fail( "Не найдена строка формулы по sessionUniqueKey.", "Некорректные аргументы операции." );

            // The row is fetched with both position and key. A null result stops the edit before
            // any change is made.
            MShMeasFormula loOldFormulaBeforeEdit = loArea.GetMeasFormula( lsMeasIdnt, liIList, liTargetSessionUniqueKey );
            if ( loOldFormulaBeforeEdit == null )
                return MShOperationResult.Fail( "Не найдена исходная формула для редактирования.", "Некорректные аргументы операции." );

            // Fields are looked up case-insensitively, and the presence of a token is what
            // matters. A missing token keeps the old value, while an explicit JSON null is handled
            // per field further down.
            JToken loFormulaToken = loInput == null ? null : loInput.GetValue( "formula", StringComparison.OrdinalIgnoreCase );
            JToken loCommentsToken = loInput == null ? null : loInput.GetValue( "comments", StringComparison.OrdinalIgnoreCase );
            JToken loExtHeaderToken = loInput == null ? null : loInput.GetValue( "iExtHeader", StringComparison.OrdinalIgnoreCase );

            // An input that names none of the three editable fields is reported as Cancelled, not
            // as an error.
            if ( loFormulaToken == null && loCommentsToken == null && loExtHeaderToken == null )
                return MShOperationResult.Cancelled( "Не передано ни одного изменяемого поля формулы." );

            string lsOldFormula = loOldFormulaBeforeEdit.Formula;
            string lsOldComments = loOldFormulaBeforeEdit.Comments;
            int liOldExtHeader = loOldFormulaBeforeEdit.iExtHeader;

            // New values start as copies of the old ones, so each field not supplied passes
            // through to SetMeasureFormula unchanged.
            string lsNewFormula = lsOldFormula;
            string lsNewComments = lsOldComments;
            int liNewExtHeader = liOldExtHeader;

            if ( loFormulaToken != null )
            {
                // An explicit null formula is rejected, while an explicit null comment (below)
                // clears the comment.
                if ( loFormulaToken.Type == JTokenType.Null )
                    return MShOperationResult.Fail( "formula не может быть null.", "Некорректные аргументы операции." );

                if ( !TryValidateAreaMeasureFormula( loArea, lsMeasIdnt, loFormulaToken.ToString(), out string lsNormalizedFormula, out string lsFormulaError ) )
                    return MShOperationResult.Fail( "Некорректная формула: " + lsFormulaError, "Проверка синтаксиса формулы не пройдена." );

                lsNewFormula = lsNormalizedFormula;
                // HIERARCHY text can stay in a row that already had it but cannot be introduced by
                // an edit. For example, old "A+B" with new hierarchy text fails, while old
                // hierarchy text with new hierarchy text is allowed.
                if ( IsHierarchyFormulaText( lsNewFormula ) && !IsHierarchyFormulaText( lsOldFormula ) )
                    return MShOperationResult.Fail( "HIERARCHY/ИЕРАРХИЯ нельзя добавить редактированием существующей формулы. Используйте GnCreateAreaMeasureFormula_9.",
                        "Выбрана операция редактирования вместо создания следующей строки." );
            }
            if ( loCommentsToken != null )
                lsNewComments = loCommentsToken.Type == JTokenType.Null ? null : loCommentsToken.ToString();
            // When an iExtHeader token is present but does not parse as an integer, the whole edit
            // fails instead of silently keeping the old value.
            if ( loExtHeaderToken != null && !TryGetInteger( loInput, "iExtHeader", out liNewExtHeader ) )
                return MShOperationResult.Fail( "iExtHeader должен быть целым числом.", "Некорректные аргументы операции." );

            // Null and empty strings count as equal, so changing a comment from null to "" is not
            // a change. Text otherwise compares ordinally, so a difference in case alone is a
            // change.
            bool lbStringChanged = !string.Equals( lsOldFormula ?? string.Empty, lsNewFormula ?? string.Empty, StringComparison.Ordinal )
                || !string.Equals( lsOldComments ?? string.Empty, lsNewComments ?? string.Empty, StringComparison.Ordinal );
            bool lbExtHeaderChanged = liOldExtHeader != liNewExtHeader;
            // Cancelled is returned when the submitted values equal the stored ones, so no write
            // happens.
            if ( !lbStringChanged && !lbExtHeaderChanged )
                return MShOperationResult.Cancelled( "Изменения формулы отсутствуют." );

            // Passing the existing position and key makes this call update that row instead of
            // appending one.
            var loEditResult = loArea.SetMeasureFormula( lsMeasIdnt, liIList, lsNewFormula, liTargetSessionUniqueKey, lsNewComments, liNewExtHeader );
            if ( loEditResult.Item3 == null || loEditResult.Item1 < 0 || loEditResult.Item2 < 0 )
                return MShOperationResult.Fail( "Не удалось отредактировать формулу переменной области данных." );

            JObject loResult = new JObject();
            SetAreaLikeEditedObjectOutput( loResult, lsGnCode );
            loResult[ "measIdnt" ] = lsMeasIdnt;
            loResult[ "iList" ] = loEditResult.Item1;
            loResult[ "sessionUniqueKey" ] = loEditResult.Item2;
            loResult[ "formula" ] = loEditResult.Item3.Formula;
            loResult[ "createdNewRow" ] = false;
            loResult[ "editedExistingRow" ] = true;
            loResult[ "formulasAfter" ] = BuildAreaMeasureFormulaState( loArea, lsMeasIdnt );
            // The restore payload carries the old text, comments and iExtHeader captured before
            // the write.
            loResult[ "dictionaryValuesRestoreJson" ] = BuildAreaMeasureFormulaEditRestoreJson( lsMeasIdnt, loEditResult.Item1, loEditResult.Item2, lsOldFormula, lsOldComments, liOldExtHeader );

            return MShOperationResult.Ok( "", loResult );
        }

        /// <summary>
        /// Deletes one formula row found by sessionUniqueKey and returns a payload holding the
        /// row's full prior content.
        /// </summary>
        private static MShOperationResult ExecuteDeleteAreaMeasureFormulaOperation( MShOperationExecutionContext context )
        {
            string lsGnCode = GetOptionalString( context?.InputData, "gnCode" );
            if ( string.IsNullOrWhiteSpace( lsGnCode ) && context?.Target != null )
                lsGnCode = context.Target.ObjectId;

            if ( string.IsNullOrWhiteSpace( lsGnCode ) )
                return MShOperationResult.Fail( "Не задан код области данных для удаления формулы.", "Некорректные аргументы операции." );

            MShArea loArea = FindAreaByCode( lsGnCode );
            if ( loArea == null )
                return MShOperationResult.Fail( "Не найдена область данных с кодом '" + lsGnCode + "'." );

            JObject loInput = context?.InputData;
            string lsMeasIdnt = GetOptionalString( loInput, "measIdnt" );
            if ( string.IsNullOrWhiteSpace( lsMeasIdnt ) )
                return MShOperationResult.Fail( "Не задан идентификатор переменной для удаления формулы.", "Некорректные аргументы операции." );

            if ( !TryGetExistingAreaMeasureForFormulaOperation( loArea, lsMeasIdnt, out MShDicValue loMeasure, out string lsMeasureError ) )
                return MShOperationResult.Fail( lsMeasureError, "Проверка переменной перед удаления формулы не пройдена." );

            if ( !TryGetInt64( loInput, "sessionUniqueKey", out long liTargetSessionUniqueKey ) )
                return MShOperationResult.Fail( "Не задан уникальный номер удаляемой строки формулы sessionUniqueKey.", "Некорректные аргументы операции." );

            if ( !TryGetInteger( loInput, "iList", out int liIList ) )
                liIList = FindAreaMeasureFormulaIndex( loArea, lsMeasIdnt, liTargetSessionUniqueKey );

            if ( liIList < 0 )
                return MShOperationResult.Fail( "Не найдена удаляемая формула по sessionUniqueKey.", "Некорректные аргументы операции." );

            MShMeasFormula loFormulaBeforeDelete = loArea.GetMeasFormula( lsMeasIdnt, liIList, liTargetSessionUniqueKey );
            if ( loFormulaBeforeDelete == null )
                return MShOperationResult.Fail( "Не найдена исходная формула для удаления.", "Некорректные аргументы операции." );

            // The position used in the result and the restore payload comes from a key lookup on
            // the current list, not from the caller's iList, which may be absent or out of date.
            int liActualIListBeforeDelete = FindAreaMeasureFormulaIndex( loArea, lsMeasIdnt, loFormulaBeforeDelete.SessionUniqueKey );
            if ( liActualIListBeforeDelete < 0 )
                return MShOperationResult.Fail( "Не удалось определить фактическую позицию удаляемой формулы." );

            string lsOldFormula = loFormulaBeforeDelete.Formula;
            string lsOldComments = loFormulaBeforeDelete.Comments;
            int liOldExtHeader = loFormulaBeforeDelete.iExtHeader;
            // Selections and aggregate flags are cloned before the delete, so the payload does not
            // depend on objects belonging to the removed row.
            List<MShSelection> loOldSelectionsSnapshot = CloneSelections( loFormulaBeforeDelete.Selections );
            Dictionary<string, bool> loOldAggregateSnapshot = CloneAggregateDictionary( loFormulaBeforeDelete.IsAggregate );

            // The delete gets the caller's (or looked-up) position together with the key of the
            // row actually fetched.
            loArea.DeleteMeasureFormula( lsMeasIdnt, liIList, loFormulaBeforeDelete.SessionUniqueKey );
            // The delete is confirmed by searching for the key again; if it is still found, the
            // operation fails.
            if ( FindAreaMeasureFormulaIndex( loArea, lsMeasIdnt, loFormulaBeforeDelete.SessionUniqueKey ) >= 0 )
                return MShOperationResult.Fail( "Формула не была удалена: после DeleteMeasureFormula строка все еще найдена." );

            JObject loResult = new JObject();
            SetAreaLikeEditedObjectOutput( loResult, lsGnCode );
            loResult[ "measIdnt" ] = lsMeasIdnt;
            loResult[ "iList" ] = liActualIListBeforeDelete;
            loResult[ "sessionUniqueKey" ] = loFormulaBeforeDelete.SessionUniqueKey;
            loResult[ "dictionaryValuesRestoreJson" ] = BuildAreaMeasureFormulaDeleteRestoreJson( lsMeasIdnt, liActualIListBeforeDelete, loFormulaBeforeDelete.SessionUniqueKey, lsOldFormula, lsOldComments, liOldExtHeader, loOldSelectionsSnapshot, loOldAggregateSnapshot );

            return MShOperationResult.Ok( "", loResult );
        }

        /// <summary>
        /// Moves one formula row to a new position and reports Cancelled when the row ends up where
        /// it started.
        /// </summary>
        private static MShOperationResult ExecuteMoveAreaMeasureFormulaOperation( MShOperationExecutionContext context )
        {
            string lsGnCode = GetOptionalString( context?.InputData, "gnCode" );
            if ( string.IsNullOrWhiteSpace( lsGnCode ) && context?.Target != null )
                lsGnCode = context.Target.ObjectId;

            if ( string.IsNullOrWhiteSpace( lsGnCode ) )
                return MShOperationResult.Fail( "Не задан код области данных для перемещения формулы.", "Некорректные аргументы операции." );

            MShArea loArea = FindAreaByCode( lsGnCode );
            if ( loArea == null )
                return MShOperationResult.Fail( "Не найдена область данных с кодом '" + lsGnCode + "'." );

            JObject loInput = context?.InputData;
            string lsMeasIdnt = GetOptionalString( loInput, "measIdnt" );
            if ( string.IsNullOrWhiteSpace( lsMeasIdnt ) )
                return MShOperationResult.Fail( "Не задан идентификатор переменной для перемещения формулы.", "Некорректные аргументы операции." );

            if ( !TryGetExistingAreaMeasureForFormulaOperation( loArea, lsMeasIdnt, out MShDicValue loMeasure, out string lsMeasureError ) )
                return MShOperationResult.Fail( lsMeasureError, "Проверка переменной перед перемещения формулы не пройдена." );

            if ( !TryGetInt64( loInput, "sessionUniqueKey", out long liTargetSessionUniqueKey ) )
                return MShOperationResult.Fail( "Не задан уникальный номер строки формулы sessionUniqueKey.", "Некорректные аргументы операции." );

            // The source position passed to MoveMeasFormula may come from the input, while
            // liOldList below is always the key-based current position used for the index
            // conversion and the no-change test.
            if ( !TryGetInteger( loInput, "iList", out int liSourceList ) )
                liSourceList = FindAreaMeasureFormulaIndex( loArea, lsMeasIdnt, liTargetSessionUniqueKey );

            if ( liSourceList < 0 )
                return MShOperationResult.Fail( "Не найдена исходная формула по sessionUniqueKey.", "Некорректные аргументы операции." );

            // iNewList is required; it is the final position the caller wants.
            if ( !TryGetInteger( loInput, "iNewList", out int liNewList ) )
                return MShOperationResult.Fail( "Не задана новая позиция формулы iNewList.", "Некорректные аргументы операции." );

            int liOldList = FindAreaMeasureFormulaIndex( loArea, lsMeasIdnt, liTargetSessionUniqueKey );
            if ( liOldList < 0 )
                return MShOperationResult.Fail( "Не найдена исходная формула для перемещения.", "Некорректные аргументы операции." );

            // The requested final index is converted, relative to the current position, into the
            // argument form that MoveMeasFormula takes.
            loArea.MoveMeasFormula( lsMeasIdnt, liSourceList, liTargetSessionUniqueKey, ConvertAxisFormatRuleFinalIndexToMoveArgument( liOldList, liNewList ) );

            // The real outcome is read back by key. A row that can no longer be found fails the
            // operation; a row at its old index returns Cancelled, even though the move call has
            // already run.
            int liActualIList = FindAreaMeasureFormulaIndex( loArea, lsMeasIdnt, liTargetSessionUniqueKey );
            if ( liActualIList < 0 )
                return MShOperationResult.Fail( "Формула была перемещена некорректно: после MoveMeasFormula строка не найдена." );

            if ( liOldList == liActualIList )
                return MShOperationResult.Cancelled( "Позиция формулы не изменилась." );

            JObject loResult = new JObject();
            SetAreaLikeEditedObjectOutput( loResult, lsGnCode );
            loResult[ "measIdnt" ] = lsMeasIdnt;
            loResult[ "iList" ] = liActualIList;
            loResult[ "oldIList" ] = liOldList;
            loResult[ "sessionUniqueKey" ] = liTargetSessionUniqueKey;
            loResult[ "formulasAfter" ] = BuildAreaMeasureFormulaState( loArea, lsMeasIdnt );
            // The restore payload stores the key and the position the row had before the move.
            loResult[ "dictionaryValuesRestoreJson" ] = BuildAreaMeasureFormulaMoveRestoreJson( lsMeasIdnt, liTargetSessionUniqueKey, liOldList );

            return MShOperationResult.Ok( "", loResult );
        }

        /// <summary>
        /// Replaces the selections and per-dictionary aggregate flags of one formula row with the
        /// values from the input.
        /// </summary>
        private static MShOperationResult ExecuteSetAreaMeasureFormulaSelectionsOperation( MShOperationExecutionContext context )
        {
            string lsGnCode = GetOptionalString( context?.InputData, "gnCode" );
            if ( string.IsNullOrWhiteSpace( lsGnCode ) && context?.Target != null )
                lsGnCode = context.Target.ObjectId;

            if ( string.IsNullOrWhiteSpace( lsGnCode ) )
                return MShOperationResult.Fail( "Не задан код области данных для установки отборов формулы.", "Некорректные аргументы операции." );

            MShArea loArea = FindAreaByCode( lsGnCode );
            if ( loArea == null )
                return MShOperationResult.Fail( "Не найдена область данных с кодом '" + lsGnCode + "'." );

            JObject loInput = context?.InputData;
            string lsMeasIdnt = GetOptionalString( loInput, "measIdnt" );
            if ( string.IsNullOrWhiteSpace( lsMeasIdnt ) )
                return MShOperationResult.Fail( "Не задан идентификатор переменной для установки отборов формулы.", "Некорректные аргументы операции." );

            if ( !TryGetExistingAreaMeasureForFormulaOperation( loArea, lsMeasIdnt, out MShDicValue loMeasure, out string lsMeasureError ) )
                return MShOperationResult.Fail( lsMeasureError, "Проверка переменной перед установки отборов формулы не пройдена." );

            if ( !TryGetInt64( loInput, "sessionUniqueKey", out long liTargetSessionUniqueKey ) )
                return MShOperationResult.Fail( "Не задан уникальный номер строки формулы sessionUniqueKey.", "Некорректные аргументы операции." );

            if ( !TryGetInteger( loInput, "iList", out int liIList ) )
                liIList = FindAreaMeasureFormulaIndex( loArea, lsMeasIdnt, liTargetSessionUniqueKey );

            if ( liIList < 0 )
                return MShOperationResult.Fail( "Не найдена формула для установки отборов по sessionUniqueKey.", "Некорректные аргументы операции." );

            MShMeasFormula loCurrentFormula = loArea.GetMeasFormula( lsMeasIdnt, liIList, liTargetSessionUniqueKey );
            if ( loCurrentFormula == null )
                return MShOperationResult.Fail( "Не найдена формула для установки отборов.", "Некорректные аргументы операции." );

            // The current selections and aggregate flags are cloned first; they go into the
            // restore payload after the row has been overwritten.
            List<MShSelection> loOldSelectionsSnapshot = CloneSelections( loCurrentFormula.Selections );
            Dictionary<string, bool> loOldAggregateSnapshot = CloneAggregateDictionary( loCurrentFormula.IsAggregate );

            // Selections come only from the input, and the structure check decides what is
            // accepted. There is no fallback to the current selections here, unlike the hierarchy
            // toggle below.
            List<MShSelection> loSelections = ReadSelections( loInput, "selections" );
            if ( !ValidateSelectionListStructure( loSelections, out string lsSelectionError ) )
                return MShOperationResult.Fail( lsSelectionError, "Некорректные отборы формулы." );

            Dictionary<string, bool> loAggregateDictionary = ReadAggregateDictionary( loInput, "isAggregate" );

            // The new selections and aggregate dictionary are written to the row addressed by both
            // position and key.
            loArea.SetMeasureFormulaDicSelections( lsMeasIdnt, liIList, loSelections, loAggregateDictionary, liTargetSessionUniqueKey );

            MShMeasFormula loChangedFormula = loArea.GetMeasFormula( lsMeasIdnt, liIList, liTargetSessionUniqueKey );
            if ( loChangedFormula == null )
                return MShOperationResult.Fail( "После установки отборов формула не найдена." );

            JObject loResult = new JObject();
            SetAreaLikeEditedObjectOutput( loResult, lsGnCode );
            loResult[ "measIdnt" ] = lsMeasIdnt;
            // The reported position is recomputed by key. The two following lines read it back
            // from loResult, so "iList", "formulaState" and the restore payload all use the same
            // index.
            loResult[ "iList" ] = FindAreaMeasureFormulaIndex( loArea, lsMeasIdnt, loChangedFormula.SessionUniqueKey );
            loResult[ "sessionUniqueKey" ] = loChangedFormula.SessionUniqueKey;
            loResult[ "formulaState" ] = BuildAreaMeasureFormulaStateItem( loChangedFormula, loResult.Value<int>( "iList" ) );
            loResult[ "formulasAfter" ] = BuildAreaMeasureFormulaState( loArea, lsMeasIdnt );
            loResult[ "dictionaryValuesRestoreJson" ] = BuildAreaMeasureFormulaSelectionsRestoreJson( lsMeasIdnt, loResult.Value<int>( "iList" ),
                loChangedFormula.SessionUniqueKey, loOldSelectionsSnapshot, loOldAggregateSnapshot );

            return MShOperationResult.Ok( "", loResult );
        }

        /// <summary>
        /// Sets the hierarchy-calculation (aggregate) flag for one dictionary code on one formula
        /// row, keeping the row's other selections and flags. It then marks the area as changed in
        /// the model's update statuses.
        /// </summary>
        private static MShOperationResult ExecuteToggleAreaMeasureFormulaHierarchyCalculationOperation( MShOperationExecutionContext context )
        {
            string lsGnCode = GetOptionalString( context?.InputData, "gnCode" );
            if ( string.IsNullOrWhiteSpace( lsGnCode ) && context?.Target != null )
                lsGnCode = context.Target.ObjectId;

            if ( string.IsNullOrWhiteSpace( lsGnCode ) )
                return MShOperationResult.Fail( "Не задан код области данных для включения/выключения расчета иерархии.", "Некорректные аргументы операции." );

            MShArea loArea = FindAreaByCode( lsGnCode );
            if ( loArea == null )
                return MShOperationResult.Fail( "Не найдена область данных с кодом '" + lsGnCode + "'." );

            JObject loInput = context?.InputData;
            string lsMeasIdnt = GetOptionalString( loInput, "measIdnt" );
            string lsDicCode = GetOptionalString( loInput, "dicCode" );
            // Both the measure identifier and the dictionary code whose flag is switched are
            // required.
            if ( string.IsNullOrWhiteSpace( lsMeasIdnt ) || string.IsNullOrWhiteSpace( lsDicCode ) )
                return MShOperationResult.Fail( "Не задан идентификатор переменной или код справочника для изменения расчета иерархии.", "Некорректные аргументы операции." );

            if ( !TryGetExistingAreaMeasureForFormulaOperation( loArea, lsMeasIdnt, out MShDicValue loMeasure, out string lsMeasureError ) )
                return MShOperationResult.Fail( lsMeasureError, "Проверка переменной перед изменением расчета иерархии не пройдена." );

            if ( !TryGetInt64( loInput, "sessionUniqueKey", out long liTargetSessionUniqueKey ) )
                return MShOperationResult.Fail( "Не задан sessionUniqueKey формулы.", "Некорректные аргументы операции." );

            if ( !TryGetInteger( loInput, "iList", out int liIList ) )
                liIList = FindAreaMeasureFormulaIndex( loArea, lsMeasIdnt, liTargetSessionUniqueKey );

            if ( liIList < 0 )
                return MShOperationResult.Fail( "Не найдена формула для изменения расчета иерархии по sessionUniqueKey.", "Некорректные аргументы операции." );

            // The new flag value is required and must read as a boolean.
            if ( !TryGetBoolean( loInput, "isAggregateValue", out bool lbNewIsAggregate ) )
                return MShOperationResult.Fail( "Не задано новое значение признака расчета иерархии.", "Некорректные аргументы операции." );

            MShMeasFormula loCurrentFormula = loArea.GetMeasFormula( lsMeasIdnt, liIList, liTargetSessionUniqueKey );
            if ( loCurrentFormula == null )
                return MShOperationResult.Fail( "Не найдена формула для изменения расчета иерархии.", "Некорректные аргументы операции." );

            List<MShSelection> loOldSelectionsSnapshot = CloneSelections( loCurrentFormula.Selections );
            Dictionary<string, bool> loOldAggregateSnapshot = CloneAggregateDictionary( loCurrentFormula.IsAggregate );

            // When the input has no selections, the row's current ones are kept (or an empty list
            // when it has none), so changing one flag does not drop the row's existing selections.
            List<MShSelection> loSelections = ReadSelections( loInput, "selections" );
            if ( loSelections == null )
                loSelections = CloneSelections( loCurrentFormula.Selections ) ?? new List<MShSelection>();

            if ( !ValidateSelectionListStructure( loSelections, out string lsSelectionError ) )
                return MShOperationResult.Fail( lsSelectionError, "Некорректные отборы формулы." );

            // The aggregate dictionary falls back in order: input, then a copy of the row's
            // current flags, then an empty dictionary.
            Dictionary<string, bool> loAggregateDictionary = ReadAggregateDictionary( loInput, "isAggregate" )
                ?? CloneAggregateDictionary( loCurrentFormula.IsAggregate ) ?? new Dictionary<string, bool>();

            // The flag for dicCode overrides any value the input gave for that key. For example,
            // input {"D1":true} with dicCode "D2" and value false gives {"D1":true,"D2":false}.
            loAggregateDictionary[ lsDicCode ] = lbNewIsAggregate;
            loArea.SetMeasureFormulaDicSelections( lsMeasIdnt, liIList, loSelections, loAggregateDictionary, liTargetSessionUniqueKey );

            MShMeasFormula loChangedFormula = loArea.GetMeasFormula( lsMeasIdnt, liIList, liTargetSessionUniqueKey );
            if ( loChangedFormula == null )
                return MShOperationResult.Fail( "После изменения расчета иерархии формула не найдена." );

            // Each link from the add-in to the general model is checked for null. If any is
            // missing, the status marking is skipped and the operation still succeeds.
            MSHGeneralObjects loGeneral = Globals.ThisAddIn == null || Globals.ThisAddIn.RepositoryDev == null || Globals.ThisAddIn.RepositoryDev.Model == null
                ? null
                : Globals.ThisAddIn.RepositoryDev.Model.General;
            if ( loGeneral != null )
            {
                // UpdateStatuses is created on first use, so SetUpdate always has a target.
                if ( loGeneral.UpdateStatuses == null )
                    loGeneral.UpdateStatuses = new MShUpdateStatuses();

                MSHGnTypes loTargetType = GetAreaLikeGnType( lsGnCode );
                // Areas of type TableData are marked as TableData updates; every other type is
                // marked as a Navigator update. The selections operation above does no such
                // marking.
                loGeneral.UpdateStatuses.SetUpdate( lsGnCode, loTargetType == MSHGnTypes.TableData ? MSHUpdateObject.TableData : MSHUpdateObject.Navigator );
            }

            JObject loResult = new JObject();
            SetAreaLikeEditedObjectOutput( loResult, lsGnCode );
            loResult[ "measIdnt" ] = lsMeasIdnt;
            loResult[ "dicCode" ] = lsDicCode;
            loResult[ "isAggregateValue" ] = lbNewIsAggregate;
            loResult[ "iList" ] = FindAreaMeasureFormulaIndex( loArea, lsMeasIdnt, loChangedFormula.SessionUniqueKey );
            loResult[ "sessionUniqueKey" ] = loChangedFormula.SessionUniqueKey;
            loResult[ "formulaState" ] = BuildAreaMeasureFormulaStateItem( loChangedFormula, loResult.Value<int>( "iList" ) );
            loResult[ "formulasAfter" ] = BuildAreaMeasureFormulaState( loArea, lsMeasIdnt );
            loResult[ "dictionaryValuesRestoreJson" ] = BuildAreaMeasureFormulaSelectionsRestoreJson( lsMeasIdnt, loResult.Value<int>( "iList" ),
                loChangedFormula.SessionUniqueKey, loOldSelectionsSnapshot, loOldAggregateSnapshot );

            return MShOperationResult.Ok( "", loResult );
        }

        /// <summary>
        /// Sets or clears the filter expression of the horizontal (X) or vertical (Y) axis of an
        /// area. The filter comes either from the input or, for UI-launched requests only, from a
        /// modal filter dialog.
        /// </summary>
        private static MShOperationResult ExecuteSetAreaFilterOperation( MShOperationExecutionContext context, bool isHorizontal )
        {
            string lsGnCode = GetOptionalString( context?.InputData, "gnCode" );
            if ( string.IsNullOrWhiteSpace( lsGnCode ) && context?.Target != null )
                lsGnCode = context.Target.ObjectId;

            // The axis word fills the user-facing messages for whichever axis is being set.
            string lsAxisName = isHorizontal ? "горизонтали" : "вертикали";
            if ( string.IsNullOrWhiteSpace( lsGnCode ) )
                return MShOperationResult.Fail( "Не задан код области данных для установки фильтра по " + lsAxisName + ".", "Некорректные аргументы операции." );

            MShArea loArea = FindAreaByCode( lsGnCode );
            if ( loArea == null )
                return MShOperationResult.Fail( "Не найдена область данных с кодом '" + lsGnCode + "'." );

            MShFilterExpression loFilter = null;
            // Unlike the case-insensitive lookups in the edit handler, this indexer matches
            // "axisFilterExpression" only by exact key.
            JToken loFilterToken = context?.InputData == null
                ? null
                : context.InputData[ "axisFilterExpression" ];

            // When the key is present, an explicit JSON null clears the axis filter, and any other
            // value is deserialized into MShFilterExpression.
            if ( loFilterToken != null )
            {
                loFilter = loFilterToken.Type == JTokenType.Null
                    ? null
                    : loFilterToken.ToObject<MShFilterExpression>();
            }
            else
            {
                // When the key is absent, only a request launched from the UI may go on to the
                // dialog; requests from any other source, or with no request at all, fail.
                if ( context == null || context.Request == null || context.Request.Source != MShOperationLaunchSource.UI )
                    return MShOperationResult.Fail( "Не передан axisFilterExpression для установки/очистки фильтра по " + lsAxisName + ".", "Некорректные аргументы операции." );

                MShAxis loAxis = isHorizontal ? loArea.AxisX : loArea.AxisY;
                string lsCaption = isHorizontal ? "Фильтр по горизонтали" : "Фильтр по вертикали";

                // The dialog is modal and is disposed by the using block. Its result is read
                // before disposal, and closing without confirming (IsEnter false) returns
                // Cancelled with no change to the area.
                using ( AxisFilterForm loEdit = new AxisFilterForm( Globals.ThisAddIn.RepositoryDev, loAxis, loArea.GetWorkbookCode(), lsCaption ) )
                {
                    loEdit.ShowDialog();
                    if ( !loEdit.IsEnter )
                        return MShOperationResult.Cancelled( "Установка фильтра по " + lsAxisName + " области данных отменена пользователем." );

                    loFilter = loEdit.ResultFilterExpression;
                }
            }

            // The chosen expression, which may be null, replaces the axis's current filter.
            if ( isHorizontal )
                loArea.AxisXFilterExpression = loFilter;
            else
                loArea.AxisYFilterExpression = loFilter;

            JObject loResult = new JObject();
            SetAreaLikeEditedObjectOutput( loResult, lsGnCode );
            loResult[ "axis" ] = isHorizontal ? "X" : "Y";
            // Unlike the formula handlers, which return an empty message, this success result
            // carries a user-facing message.
            return MShOperationResult.Ok( "Фильтр по " + lsAxisName + " области данных успешно установлен.", loResult );
        }
    }
}
