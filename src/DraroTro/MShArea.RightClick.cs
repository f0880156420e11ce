using Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElveBex.DraroTro
{
    public partial class MShArea : MShObject
    {
        /// <summary>
        /// Правая кнопка мыши в области: в контекстное меню ячеек ("Cell") добавляются пункты области.
        /// Шапка по X/Y (AreaRangeInd 1/2) - добавление и изменение/удаление значений справочника шапки
        /// (доступны, если у справочника разрешено добавление значений); ячейка данных (3) - копирование
        /// идентификатора ячейки и функции GetAETVal в буфер обмена. Возвращает true, если ячейка в области.
        /// </summary>
        public bool RightClick(Excel.Worksheet ExlSht, Excel.Range Target)
        {
            if (ExecData == null || ExecData.Rng == null) return false;
            MShRange Rng = ExecData.Rng;
            AreaRangeInd = Rng.IsInRange(ExlSht, Target, 1) ? 1 : Rng.IsInRange(ExlSht, Target, 2) ? 2 : Rng.IsInRange(ExlSht, Target, 3) ? 3 : 0;
            if (AreaRangeInd == 0) return false;

            Globals.ThisAddIn.TargetCell = Target;
            CommandBar Menu = Globals.ThisAddIn.ResetContextMenu();
            if (AreaRangeInd == 3)
            {
                AddMenuButton(Menu, "Копировать идентификатор ячейки", true).Click += MenuOnQDR;
                AddMenuButton(Menu, "Копировать функцию GetAETVal", false).Click += MenuOnFunDNA;
            }
            else
            {
                CommandBarButton Add = AddMenuButton(Menu, "Добавить значение справочника", true);
                Add.Enabled = IsEnableMenuItem(ExlSht, Target, "MItemAddDV");
                Add.Click += MenuOnAddDV;
                CommandBarButton Edit = AddMenuButton(Menu, "Изменить / удалить значения справочника", false);
                Edit.Enabled = IsEnableMenuItem(ExlSht, Target, "MItemDeleteDV");
                Edit.Click += MenuOnEditDeleteDV;
            }
            return true;
        }

        private static CommandBarButton AddMenuButton(CommandBar Menu, string Caption, bool BeginGroup)
        {
            CommandBarButton Btn = (CommandBarButton)Menu.Controls.Add(MsoControlType.msoControlButton, System.Type.Missing, System.Type.Missing, System.Type.Missing, true);
            Btn.Caption = Caption;
            Btn.BeginGroup = BeginGroup;
            return Btn;
        }
    }
}
