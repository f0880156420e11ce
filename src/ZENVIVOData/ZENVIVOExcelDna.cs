/*
 * Caches indicator values loaded from storage and looks them up by a variable number of string key
 * parts. The cache is keyed by spreadsheet file name, then by (scenario, indicator identifier).
 * Each entry holds the number of key parts and a dictionary whose key tuple has exactly that many
 * strings. GetValue looks in the cache first. On a miss it loads the whole indicator once through
 * LoadScenMeasData and then looks again. Entries stay until WrkBkCashDelete removes a file's whole
 * cache.
 */
using ElveBex.DraroTro;
using System;
using System.Collections.Generic;
using System.Data;

namespace ElveBex.ZENVIVOData
{
  public class ZENVIVOExcelDna
  {
    //--- Dictionary<Имя Файла ЭТ, Dictionary<(Сценарий, Идентификатор показателя), (Данные получены при расчете(CalcScen), Количество полей идентификатора строки, Данные)>()
    Dictionary<string, Dictionary<(string, string), (bool, int, object)>> ExcelDnaCash = new Dictionary<string, Dictionary<(string, string), (bool, int, object)>>();
    /// <summary>
    /// Получение значения из кэша
    /// </summary>
    /// <param name="FileName"></param>
    /// <param name="Scen"></param>
    /// <param name="MeasIdnt"></param>
    /// <param name="DVs"></param>
    public object[] GetValue(ZenviVoFullModel FModel, string FileName, string Scen, string MeasIdnt, params string[] DVs)
    {
      (bool CalcScen, bool Ret, object Data) = GetValueWOLoading(FileName, Scen, MeasIdnt, DVs);

      // CalcScen is true only for an entry that LoadScenMeasData stored, so false means this
      // scenario and indicator are not cached for the file yet.
      if (!CalcScen)
      {  // В кэше показателя нет. создание кэша и повторная выборка 
        // A failed load stores nothing for the pair, so the next call for it tries loading again.
        if (LoadScenMeasData(FModel, FileName, Scen, MeasIdnt))
        {
          (CalcScen, Ret, Data) = GetValueWOLoading(FileName, Scen, MeasIdnt, DVs);
          if (Ret)
            return new object[] { "OK", Data };
          else
            return new object[] { "ERR", 0 };
        }
        else
          return new object[] { "ERR", 0 };
      }
      else
      { // Возвращаем результат 
        // The entry is already cached, so a row key missing from it returns "ERR" without
        // reloading. A row whose value was DBNull returns "OK" with null.
        if (Ret)
          return new object[] { "OK", Data };
        else
          return new object[] { "ERR", 0 };
      }
    }

    /// <summary>
    /// Получить значение без загрузки БД
    /// </summary>
    /// <param name="FileName"></param>
    /// <param name="Scen"></param>
    /// <param name="MeasIdnt"></param>
    /// <param name="DVs"></param>
    /// <returns></returns>
    private (bool, bool, object) GetValueWOLoading(string FileName, string Scen, string MeasIdnt, params string[] DVs)
    {
      object Data = null;
      bool Ret = false;
      bool CalcScen = false;

      // Both levels must exist. Otherwise the method returns (false, false, null), and GetValue
      // treats that as a cache miss.
      if (ExcelDnaCash.TryGetValue(FileName, out var CashODS) && CashODS.TryGetValue((Scen, MeasIdnt), out var CashMS))
      {
        CalcScen = CashMS.Item1;
        // Item2 is the number of key columns recorded at load time. It picks which dictionary type
        // Item3 is cast back to, matching the type stored for that count in LoadScenMeasData.
        switch (CashMS.Item2)
        {
          // DVs must have at least Item2 elements, or indexing throws. Extra elements are ignored.
          // For example, with Item2 = 2 and DVs ("A", "B", "C"), the lookup key is ("A", "B").
          case 1:
            // Ret is set only when the key exists. The stored value itself may be null.
            if (((Dictionary<string, object>)CashMS.Item3).TryGetValue(DVs[0], out Data)) Ret = true;
            break;
          case 2:
            if (((Dictionary<(string, string), object>)CashMS.Item3).TryGetValue((DVs[0], DVs[1]), out Data)) Ret = true;
            break;
          case 3:
            if (((Dictionary<(string, string, string), object>)CashMS.Item3).TryGetValue((DVs[0], DVs[1], DVs[2]), out Data)) Ret = true;
            break;
          case 4:
            if (((Dictionary<(string, string, string, string), object>)CashMS.Item3).TryGetValue((DVs[0], DVs[1], DVs[2], DVs[3]), out Data)) Ret = true;
            break;
          case 5:
            if (((Dictionary<(string, string, string, string, string), object>)CashMS.Item3).TryGetValue((DVs[0], DVs[1], DVs[2], DVs[3], DVs[4]), out Data)) Ret = true;
            break;
          case 6:
            if (((Dictionary<(string, string, string, string, string, string), object>)CashMS.Item3).TryGetValue((DVs[0], DVs[1], DVs[2], DVs[3], DVs[4], DVs[5]), out Data)) Ret = true;
            break;
          case 7:
            if (((Dictionary<(string, string, string, string, string, string, string), object>)CashMS.Item3).TryGetValue((DVs[0], DVs[1], DVs[2], DVs[3], DVs[4], DVs[5], DVs[6]), out Data)) Ret = true;
            break;
          case 8:
            if (((Dictionary<(string, string, string, string, string, string, string, string), object>)CashMS.Item3).TryGetValue((DVs[0], DVs[1], DVs[2], DVs[3], DVs[4], DVs[5], DVs[6], DVs[7]), out Data)) Ret = true;
            break;
          case 9:
            if (((Dictionary<(string, string, string, string, string, string, string, string, string), object>)CashMS.Item3).TryGetValue((DVs[0], DVs[1], DVs[2], DVs[3], DVs[4], DVs[5], DVs[6], DVs[7], DVs[8]), out Data)) Ret = true;
            break;
          case 10:
            if (((Dictionary<(string, string, string, string, string, string, string, string, string, string), object>)CashMS.Item3).TryGetValue((DVs[0], DVs[1], DVs[2], DVs[3], DVs[4], DVs[5], DVs[6], DVs[7], DVs[8], DVs[9]), out Data)) Ret = true;
            break;
          case 11:
            if (((Dictionary<(string, string, string, string, string, string, string, string, string, string, string), object>)CashMS.Item3).TryGetValue((DVs[0], DVs[1], DVs[2], DVs[3], DVs[4], DVs[5], DVs[6], DVs[7], DVs[8], DVs[9], DVs[10]), out Data)) Ret = true;
            break;
        }
      }

      return (CalcScen, Ret, Data);
    }
    /// <summary>
    /// Загрузка строк показателей в кэш
    /// </summary>
    /// <param name="FModel"></param>
    /// <param name="FileName"></param>
    /// <param name="Scen"></param>
    /// <param name="MeasIdnt"></param>
    /// <returns></returns>
    private bool LoadScenMeasData(ZenviVoFullModel FModel, string FileName, string Scen, string MeasIdnt)
    {
      bool Ret=false;
      int Result = 0;
      ZENVIVOStorage Storage;
      string Mess;
      DataTable MsData;

      // Both storage calls return 0 on success. Any other code leaves Ret false and caches
      // nothing.
      if ((Result= Globals.ThisAddIn.TryGetStorage(FModel, out Storage, out Mess))==0)
      {
        if ((Result = Storage.LoadStorageMeasData(FModel, Scen, MeasIdnt, out MsData, out Mess)) == 0)
        {
          if (MsData != null)
          {
            int Cnt;
            // Column 0 holds the value and columns 1 to Cnt hold the row key parts. A table with
            // only one column gives Cnt = 0 and is not cached.
            if ((Cnt = MsData.Columns.Count - 1) > 0)
            {
              // The per-file dictionary is created before the switch. If Cnt is above 11, it is
              // left empty and Ret stays false.
              if (!ExcelDnaCash.TryGetValue(FileName, out var CashODS)) ExcelDnaCash[FileName] = CashODS = new Dictionary<(string, string), (bool, int, object)>();

              // Each case builds a dictionary keyed by a tuple of Cnt strings. Tuples of eight or
              // more elements compare element by element, just like the shorter ones.
              switch (Cnt)
              {
                case 1:
                  var Data1 = new Dictionary<string, object>();
                  // Each key part goes through Convert.ToString. If two rows have the same key,
                  // the later row overwrites the earlier one. DBNull values are stored as null.
                  foreach (DataRow dr in MsData.Rows) Data1[Convert.ToString(dr[1])] = dr[0] == DBNull.Value ? null : dr[0];
                  // Storing the entry with true marks the pair as loaded for GetValueWOLoading.
                  CashODS[(Scen, MeasIdnt)] = (true, Cnt, Data1);
                  Ret = true;
                  break;
                case 2:
                  var Data2 = new Dictionary<(string, string), object>();
                  foreach (DataRow dr in MsData.Rows) Data2[(Convert.ToString(dr[1]), Convert.ToString(dr[2]))] = dr[0] == DBNull.Value ? null : dr[0];
                  CashODS[(Scen, MeasIdnt)] = (true, Cnt, Data2);
                  Ret = true;
                  break;
                case 3:
                  var Data3 = new Dictionary<(string, string, string), object>();
                  foreach (DataRow dr in MsData.Rows) Data3[(Convert.ToString(dr[1]), Convert.ToString(dr[2]), Convert.ToString(dr[3]))] = dr[0] == DBNull.Value ? null : dr[0];
                  CashODS[(Scen, MeasIdnt)] = (true, Cnt, Data3);
                  Ret = true;
                  break;
                case 4:
                  var Data4 = new Dictionary<(string, string, string, string), object>();
                  foreach (DataRow dr in MsData.Rows) Data4[(Convert.ToString(dr[1]), Convert.ToString(dr[2]), Convert.ToString(dr[3]), Convert.ToString(dr[4]))] = dr[0] == DBNull.Value ? null : dr[0];
                  CashODS[(Scen, MeasIdnt)] = (true, Cnt, Data4);
                  Ret = true;
                  break;
                case 5:
                  var Data5 = new Dictionary<(string, string, string, string, string), object>();
                  foreach (DataRow dr in MsData.Rows) Data5[(Convert.ToString(dr[1]), Convert.ToString(dr[2]), Convert.ToString(dr[3]), Convert.ToString(dr[4]), Convert.ToString(dr[5]))] = dr[0] == DBNull.Value ? null : dr[0];
                  CashODS[(Scen, MeasIdnt)] = (true, Cnt, Data5);
                  Ret = true;
                  break;
                case 6:
                  var Data6 = new Dictionary<(string, string, string, string, string, string), object>();
                  foreach (DataRow dr in MsData.Rows) Data6[(Convert.ToString(dr[1]), Convert.ToString(dr[2]), Convert.ToString(dr[3]), Convert.ToString(dr[4]), Convert.ToString(dr[5]), Convert.ToString(dr[6]))] = dr[0] == DBNull.Value ? null : dr[0];
                  CashODS[(Scen, MeasIdnt)] = (true, Cnt, Data6);
                  Ret = true;
                  break;
                case 7:
                  var Data7 = new Dictionary<(string, string, string, string, string, string, string), object>();
                  foreach (DataRow dr in MsData.Rows) Data7[(Convert.ToString(dr[1]), Convert.ToString(dr[2]), Convert.ToString(dr[3]), Convert.ToString(dr[4]), Convert.ToString(dr[5]), Convert.ToString(dr[6]), Convert.ToString(dr[7]))] = dr[0] == DBNull.Value ? null : dr[0];
                  CashODS[(Scen, MeasIdnt)] = (true, Cnt, Data7);
                  Ret = true;
                  break;
                case 8:
                  var Data8 = new Dictionary<(string, string, string, string, string, string, string, string), object>();
                  foreach (DataRow dr in MsData.Rows) Data8[(Convert.ToString(dr[1]), Convert.ToString(dr[2]), Convert.ToString(dr[3]), Convert.ToString(dr[4]), Convert.ToString(dr[5]), Convert.ToString(dr[6]), Convert.ToString(dr[7]), Convert.ToString(dr[8]))] = dr[0] == DBNull.Value ? null : dr[0];
                  CashODS[(Scen, MeasIdnt)] = (true, Cnt, Data8);
                  Ret = true;
                  break;
                case 9:
                  var Data9 = new Dictionary<(string, string, string, string, string, string, string, string, string), object>();
                  foreach (DataRow dr in MsData.Rows) Data9[(Convert.ToString(dr[1]), Convert.ToString(dr[2]), Convert.ToString(dr[3]), Convert.ToString(dr[4]), Convert.ToString(dr[5]), Convert.ToString(dr[6]), Convert.ToString(dr[7]), Convert.ToString(dr[8]), Convert.ToString(dr[9]))] = dr[0] == DBNull.Value ? null : dr[0];
                  CashODS[(Scen, MeasIdnt)] = (true, Cnt, Data9);
                  Ret = true;
                  break;
                case 10:
                  var Data10 = new Dictionary<(string, string, string, string, string, string, string, string, string, string), object>();
                  foreach (DataRow dr in MsData.Rows) Data10[(Convert.ToString(dr[1]), Convert.ToString(dr[2]), Convert.ToString(dr[3]), Convert.ToString(dr[4]), Convert.ToString(dr[5]), Convert.ToString(dr[6]), Convert.ToString(dr[7]), Convert.ToString(dr[8]), Convert.ToString(dr[9]), Convert.ToString(dr[10]))] = dr[0] == DBNull.Value ? null : dr[0];
                  CashODS[(Scen, MeasIdnt)] = (true, Cnt, Data10);
                  Ret = true;
                  break;
                case 11:
                  var Data11 = new Dictionary<(string, string, string, string, string, string, string, string, string, string, string), object>();
                  foreach (DataRow dr in MsData.Rows) Data11[(Convert.ToString(dr[1]), Convert.ToString(dr[2]), Convert.ToString(dr[3]), Convert.ToString(dr[4]), Convert.ToString(dr[5]), Convert.ToString(dr[6]), Convert.ToString(dr[7]), Convert.ToString(dr[8]), Convert.ToString(dr[9]), Convert.ToString(dr[10]), Convert.ToString(dr[11]))] = dr[0] == DBNull.Value ? null : dr[0];
                  CashODS[(Scen, MeasIdnt)] = (true, Cnt, Data11);
                  Ret = true;
                  break;
              }
            }

          }
        }
      }

      // True only when the table had between 1 and 11 key columns and was cached.
      return Ret;
    }

    /// <summary>
    /// Удаление файла Эксель ЭТ из кэша
    /// </summary>
    /// <param name="FileName"></param>
    public void WrkBkCashDelete(string FileName)
    {
      // Removing a file that isn't cached does nothing. A null FileName makes Dictionary.Remove
      // throw, and the empty catch swallows that.
      try
      {
        ExcelDnaCash.Remove(FileName);
      }
      catch { }
    }

  }
}
