using Excel = Microsoft.Office.Interop.Excel;
using System.Collections.Generic;
using System.Linq;

namespace ElveBex.DraroTro
{

  /// <summary>
  /// Параметры операции DimAddValues - добавление в измерения значения аналитических признаков
  /// и стыковки с измерениями более высокого класса иерархии
  /// </summary>
  [System.Serializable()]
  public class MShDimAddValuesParameters
  {
    /// <summary>
    /// Копирует данные в другой экземляр класса
    /// </summary>
    /// <param name="Dest">Экземпляр, куда данные копируются</param>
    public void Copy( MShDimAddValuesParameters Dest )
    {
      // Every setting has to be listed here. Clone builds on Copy, so a member left out keeps its
      // default value in the clone.
      Dest.IsAddDV = IsAddDV;
      Dest.IsAutoCode = IsAutoCode;
      Dest.IsCodeVisible = IsCodeVisible;

      // Reference members go through Clone instead of being assigned directly, and a null source
      // stays null on Dest.
      Dest.AutoCodePrefix = AutoCodePrefix == null ? null : AutoCodePrefix.Clone();
      // A new dictionary is built for Dest. The bool flag is copied by value, and a null filter
      // expression stays null.
      Dest.AttrValues = AttrValues == null ? null : AttrValues.ToDictionary( at => at.Key, at => ( at.Value.Item1,
                                                                             at.Value.Item2 == null ? null : at.Value.Item2.Clone() ) );
      // The (int, string) pair is a value tuple and copies by value, so only the MShData item goes
      // through Clone.
      Dest.HierParents = HierParents == null ? null : HierParents.ToDictionary( h => h.Key, h => ( h.Value.Item1,
                            ( h.Value.Item2.Item1, h.Value.Item2.Item2 ), h.Value.Item3 == null ? null : h.Value.Item3.Clone() ) );
    }

    /// <summary>
    /// Клонирует экземпляр класса
    /// </summary>
    /// <returns></returns>
    public MShDimAddValuesParameters Clone()
    {
      MShDimAddValuesParameters Tmp = new MShDimAddValuesParameters();
      Copy( Tmp );
      return Tmp;
    }

    /// <summary>
    /// Сериализация класса в JSON-строку
    /// </summary>
    /// <returns></returns>
    public string ToJson()
    {
      string jsonString = null;
      try
      {
        // Any serialization exception is swallowed here, so callers receive null instead of an
        // exception.
        jsonString = Newtonsoft.Json.JsonConvert.SerializeObject( this );
      }
      catch
      {
      }
      return jsonString;
    }

    /// <summary>
    /// Изменения кодов для ссылок на измерения и характеристики, используемых в правилах для измерений
    /// </summary>
    /// <param name="GnMp">Справочник соответствия кодов измерений до изменения их на новые коды</param>
    /// <param name="MeasMp">Справочник кодов характеристик измерений</param>
    /// <returns>Истину, если были изменения, Ложь - в противном случае</returns>
    public bool ChangeCodes( Dictionary<string, string> GnMp, Dictionary<string, string> MeasMp )
    {
      bool IsChanged = false;
      if ( AutoCodePrefix != null )
        IsChanged |= AutoCodePrefix.ChangeCodes( GnMp, MeasMp );

      // Keys are remapped into a new dictionary. If two old keys map to the same new code, the
      // later entry overwrites the earlier one without error.
      var NewAttrValues = new Dictionary<string, (bool, MShFilterExpression)>();
      foreach ( var av in AttrValues )
      {
        var fltr = av.Value.Item2;
        if ( fltr != null )
          IsChanged |= fltr.ChangeCodes( GnMp, MeasMp );
        if ( av.Key != null && GnMp.TryGetValue( av.Key, out string GeneralCode ) )
        {
          NewAttrValues[GeneralCode] = (av.Value.Item1, fltr);
          // A key found in GnMp counts as a change even when it maps to the same code.
          IsChanged = true;
        }
        else
          NewAttrValues[av.Key] = (av.Value.Item1, fltr);
      }
      // The property now holds a new dictionary, so references to the old one still see the old
      // keys.
      AttrValues = NewAttrValues;

      var NewHierParnts = new Dictionary<string, (bool, (int, string), MShData)>();
      foreach ( var hp in HierParents )
      {
        // The MShData object is changed in place and reused in the new dictionary rather than
        // copied.
        MShData FltrRule = hp.Value.Item3;
        if ( FltrRule != null )
          IsChanged |= FltrRule.ChangeCodes( GnMp, MeasMp );
        if ( hp.Key != null && GnMp.TryGetValue( hp.Key, out string GeneralCode ) )
        {
          NewHierParnts[GeneralCode] = (hp.Value.Item1, hp.Value.Item2, FltrRule);
          IsChanged = true;
        }
        else
          NewHierParnts[hp.Key] = (hp.Value.Item1, hp.Value.Item2, FltrRule);
      }
      HierParents = NewHierParnts;

      return IsChanged;
    }

    /// <summary>
    /// Нужно ли добавлять значения аналитических признаков
    /// </summary>
    public bool IsAddDV { get; set; } = false;

    /// <summary>
    /// Связано ли автоматическое назначение кода для объекта
    /// </summary>
    public bool IsAutoCode { get; set; } = false;

    /// <summary>
    /// Видимость кодов измерений
    /// </summary>
    public bool IsCodeVisible { get; set; } = true;

    /// <summary>
    /// Префикс для автоматического назначения кодов объектов для выгружаемых значений
    /// </summary>
    public MShFilterExpression AutoCodePrefix { get; set; } = null;

    /// <summary>
    /// Описание свойств измерений - определение признака видимости и выражения для
    /// назначения значения аналитического признака
    /// </summary>
    public Dictionary<string, (bool, MShFilterExpression)> AttrValues { get; set; } = new Dictionary<string, (bool, MShFilterExpression)>();

    /// <summary>
    /// Описание стыковки с иерархией
    /// </summary>
    public Dictionary<string, (bool, (int, string), MShData)> HierParents { get; set; } = new Dictionary<string, (bool, (int, string), MShData)>();
  }
}
