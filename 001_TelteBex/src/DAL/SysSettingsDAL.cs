/*
 * Reads and writes single values in the SysSetting key-value table through SqliteHelper, using one
 * parameterized statement per call.
 */
using System.Data.SQLite;

namespace TelteBex.DAL
{
    public class SysSettingsDAL
    {
        public static string RetrieveSysSettingsByKey(string sysKey)
        {
            SQLiteParameter[] parameters =
            {
                new SQLiteParameter("@SysKey",sysKey)
            };
            var sysValueObj = SqliteHelper.GetDataValue("SELECT SysValue from SysSetting WHERE SysKey=@SysKey", parameters);
            // The null-conditional operator yields null when the lookup returns null, instead of
            // throwing on ToString.
            return sysValueObj?.ToString();
        }

        public static bool UpdateSysSettings(string sysKey, string sysValue)
        {
            SQLiteParameter[] parameters =
            {
                new SQLiteParameter("@SysKey",sysKey),
                new SQLiteParameter("@SysValue",sysValue)
            };
            // Only changes a key that already exists. No row is inserted for a key that is not
            // present.
            return SqliteHelper.ExecuteCommand("UPDATE SysSetting SET SysValue=@SysValue WHERE SysKey=@SysKey", parameters);
        }
    }
}
