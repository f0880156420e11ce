namespace ElveBex.ZENVIVOReporting
{
    using System;
    using ElveBex.DraroTro;

    /// <summary>
    /// Элемент списка подключений к базе данных.
    /// <see cref="ToString"/> задаёт подпись строки в комбобоксе
    /// (код и описание базы данных).
    /// </summary>
    internal sealed class StorageConnectionListItem
    {
        public StorageConnectionListItem(ZenviVoBDConnectParameters parameters)
        {
            Parameters = parameters;
        }

        public ZenviVoBDConnectParameters Parameters { get; private set; }

        public override string ToString()
        {
            // A null Parameters gives an empty caption. Without a description only the code shows,
            // so code "DB1" with no description gives "DB1", and with "Sales" gives "DB1 — Sales".
            if (Parameters == null)
                return String.Empty;

            String code = Parameters.DBCode ?? String.Empty;
            String description = Parameters.DBDescription ?? String.Empty;
            if (String.IsNullOrEmpty(description))
                return code;

            return $"{code} — {description}";
        }
    }
}
