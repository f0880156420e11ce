using Newtonsoft.Json;

namespace ElveBex.DraroTro
{
    public partial class MShArea : MShObject
    {
        /// <summary>
        /// Описание данных области (DataType - тип данных ячеек), по нему выбирается значение пустой ячейки.
        /// </summary>
        [JsonIgnore]
        public MShData Ar { get; set; } = new MShData();
    }
}
