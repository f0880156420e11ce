using System;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Both settings are static and shared by every caller, so set iStart and NField before each
    /// sort that uses CompareRow.
    /// </summary>
    public static class MSHCompare
    {
        /// <summary>
        /// Количество первых элементов в списках х и у для сравнения
        /// </summary>
        public static int NField;

        /// <summary>
        /// Номер первого поля в строках, вовлеченных в сравнение
        /// </summary>
        public static int iStart;
        /// <summary>
        /// Сравнение двух строк независимо - элементами.
        /// Сравнивается начиная с элемента iStart и в пределах первых длин списков NField
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public static int CompareRow(object[] x, object[] y)
        {
            int Res = 0;
            // Stops at the first element that differs. A non-null element sorts after a null one,
            // and two nulls count as equal. Non-null elements must be strings because of the cast.
            // For example, iStart=1 and NField=3 compare only elements 1 and 2.
            for (int i = iStart; i < NField && Res == 0; i++)
                if (x[i] != null && y[i] != null)
                    Res = ((string)x[i]).CompareTo((string)y[i]);
                else
                if (x[i] != null)
                    Res = (+1);
                else
                if (y[i] != null)
                    Res = (-1);
            return Res;
        }
    }
}
