using ElveBex.DraroTro;

namespace ElveBex.MSHData
{
    /// <summary>
    /// Виды действий, которые хранилище строит для области: выгрузка в БД (Snd) и загрузка из БД (Rcv).
    /// </summary>
    public enum MShObjectType
    {
        SheetAreaTasksGroupRcv = MShGeneral.ObjTasGnType.DB_Output,
        SheetAreaTasksGroupSnd = MShGeneral.ObjTasGnType.DB_Input
    }
}
