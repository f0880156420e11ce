/*
 * Maps a database engine value to a new provider instance, either SQLite or Access. Any failure,
 * including an unsupported engine or a provider that cannot be constructed, is rethrown as
 * InvalidOperationException with deployment guidance and the original exception kept as the inner
 * exception.
 */
using System;

namespace ElveBex.DraroTro
{
    public static class ZenviVoDbProviderFactory
    {
        public static ZenviVoIDbProvider Create(ZenviVoDbEngine dbEngine)
        {
            try
            {
                switch (dbEngine)
                {
                    case ZenviVoDbEngine.SQLite:
                        return new ZenviVoSQLiteDbProvider();
                    case ZenviVoDbEngine.Access:
                        return new ZenviVoAccessDbProvider();
                    default:
                        // This exception is caught just below and wrapped like any construction
                        // failure.
                        throw new NotSupportedException("Не поддерживается тип БД: " + dbEngine.ToString());
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Не удалось создать провайдер БД для " + dbEngine.ToString() +
                    ". Проверьте состав дистрибутива и наличие необходимых компонент БД. " +
                    "Для Access нужен Microsoft ACE OLEDB / Access Runtime нужной разрядности. " +
                    "Для SQLite нужны Microsoft.Data.Sqlite.dll и e_sqlite3.dll.",
                    ex);
            }
        }
    }
}
