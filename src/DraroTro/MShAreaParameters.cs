using Excel = Microsoft.Office.Interop.Excel;
using System.Drawing;

namespace ElveBex.DraroTro
{
  /// <summary>
  /// Параметры размещения области
  /// </summary>
  [System.Serializable()]
  public class MShAreaParameters
  {
    /// <summary>
    /// начиная с какой строки Excel выводить область?
    /// </summary>
    private int  prop_ShiftRow = 1;
    /// <summary>
    /// Свойства для доступа к закрытой переменной prop_ShiftRow
    /// </summary>
    [System.ComponentModel.ReadOnly( false )]
    [LocalizedDescription( "ArParProp_ShiftRow_Desc", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedCategory( "ArParCat_SheetDisplay", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedDisplayName( "ArParProp_ShiftRow", typeof( ResourcesLang.ForPropertyGrid ) )]
    public int ShiftRow
    {
      // Excel row numbers start at 1, so the default of 1 is the top row of the sheet. The setter
      // stores any value without a check, including 0 or negative numbers.
      get { return prop_ShiftRow; }
      set { prop_ShiftRow = value; }
    }
    /// <summary>
    /// начиная с какого столбца на листе Excel выводить область
    /// </summary>
    public int prop_FirstColumn = 1;
    /// <summary>
    /// Свойства для доступа к закрытой переменной prop_FirstColumn
    /// </summary>
    [System.ComponentModel.ReadOnly( false )]
    [LocalizedDescription( "ArParProp_FirstColumn_Desc", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedCategory( "ArParCat_SheetDisplay", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedDisplayName( "ArParProp_FirstColumn", typeof( ResourcesLang.ForPropertyGrid ) )]
    public int FirstColumn
    {
      // Column numbers are also 1-based, so the default of 1 is column A. The field is public, so
      // it can be written around this property, and neither path checks the range.
      get { return prop_FirstColumn; }
      set { prop_FirstColumn = value; }
    }
    /// <summary>
    /// Объединение ячеек в горизонтальном направлении?
    /// </summary>
    public bool prop_IsCellJoinX = true;
    /// <summary>
    /// Свойства для доступа к закрытой переменной prop_IsCellJoinX
    /// </summary>
    [System.ComponentModel.ReadOnly( false )]
    [LocalizedDescription( "ArParProp_IsCellJoinX_Desc", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedCategory( "ArParCat_SheetDisplay", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedDisplayName( "ArParProp_IsCellJoinX", typeof( ResourcesLang.ForPropertyGrid ) )]
    public bool IsCellJoinX
    {
      get { return prop_IsCellJoinX; }
      set { prop_IsCellJoinX = value; }
    }
    /// <summary>
    /// Объединение ячеек в вертикальном направлении?
    /// </summary>
    public bool prop_IsCellJoinY = true;
    /// <summary>
    /// Свойства для доступа к закрытой переменной prop_IsCellJoinY
    /// </summary>
    [System.ComponentModel.ReadOnly( false )]
    [LocalizedDescription( "ArParProp_IsCellJoinY_Desc", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedCategory( "ArParCat_SheetDisplay", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedDisplayName( "ArParProp_IsCellJoinY", typeof( ResourcesLang.ForPropertyGrid ) )]
    public bool IsCellJoinY
    {
      get { return prop_IsCellJoinY; }
      set { prop_IsCellJoinY = value; }
    }
    /// <summary>
    /// Шрифт для вывода имён узлов
    /// </summary>
    public System.Drawing.Font prop_LabelFont = null;
    /// <summary>
    /// Свойства для доступа к закрытой переменной prop_LabelFont
    /// </summary>
    [System.ComponentModel.ReadOnly( false )]
    [LocalizedDescription( "ArParProp_LabelFont_Desc", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedCategory( "ArParCat_LabelFormatting", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedDisplayName( "ArParProp_LabelFont", typeof( ResourcesLang.ForPropertyGrid ) )]
    public Font LabelFont
    {
      // Null is the default and is returned unchanged. Nothing here substitutes a font when none
      // is set.
      get { return prop_LabelFont; }
      set { prop_LabelFont = value; }
    }
    /// <summary>
    /// Цвет символов для вывода имён узлов
    /// </summary>
    public Color prop_LabelFontColor = Color.Empty;
    /// <summary>
    /// Свойства для доступа к закрытой переменной prop_LabelFontColor
    /// </summary>
    [System.ComponentModel.ReadOnly( false )]
    [LocalizedDescription( "ArParProp_LabelFontColor_Desc", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedCategory( "ArParCat_LabelFormatting", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedDisplayName( "ArParProp_LabelFontColor", typeof( ResourcesLang.ForPropertyGrid ) )]
    public Color LabelFontColor
    {
      // Color.Empty marks a colour that has not been chosen. Test IsEmpty rather than comparing
      // ARGB values, because the ARGB value of Empty is 0, the same as fully transparent black.
      get { return prop_LabelFontColor; }
      set { prop_LabelFontColor = value; }
    }
    /// <summary>
    /// Цвет ячейки для вывода имён узлов
    /// </summary>
    public Color prop_LabelBackColor = DefaultColor.BackColorLabels;
    /// <summary>
    /// Свойства для доступа к закрытой переменной prop_LabelBackColor
    /// </summary>
    [System.ComponentModel.ReadOnly( false )]
    [LocalizedDescription( "ArParProp_LabelBackColor_Desc", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedCategory( "ArParCat_LabelFormatting", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedDisplayName( "ArParProp_LabelBackColor", typeof( ResourcesLang.ForPropertyGrid ) )]
    public Color LabelBackColor
    {
      // The default here is DefaultColor.BackColorLabels rather than Color.Empty, unlike the other
      // colours, so a new instance already has a label background set.
      get { return prop_LabelBackColor; }
      set { prop_LabelBackColor = value; }
    }
    /// <summary>
    /// Шрифт для вывода данных
    /// </summary>
    public System.Drawing.Font prop_DataFont = null;
    /// <summary>
    /// Свойства для доступа к закрытой переменной prop_DataFont
    /// </summary>
    [System.ComponentModel.ReadOnly( false )]
    [LocalizedDescription( "ArParProp_DataFont_Desc", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedCategory( "ArParCat_DataFormatting", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedDisplayName( "ArParProp_DataFont", typeof( ResourcesLang.ForPropertyGrid ) )]
    public Font DataFont
    {
      get { return prop_DataFont; }
      set { prop_DataFont = value; }
    }
    /// <summary>
    /// Цвет символов для вывода данных
    /// </summary>
    public Color prop_DataFontColor = Color.Empty;
    /// <summary>
    /// Свойства для доступа к закрытой переменной prop_DataFontColor
    /// </summary>
    [System.ComponentModel.ReadOnly( false )]
    [LocalizedDescription( "ArParProp_DataFontColor_Desc", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedCategory( "ArParCat_DataFormatting", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedDisplayName( "ArParProp_DataFontColor", typeof( ResourcesLang.ForPropertyGrid ) )]
    public Color DataFontColor
    {
      get { return prop_DataFontColor; }
      set { prop_DataFontColor = value; }
    }
    /// <summary>
    /// Цвет ячейки для вывода данных
    /// </summary>
    public Color prop_DataBackColor = Color.Empty;
    /// <summary>
    /// Свойства для доступа к закрытой переменной prop_DataBackColor
    /// </summary>
    [System.ComponentModel.ReadOnly( false )]
    [LocalizedDescription( "ArParProp_DataBackColor_Desc", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedCategory( "ArParCat_DataFormatting", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedDisplayName( "ArParProp_DataBackColor", typeof( ResourcesLang.ForPropertyGrid ) )]
    public Color DataBackColor
    {
      get { return prop_DataBackColor; }
      set { prop_DataBackColor = value; }
    }
    public bool prop_IsBoldLabelNode = false;
    /// <summary>
    /// Свойства для доступа к закрытой переменной prop_IsBoldLabelNode
    /// </summary>
    [System.ComponentModel.ReadOnly( false )]
    [LocalizedDescription( "ArParProp_IsBoldLabelNode_Desc", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedCategory( "ArParCat_LabelFormatting", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedDisplayName( "ArParProp_IsBoldLabelNode", typeof( ResourcesLang.ForPropertyGrid ) )]
    public bool IsBoldLabelNode
    {
      get { return prop_IsBoldLabelNode; }
      set { prop_IsBoldLabelNode = value; }
    }
    /// <summary>
    /// Вывод данных выделенными узлами?
    /// </summary>
    public bool prop_IsBoldDataNode = false;
    /// <summary>
    /// Свойства для доступа к закрытой переменной prop_IsBoldDataNode
    /// </summary>
    [System.ComponentModel.ReadOnly( false )]
    [LocalizedDescription( "ArParProp_IsBoldDataNode_Desc", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedCategory( "ArParCat_DataFormatting", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedDisplayName( "ArParProp_IsBoldDataNode", typeof( ResourcesLang.ForPropertyGrid ) )]
    public bool IsBoldDataNode
    {
      get { return prop_IsBoldDataNode; }
      set { prop_IsBoldDataNode = value; }
    }
    /// <summary>
    /// Цвет ячейки для вывода данных, соответствующих узлам иерархии, на использующихся в фильтре
    /// </summary>
    public System.Drawing.Color prop_DataNodeBackColor = Color.Empty;
    /// <summary>
    /// Свойства для доступа к закрытой переменной prop_DataNodeBackColor
    /// </summary>
    [System.ComponentModel.ReadOnly( false )]
    [LocalizedDescription( "ArParProp_DataNodeBackColor_Desc", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedCategory( "ArParCat_DataFormatting", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedDisplayName( "ArParProp_DataNodeBackColor", typeof( ResourcesLang.ForPropertyGrid ) )]
    public Color DataNodeBackColor
    {
      get { return prop_DataNodeBackColor; }
      set { prop_DataNodeBackColor = value; }
    }
    /// <summary>
    /// Форматная строка для вывода данных
    /// </summary>
    public string prop_DataNumberFormat = null;
    /// <summary>
    /// Свойства для доступа к закрытой переменной prop_DataNumberFormat
    /// </summary>
    [System.ComponentModel.ReadOnly( false )]
    [LocalizedDescription( "ArParProp_DataNumberFormat_Desc", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedCategory( "ArParCat_DataFormatting", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedDisplayName( "ArParProp_DataNumberFormat", typeof( ResourcesLang.ForPropertyGrid ) )]
    public string DataNumberFormat
    {
      // Null leaves the number format unset. The string is stored as given, with no validation at
      // this point.
      get { return prop_DataNumberFormat; }
      set { prop_DataNumberFormat = value; }
    }
    /// <summary>
    /// Выводить ярлык области?
    /// </summary>
    [System.ComponentModel.ReadOnly( false )]
    [LocalizedDescription( "ArParProp_IsAreaLabel_Desc", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedCategory( "ArParCat_SheetDisplay", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedDisplayName( "ArParProp_IsAreaLabel", typeof( ResourcesLang.ForPropertyGrid ) )]
    public bool IsAreaLabel { get; set; } = false;
    /// <summary>
    /// Какой текст выводить в ярлыке области
    /// </summary>
    [System.ComponentModel.ReadOnly( false )]
    [LocalizedDescription( "ArParProp_AreaLabelText_Desc", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedCategory( "ArParCat_SheetDisplay", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedDisplayName( "ArParProp_AreaLabelText", typeof( ResourcesLang.ForPropertyGrid ) )]
    public string AreaLabelText { get; set; } = null;
    /// <summary>
    /// Шрифт ярлыка области
    /// </summary>
    [System.ComponentModel.ReadOnly( false )]
    [LocalizedDescription( "ArParProp_AreaLabelFont_Desc", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedCategory( "ArParCat_AreaTitleFormatting", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedDisplayName( "ArParProp_AreaLabelFont", typeof( ResourcesLang.ForPropertyGrid ) )]
    public Font AreaLabelFont { get; set; } = null;
    /// <summary>
    /// Цвет символов ярлыка области
    /// </summary>
    [System.ComponentModel.ReadOnly( false )]
    [LocalizedDescription( "ArParProp_AreaLabelFontColor_Desc", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedCategory( "ArParCat_AreaTitleFormatting", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedDisplayName( "ArParProp_AreaLabelFontColor", typeof( ResourcesLang.ForPropertyGrid ) )]
    public Color AreaLabelFontColor { get; set; } = Color.Empty;
    /// <summary>
    /// Цвет фона ярлыка области
    /// </summary>
    [System.ComponentModel.ReadOnly( false )]
    [LocalizedDescription( "ArParProp_AreaLabelBackColor_Desc", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedCategory( "ArParCat_AreaTitleFormatting", typeof( ResourcesLang.ForPropertyGrid ) )]
    [LocalizedDisplayName( "ArParProp_AreaLabelBackColor", typeof( ResourcesLang.ForPropertyGrid ) )]
    public Color AreaLabelBackColor { get; set; } = Color.Empty;

    /// <summary>
    /// Сериализация параметров в JSON-строку
    /// </summary>
    /// <returns></returns>
    public string ToJson()
    {
      string jsonString = null;
      try
      {
        // By default Newtonsoft writes both public fields and public properties. So
        // prop_FirstColumn and FirstColumn, for example, both appear in the JSON with the same
        // value, while the private prop_ShiftRow appears only as ShiftRow.
        jsonString = Newtonsoft.Json.JsonConvert.SerializeObject( this );
      }
      catch { }
      // Any serialization failure is swallowed and null is returned, so callers must check for
      // null before using the string.
      return jsonString;
    }
    /// <summary>
    /// Копирование в другой экземпляр класса
    /// </summary>
    /// <param name="ParDest"></param>
    public void Copy( MShAreaParameters ParDest )
    {
      // Copy works through the public properties and must list every setting. Clone depends on it,
      // so a property left out here keeps its default value in every clone.
      ParDest.ShiftRow = ShiftRow;
      ParDest.FirstColumn = FirstColumn;
      ParDest.IsCellJoinX = IsCellJoinX;
      ParDest.IsCellJoinY = IsCellJoinY;
      // Font is disposable, and Font.Clone gives Dest its own instance. Disposing the font on
      // either side then leaves the other one usable. A null font stays null.
      ParDest.LabelFont = LabelFont == null ? null : (System.Drawing.Font)LabelFont.Clone();
      // Color is a struct, so assignment copies the value and nothing is shared between the two
      // instances.
      ParDest.LabelFontColor = LabelFontColor;
      ParDest.LabelBackColor = LabelBackColor;
      ParDest.IsBoldLabelNode = IsBoldLabelNode;
      ParDest.DataFont = DataFont == null ? null : (System.Drawing.Font)DataFont.Clone();
      ParDest.DataFontColor = DataFontColor;
      ParDest.DataBackColor = DataBackColor;
      ParDest.IsBoldDataNode = IsBoldDataNode;
      ParDest.DataNodeBackColor = DataNodeBackColor;
      // Strings are immutable, so sharing the same reference between the two instances is
      // harmless.
      ParDest.DataNumberFormat = DataNumberFormat;
      ParDest.IsAreaLabel = IsAreaLabel;
      ParDest.AreaLabelText = AreaLabelText;
      ParDest.AreaLabelFont = AreaLabelFont == null ? null : (System.Drawing.Font)AreaLabelFont.Clone();
      ParDest.AreaLabelFontColor = AreaLabelFontColor;
      ParDest.AreaLabelBackColor = AreaLabelBackColor;
    }
    /// <summary>
    /// Клонирование экземпляра класса
    /// </summary>
    /// <returns></returns>
    public MShAreaParameters Clone()
    {
      // The new instance starts with the field defaults, and Copy then overwrites every setting it
      // lists.
      MShAreaParameters Tmp = new MShAreaParameters();
      Copy( Tmp );
      return Tmp;
    }
  }
}
