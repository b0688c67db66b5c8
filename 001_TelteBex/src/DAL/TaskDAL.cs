/*
 * Manages task records in the SQLite TaskManagement table, keyed by TaskId. Each static method
 * builds one statement for SqliteHelper, and the methods share no state. Status 0 marks a removed
 * task: DeleteTask sets it instead of deleting the row, and RetrieveTaskList filters it out.
 * UpdateTaskStatus turns states 1, 3 and 4 into -1, -2 and -3, and RetrieveTaskStatus reports
 * whether any row is still in one of those three states. Create and update follow the same pattern
 * as the file-management methods but cover this table's wider column set.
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
    public class TaskDAL
    {
        /// <summary>
        /// Selects the twenty-four TaskManagement columns and adds an AND clause for each of
        /// TaskNodeTag, TaskUser and TaskId that is not null or empty. With all three empty, it
        /// returns every task whose status is not 0.
        /// </summary>
        public static List<TaskInfo> RetrieveTaskList(TaskInfo taskmodel)
        {
            var sql = new StringBuilder();
            // TaskStatus<>0 hides tasks soft-deleted by DeleteTask. The trailing space lets the
            // optional clauses be appended directly.
            sql.Append("SELECT TaskId,TaskFileName,TaskClientSavePath,TaskUser,TaskFileType,TaskStatus,TaskDownloadUrl,TaskUploadUrl,TaskServerSavePath,TaskUploadProgress,TaskDownloadProgress,TaskConfig,TaskSubmitConfig,TaskNodeTag,TaskFilePath,TaskCreateTime,TaskMsgInfo,TaskErrInfo,TaskSpareJson,TaskSpare1,TaskSpare2,TaskSpare3,TaskSpare4,TaskSpare5 FROM TaskManagement where TaskStatus<>0 ");
            List<SQLiteParameter> parameters = new List<SQLiteParameter>();
            // An empty string does not match against an empty column value; it simply drops that
            // condition.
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
                // With TaskId set, the result is still a list. It holds the rows for that id and
                // is empty if the task was soft-deleted.
                parameters.Add(new SQLiteParameter("@TaskId", taskmodel.TaskId));
            }
            // Newest tasks come first, unlike the file-management listing, which orders oldest
            // first.
            sql.Append(" ORDER BY TaskCreateTime DESC");
            return SqliteHelper.GetDataList<TaskInfo>(sql.ToString(), parameters.ToArray());
        }
        /// <summary>
        /// Inserts one row with every column bound from the model. Empty fields are stored as given
        /// rather than skipped, unlike in UpdateTask.
        /// </summary>
        public static bool CreateTask(TaskInfo taskmodel)
        {
            StringBuilder sql = new StringBuilder();
            sql.Append("INSERT INTO TaskManagement (TaskId,TaskFileName,TaskClientSavePath,TaskUser,TaskFileType,TaskStatus,TaskDownloadUrl,TaskUploadUrl,TaskServerSavePath,TaskUploadProgress,TaskDownloadProgress,TaskConfig,TaskSubmitConfig,TaskNodeTag,TaskFilePath,TaskCreateTime,TaskMsgInfo,TaskErrInfo,TaskSpareJson,TaskSpare1,TaskSpare2,TaskSpare3,TaskSpare4,TaskSpare5) VALUES (@TaskId,@TaskFileName,@TaskClientSavePath,@TaskUser,@TaskFileType,@TaskStatus,@TaskDownloadUrl,@TaskUploadUrl,@TaskServerSavePath,@TaskUploadProgress,@TaskDownloadProgress,@TaskConfig,@TaskSubmitConfig,@TaskNodeTag,@TaskFilePath,@TaskCreateTime,@TaskMsgInfo,@TaskErrInfo,@TaskSpareJson,@TaskSpare1,@TaskSpare2,@TaskSpare3,@TaskSpare4,@TaskSpare5)");

            List<SQLiteParameter> parameters = new List<SQLiteParameter>();
            parameters.Add(new SQLiteParameter("@TaskId", taskmodel.TaskId));
            parameters.Add(new SQLiteParameter("@TaskFileName", taskmodel.TaskFileName));
            parameters.Add(new SQLiteParameter("@TaskClientSavePath", taskmodel.TaskClientSavePath));
            parameters.Add(new SQLiteParameter("@TaskUser", taskmodel.TaskUser));
            parameters.Add(new SQLiteParameter("@TaskFileType", taskmodel.TaskFileType));
            parameters.Add(new SQLiteParameter("@TaskStatus", taskmodel.TaskStatus));
            parameters.Add(new SQLiteParameter("@TaskDownloadUrl", taskmodel.TaskDownloadUrl));
            parameters.Add(new SQLiteParameter("@TaskUploadUrl", taskmodel.TaskUploadUrl));
            parameters.Add(new SQLiteParameter("@TaskServerSavePath", taskmodel.TaskServerSavePath));
            parameters.Add(new SQLiteParameter("@TaskUploadProgress", taskmodel.TaskUploadProgress));
            parameters.Add(new SQLiteParameter("@TaskDownloadProgress", taskmodel.TaskDownloadProgress));
            parameters.Add(new SQLiteParameter("@TaskConfig", taskmodel.TaskConfig));
            parameters.Add(new SQLiteParameter("@TaskSubmitConfig", taskmodel.TaskSubmitConfig));
            parameters.Add(new SQLiteParameter("@TaskNodeTag", taskmodel.TaskNodeTag));
            parameters.Add(new SQLiteParameter("@TaskFilePath", taskmodel.TaskFilePath));
            parameters.Add(new SQLiteParameter("@TaskMsgInfo", taskmodel.TaskMsgInfo));
            // TaskCreateTime comes from the local clock at insert time, whatever the model holds,
            // and the listing's descending order relies on it. The parameter list is in a
            // different order from the column list; this does not matter, because parameters bind
            // by name.
            parameters.Add(new SQLiteParameter("@TaskCreateTime", DateTime.Now));
            parameters.Add(new SQLiteParameter("@TaskErrInfo", taskmodel.TaskErrInfo));
            parameters.Add(new SQLiteParameter("@TaskSpareJson", taskmodel.TaskSpareJson));
            parameters.Add(new SQLiteParameter("@TaskSpare1", taskmodel.TaskSpare1));
            parameters.Add(new SQLiteParameter("@TaskSpare2", taskmodel.TaskSpare2));
            parameters.Add(new SQLiteParameter("@TaskSpare3", taskmodel.TaskSpare3));
            parameters.Add(new SQLiteParameter("@TaskSpare4", taskmodel.TaskSpare4));
            parameters.Add(new SQLiteParameter("@TaskSpare5", taskmodel.TaskSpare5));
            return SqliteHelper.ExecuteCommand(sql.ToString(), parameters.ToArray());
        }
        public static bool UpdateTask(TaskInfo taskmodel)
        {
            StringBuilder sql = new StringBuilder();
            // Setting TaskId to itself gives the SET list a fixed first entry, so each optional
            // column can follow with a leading comma. Each field is written only when non-empty. A
            // model with only TaskId and TaskStatus set yields UPDATE TaskManagement SET
            // TaskId=@TaskId ,TaskStatus=@TaskStatus WHERE TaskId=@TaskId. Columns cannot be
            // cleared through this method, and TaskCreateTime is never changed.
            sql.Append("UPDATE  TaskManagement SET TaskId=@TaskId ");
            List<SQLiteParameter> parameters = new List<SQLiteParameter>();
            parameters.Add(new SQLiteParameter("@TaskId", taskmodel.TaskId));
            if (!string.IsNullOrEmpty(taskmodel.TaskFileName))
            {
                sql.Append(",TaskFileName=@TaskFileName ");
                parameters.Add(new SQLiteParameter("@TaskFileName", taskmodel.TaskFileName));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskClientSavePath))
            {
                sql.Append(",TaskClientSavePath=@TaskClientSavePath ");
                parameters.Add(new SQLiteParameter("@TaskClientSavePath", taskmodel.TaskClientSavePath));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskUser))
            {
                sql.Append(",TaskUser=@TaskUser ");
                parameters.Add(new SQLiteParameter("@TaskUser", taskmodel.TaskUser));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskFileType))
            {
                sql.Append(",TaskFileType=@TaskFileType ");
                parameters.Add(new SQLiteParameter("@TaskFileType", taskmodel.TaskFileType));
            }
            // Status changes arrive as strings. Passing "0" hides the task from RetrieveTaskList
            // in the same way DeleteTask does.
            if (!string.IsNullOrEmpty(taskmodel.TaskStatus))
            {
                sql.Append(",TaskStatus=@TaskStatus ");
                parameters.Add(new SQLiteParameter("@TaskStatus", taskmodel.TaskStatus));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskDownloadUrl))
            {
                sql.Append(",TaskDownloadUrl=@TaskDownloadUrl ");
                parameters.Add(new SQLiteParameter("@TaskDownloadUrl", taskmodel.TaskDownloadUrl));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskUploadUrl))
            {
                sql.Append(",TaskUploadUrl=@TaskUploadUrl ");
                parameters.Add(new SQLiteParameter("@TaskUploadUrl", taskmodel.TaskUploadUrl));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskServerSavePath))
            {
                sql.Append(",TaskServerSavePath=@TaskServerSavePath ");
                parameters.Add(new SQLiteParameter("@TaskServerSavePath", taskmodel.TaskServerSavePath));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskUploadProgress))
            {
                sql.Append(",TaskUploadProgress=@TaskUploadProgress ");
                parameters.Add(new SQLiteParameter("@TaskUploadProgress", taskmodel.TaskUploadProgress));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskDownloadProgress))
            {
                sql.Append(",TaskDownloadProgress=@TaskDownloadProgress ");
                parameters.Add(new SQLiteParameter("@TaskDownloadProgress", taskmodel.TaskDownloadProgress));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskConfig))
            {
                sql.Append(",TaskConfig=@TaskConfig ");
                parameters.Add(new SQLiteParameter("@TaskConfig", taskmodel.TaskConfig));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskSubmitConfig))
            {
                sql.Append(",TaskSubmitConfig=@TaskSubmitConfig ");
                parameters.Add(new SQLiteParameter("@TaskSubmitConfig", taskmodel.TaskSubmitConfig));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskNodeTag))
            {
                sql.Append(",TaskNodeTag=@TaskNodeTag ");
                parameters.Add(new SQLiteParameter("@TaskNodeTag", taskmodel.TaskNodeTag));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskFilePath))
            {
                sql.Append(",TaskFilePath=@TaskFilePath ");
                parameters.Add(new SQLiteParameter("@TaskFilePath", taskmodel.TaskFilePath));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskMsgInfo))
            {
                sql.Append(",TaskMsgInfo=@TaskMsgInfo ");
                parameters.Add(new SQLiteParameter("@TaskMsgInfo", taskmodel.TaskMsgInfo));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskErrInfo))
            {
                sql.Append(",TaskErrInfo=@TaskErrInfo ");
                parameters.Add(new SQLiteParameter("@TaskErrInfo", taskmodel.TaskErrInfo));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskSpareJson))
            {
                sql.Append(",TaskSpareJson=@TaskSpareJson ");
                parameters.Add(new SQLiteParameter("@TaskSpareJson", taskmodel.TaskSpareJson));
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
            if (!string.IsNullOrEmpty(taskmodel.TaskSpare3))
            {
                sql.Append(",TaskSpare3=@TaskSpare3 ");
                parameters.Add(new SQLiteParameter("@TaskSpare3", taskmodel.TaskSpare3));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskSpare4))
            {
                sql.Append(",TaskSpare4=@TaskSpare4 ");
                parameters.Add(new SQLiteParameter("@TaskSpare4", taskmodel.TaskSpare4));
            }
            if (!string.IsNullOrEmpty(taskmodel.TaskSpare5))
            {
                sql.Append(",TaskSpare5=@TaskSpare5 ");
                parameters.Add(new SQLiteParameter("@TaskSpare5", taskmodel.TaskSpare5));
            }
            // Each appended fragment ends in a space, which keeps WHERE apart from the last
            // assignment.
            sql.Append("WHERE TaskId=@TaskId ");
            return SqliteHelper.ExecuteCommand(sql.ToString(), parameters.ToArray());
        }
        /// <summary>
        /// Soft-deletes: matching rows stay in the table with TaskStatus 0. RetrieveTaskList
        /// excludes them, and UpdateTaskStatus leaves them alone.
        /// </summary>
        public static bool DeleteTask(TaskInfo taskmodel)
        {
            StringBuilder sql = new StringBuilder();
            List<SQLiteParameter> parameters = new List<SQLiteParameter>();

            // TaskId can list several ids separated by commas, and each piece is bound to its own
            // numbered parameter. For example, "t1,t2,t3" produces IN
            // (@TaskId0,@TaskId1,@TaskId2). Pieces are bound without trimming. A null TaskId
            // throws here, before any SQL runs.
            var pTId = taskmodel.TaskId.Split(',');
            if (pTId.Length > 0)
            {
                var dels = string.Empty;
                var index = 0;
                foreach (var item in pTId)
                {
                    var name = "@TaskId" + index++;
                    dels += name + ",";
                    parameters.Add(new SQLiteParameter(name, item));
                }
                // Only the generated parameter names are formatted into the SQL text; the ids
                // themselves are bound as values.
                sql.Append(string.Format("UPDATE  TaskManagement SET TaskStatus=0  where TaskId in ({0}) ",
                    dels.TrimEnd(',')));
            }
            else
            {
                sql.Append(string.Format("UPDATE  TaskManagement SET TaskStatus=0  where TaskId in ({0}) ", "@TaskId"));
                parameters.Add(new SQLiteParameter("@TaskId", taskmodel.TaskId));
            }
            return SqliteHelper.ExecuteCommand(sql.ToString(), parameters.ToArray());
        }

        public static bool UpdateTaskStatus()
        {
            // Rewrites the three states in one statement: 1 becomes -1, 3 becomes -2 and 4 becomes
            // -3. The CASE has no ELSE, but the WHERE limits it to exactly those three states, so
            // every updated row matches one of the branches.
            var flag = SqliteHelper.ExecuteCommand("UPDATE TaskManagement SET TaskStatus =CASE TaskStatus when 1 then '-1' when 3 then '-2' when 4 then '-3' END  WHERE TaskStatus in(1,3,4);");
            return flag;
        }

        /// <summary>
        /// True when any task is still in state 1, 3 or 4. This is the same set that
        /// UpdateTaskStatus resets.
        /// </summary>
        public static bool RetrieveTaskStatus()
        {
            // count(1) comes back as a single scalar, and Convert.ToInt32 turns it into an int
            // before the comparison with zero.
            var flag = Convert.ToInt32(SqliteHelper.GetDataValue("SELECT count(1) from TaskManagement WHERE TaskStatus in(1,3,4);")) > 0;
            return flag;
        }
    }
}
