namespace ElveBex.DraroTro
{
    /// <summary>
    /// Коды результата операций (0 - без ошибок).
    /// </summary>
    public enum ZenviVoErrors
    {
        ERR_OK = 0
    }

    /// <summary>
    /// Коды результата методов.
    /// </summary>
    public enum TMethodsCode
    {
        ExceptionCode = -1
    }

    /// <summary>
    /// Вид области данных.
    /// </summary>
    public enum ArType
    {
        Arithmetic
    }
}
