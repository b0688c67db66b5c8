/*
 * Persists upload records in the SQLite FileManagement table, keyed by TaskId. Each static method
 * builds one SQL statement and passes it to SqliteHelper, and nothing is shared between calls.
 * Rows with TaskStatus 0 are left out of the listing. The bulk methods move statuses in a single
 * statement: 3 to 7 and 4 to 6, or every row to 6. Values are bound as named SQLiteParameter
 * objects; only parameter names and fixed fragments are concatenated into the SQL text.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TelteBex.Model;

namespace TelteBex.DAL
{
    public class FileManagementDAL
    {
        /// <summary>
        /// Builds a SELECT of all thirteen columns and adds an AND clause for each of TaskNodeTag,
        /// TaskUser and TaskId that is neither null nor empty. A model with all three empty
        /// therefore returns every row whose status is not 0. Results come back oldest first by
        /// TaskCreateTime and are mapped onto TaskInfo by SqliteHelper.GetDataList.
        /// </summary>
        public static List<TaskInfo> RetrieveFileManagementList(TaskInfo taskmodel)
        {
            var sql = new StringBuilder();
            // The base text ends with a space and each filter starts with one, so appended clauses
            // never run into the previous token.
            sql.Append("SELECT TaskId,TaskFileName,TaskFilePath,TaskFileSize,TaskUploadUrl,TaskUploadProgress,TaskStatus,TaskServerSavePath,TaskNodeTag,TaskCreateTime,TaskUser,TaskSpare1,TaskSpare2 FROM FileManagement WHERE TaskStatus<>0 ");
            List<SQLiteParameter> parameters = new List<SQLiteParameter>();
            if (!string.IsNullOrEmpty(taskmodel.TaskNodeTag))
            {
                sql.Append(" and TaskNodeTag=@TaskNodeTag ");
                parameters.Add(new SQLiteParameter("@TaskNodeTag", taskmodel.TaskNodeTag));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskUser))
            {
                sql.Append(" and TaskUser=@TaskUser ");
                parameters.Add(new SQLiteParameter("@TaskUser", taskmodel.TaskUser));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskId))
            {
                sql.Append(" and TaskId=@TaskId ");
                parameters.Add(new SQLiteParameter("@TaskId", taskmodel.TaskId));
            }
            sql.Append(" ORDER BY TaskCreateTime ASC");
            return SqliteHelper.GetDataList<TaskInfo>(sql.ToString(), parameters.ToArray());
        }
        public static bool CreateFileManagement(TaskInfo taskmodel)
        {
            StringBuilder sql = new StringBuilder();
            sql.Append("INSERT INTO FileManagement (TaskId,TaskFileName,TaskFilePath,TaskFileSize,TaskUploadUrl,TaskUploadProgress,TaskStatus,TaskServerSavePath,TaskNodeTag,TaskCreateTime,TaskUser,TaskSpare1,TaskSpare2) VALUES  (@TaskId,@TaskFileName,@TaskFilePath,@TaskFileSize,@TaskUploadUrl,@TaskUploadProgress,@TaskStatus,@TaskServerSavePath,@TaskNodeTag,@TaskCreateTime,@TaskUser,@TaskSpare1,@TaskSpare2)");

            List<SQLiteParameter> parameters = new List<SQLiteParameter>();
            parameters.Add(new SQLiteParameter("@TaskId", taskmodel.TaskId));
            parameters.Add(new SQLiteParameter("@TaskFileName", taskmodel.TaskFileName));
            parameters.Add(new SQLiteParameter("@TaskFilePath", taskmodel.TaskFilePath));
            parameters.Add(new SQLiteParameter("@TaskFileSize", taskmodel.TaskFileSize));
            parameters.Add(new SQLiteParameter("@TaskUploadUrl", taskmodel.TaskUploadUrl));
            parameters.Add(new SQLiteParameter("@TaskUploadProgress", taskmodel.TaskUploadProgress));
            parameters.Add(new SQLiteParameter("@TaskStatus", taskmodel.TaskStatus));
            parameters.Add(new SQLiteParameter("@TaskServerSavePath", taskmodel.TaskServerSavePath));
            parameters.Add(new SQLiteParameter("@TaskNodeTag", taskmodel.TaskNodeTag));
            // TaskCreateTime is always the local clock at insert time, and any value set on the
            // model is ignored. The listing's ascending order depends on this column.
            parameters.Add(new SQLiteParameter("@TaskCreateTime", DateTime.Now));
            parameters.Add(new SQLiteParameter("@TaskUser", taskmodel.TaskUser));
            parameters.Add(new SQLiteParameter("@TaskSpare1", taskmodel.TaskSpare1));
            parameters.Add(new SQLiteParameter("@TaskSpare2", taskmodel.TaskSpare2));
            return SqliteHelper.ExecuteCommand(sql.ToString(), parameters.ToArray());
        }
        public static bool UpdateFileManagement(TaskInfo taskmodel)
        {
            StringBuilder sql = new StringBuilder();
            // TaskId=@TaskId is a no-op assignment that gives the SET list a first item, so each
            // optional column below can start with a comma. Only non-empty fields are written, so
            // this method cannot clear a column to null or an empty string. TaskFilePath and
            // TaskCreateTime are never changed here.
            sql.Append("UPDATE  FileManagement SET TaskId=@TaskId ");
            List<SQLiteParameter> parameters = new List<SQLiteParameter>();
            parameters.Add(new SQLiteParameter("@TaskId", taskmodel.TaskId));

            if (!string.IsNullOrEmpty(taskmodel.TaskFileName))
            {
                sql.Append(",TaskFileName=@TaskFileName ");
                parameters.Add(new SQLiteParameter("@TaskFileName", taskmodel.TaskFileName));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskFileSize))
            {
                sql.Append(",TaskFileSize=@TaskFileSize ");
                parameters.Add(new SQLiteParameter("@TaskFileSize", taskmodel.TaskFileSize));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskUploadUrl))
            {
                sql.Append(",TaskUploadUrl=@TaskUploadUrl ");
                parameters.Add(new SQLiteParameter("@TaskUploadUrl", taskmodel.TaskUploadUrl));
            } 
            if (!string.IsNullOrEmpty(taskmodel.TaskUploadProgress))
            {
                sql.Append(",TaskUploadProgress=@TaskUploadProgress ");
                parameters.Add(new SQLiteParameter("@TaskUploadProgress", taskmodel.TaskUploadProgress));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskStatus))
            {
                sql.Append(",TaskStatus=@TaskStatus ");
                parameters.Add(new SQLiteParameter("@TaskStatus", taskmodel.TaskStatus));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskServerSavePath))
            {
                sql.Append(",TaskServerSavePath=@TaskServerSavePath ");
                parameters.Add(new SQLiteParameter("@TaskServerSavePath", taskmodel.TaskServerSavePath));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskNodeTag))
            {
                sql.Append(",TaskNodeTag=@TaskNodeTag ");
                parameters.Add(new SQLiteParameter("@TaskNodeTag", taskmodel.TaskNodeTag));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskUser))
            {
                sql.Append(",TaskUser=@TaskUser ");
                parameters.Add(new SQLiteParameter("@TaskUser", taskmodel.TaskUser));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskSpare1))
            {
                sql.Append(",TaskSpare1=@TaskSpare1 ");
                parameters.Add(new SQLiteParameter("@TaskSpare1", taskmodel.TaskSpare1));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskSpare2))
            {
                sql.Append(",TaskSpare2=@TaskSpare2 ");
                parameters.Add(new SQLiteParameter("@TaskSpare2", taskmodel.TaskSpare2));
            }
            // The preceding fragments all end with a space, which separates WHERE from the last
            // assignment. The row to change is matched by the same @TaskId that is used in SET.
            sql.Append("WHERE TaskId=@TaskId ");
            return SqliteHelper.ExecuteCommand(sql.ToString(), parameters.ToArray());
        }
        public static bool DeleteFileManagement(TaskInfo taskmodel)
        {
            StringBuilder sql = new StringBuilder();
            List<SQLiteParameter> parameters = new List<SQLiteParameter>(); 


            // TaskId may hold several ids separated by commas, and each piece gets its own
            // numbered parameter. For example, "a,b" becomes IN (@TaskId0,@TaskId1), bound to "a"
            // and "b". Pieces are not trimmed, so "a, b" binds " b". TaskId must not be null,
            // because it is split before any check.
            var pTId = taskmodel.TaskId.Split(',');
            if (pTId.Length>0)
            {
                var dels = string.Empty;
                var index = 0;
                foreach (var item in pTId)
                {
                    var name = "@TaskId" + index++;
                    dels += name + ",";
                    parameters.Add(new SQLiteParameter(name, item));
                }
                sql.Append(string.Format("DELETE FROM FileManagement WHERE TaskId in ({0})  ", dels.TrimEnd(',')));
            }
            else
            {
                sql.Append(string.Format("DELETE FROM FileManagement WHERE TaskId in ({0})  ", "@TaskId"));
                parameters.Add(new SQLiteParameter("@TaskId", taskmodel.TaskId));
            }
            return SqliteHelper.ExecuteCommand(sql.ToString(), parameters.ToArray());
        }
        /// <summary>
        /// Removes every row, including the status 0 rows that the listing hides.
        /// </summary>
        public static bool DeleteFileManagement()
        {
            StringBuilder sql = new StringBuilder();
            sql.Append(" DELETE FROM FileManagement"); 
            return SqliteHelper.ExecuteCommand(sql.ToString());
        }

        public static bool UpdateFileManagementStatus()
        {
            // Only rows in state 3 or 4 are touched: 3 becomes 7 and 4 becomes 6. All other rows
            // keep their status.
            var flag = SqliteHelper.ExecuteCommand("UPDATE FileManagement SET TaskStatus =(case TaskStatus when '3' then '7' when '4' then '6' else '9' end ) WHERE TaskStatus in(4,3);");
            return flag;
        }

        public static bool UpdateAllFileManagementStatus()
        {
            // The condition 1=1 matches every row, so all records, status 0 included, end up with
            // status 6.
            var flag = SqliteHelper.ExecuteCommand("UPDATE FileManagement SET TaskStatus =6 where 1=1;");
            return flag;
        }

        public static bool RetrieveFileManagementStatus()
        {
            // Counts the rows in state 1 and returns true when there is at least one.
            var flag = Convert.ToInt32(SqliteHelper.GetDataValue("SELECT count(1) from FileManagement WHERE TaskStatus in(1);")) > 0;
            return flag;
        }
    }
}
