/*
 * Thin page-facing wrappers over the DAL and utility helpers. Each one parses its JSON argument,
 * calls one helper and wraps the outcome as ResultModel JSON, with 1 for success and -1 for
 * failure, through RecordsResult, DeleteResult or ZipResult. CallApi instead returns the helper's
 * ResultApiInfo unchanged. None of them catches exceptions, so malformed JSON or a throwing helper
 * reaches the caller. UpdateSysSetting and SetUser change the shared GlobalProperty state that
 * later calls read.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using TelteBex.DAL;
using TelteBex.Model;
using TelteBex.Util;

namespace WinFormTelteBex
{
    public partial class ClientBridge
    {
        /// <summary>
        /// 任务记录，新的在前。参数：TaskInfo 的 JSON，筛选项 TaskNodeTag、TaskUser、TaskId（空的不筛）；
        /// 返回 ResultModel 的 JSON，ResultContext 为任务数组的 JSON。
        /// </summary>
        public string RetrieveTaskList(string taskJson)
        {
            // Filter fields left null in the JSON stay null on the TaskInfo passed to the DAL.
            return RecordsResult(TaskDAL.RetrieveTaskList(JsonConvert.DeserializeObject<TaskInfo>(taskJson)));
        }

        /// <summary>
        /// 删除任务记录。参数：{"TaskId":"id1,id2"}；返回 ResultModel 的 JSON。
        /// </summary>
        public string DeleteTask(string taskJson)
        {
            // The comma-separated ids are passed unsplit as a single TaskId string.
            return DeleteResult(TaskDAL.DeleteTask(JsonConvert.DeserializeObject<TaskInfo>(taskJson)));
        }

        /// <summary>
        /// 文件管理（上传队列）记录，旧的在前。参数与返回同 RetrieveTaskList。
        /// </summary>
        public string RetrieveFileManagementList(string taskJson)
        {
            return RecordsResult(FileManagementDAL.RetrieveFileManagementList(JsonConvert.DeserializeObject<TaskInfo>(taskJson)));
        }

        /// <summary>
        /// 删除文件管理记录。参数：{"TaskId":"id1,id2"}；返回 ResultModel 的 JSON。
        /// </summary>
        public string DeleteFileManagement(string taskJson)
        {
            return DeleteResult(FileManagementDAL.DeleteFileManagement(JsonConvert.DeserializeObject<TaskInfo>(taskJson)));
        }

        /// <summary>
        /// 读一项系统设置。参数：{"SysKey":"DownloadDirectory"}；返回 ResultModel 的 JSON，ResultContext 为设置值。
        /// </summary>
        public string RetrieveSysSetting(string json)
        {
            // A missing SysKey is passed to the DAL as null. A null return, whatever the reason,
            // is reported as "no such setting".
            string sysValue = SysSettingsDAL.RetrieveSysSettingsByKey((string)JObject.Parse(json)["SysKey"]);
            return JsonConvert.SerializeObject(new ResultModel
            {
                ExecutingState = sysValue != null ? 1 : -1,
                ResultInfo = sysValue != null ? "查询成功" : "没有该设置",
                ResultContext = sysValue
            });
        }

        /// <summary>
        /// 修改一项系统设置，改后重新读入 GlobalProperty.GlobalSettings。
        /// 参数：{"SysKey":"DownloadDirectory","SysValue":"D:\\Download"}；返回 ResultModel 的 JSON。
        /// </summary>
        public string UpdateSysSetting(string json)
        {
            JObject setting = JObject.Parse(json);
            // A missing SysValue is passed as null.
            bool updated = SysSettingsDAL.UpdateSysSettings((string)setting["SysKey"], (string)setting["SysValue"]);
            if (updated)
            {
                // Reloads only on success, so values such as DownloadDirectory, which later
                // downloads read, take effect at once.
                MainForm.LoadGlobalSettings();
            }
            return JsonConvert.SerializeObject(new ResultModel { ExecutingState = updated ? 1 : -1, ResultInfo = updated ? "修改成功" : "修改失败" });
        }

        /// <summary>
        /// 网页登录后交给客户端的用户与令牌，接口调用的请求头和日志都用它们。
        /// 参数：{"UserName":"...","Token":"..."}；返回 ResultModel 的 JSON。
        /// </summary>
        public string SetUser(string json)
        {
            JObject user = JObject.Parse(json);
            GlobalProperty.UserName = (string)user["UserName"];
            // No validation: missing fields store null and overwrite the previous user and token.
            GlobalProperty.Token = (string)user["Token"];
            return JsonConvert.SerializeObject(new ResultModel { ExecutingState = 1, ResultInfo = "设置成功" });
        }

        /// <summary>
        /// 带用户令牌调用农场接口。参数：{"Path":"api/...","Method":"GET|POST","Data":"请求体"}，Path 相对 WebApi；
        /// 返回 ResultApiInfo 的 JSON。
        /// </summary>
        public string CallApi(string json)
        {
            JObject call = JObject.Parse(json);
            // new HttpMethod throws on a null or empty Method and keeps the text as given, without
            // changing case. A missing Data becomes an empty body.
            ResultApiInfo result = HttpHelper.CallApi((string)call["Path"], new HttpMethod((string)call["Method"]), (string)call["Data"] ?? string.Empty);
            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// 磁盘的总空间与剩余空间（字节）。参数：{"DriveName":"C"}（Mono 下为挂载点，如 "/"）；返回 ResultModel 的 JSON，
        /// ResultContext 为 {"TotalSize":..,"FreeSpace":..}。
        /// </summary>
        public string GetDiskSpace(string json)
        {
            string driveName = (string)JObject.Parse(json)["DriveName"];
            // State is 1 whatever numbers the two helpers return, so the page has to judge the
            // values itself.
            long totalSize = DiskCheckHelp.GetHardDiskSpace(driveName);
            long freeSpace = DiskCheckHelp.GetHardDiskFreeSpace(driveName);
            return JsonConvert.SerializeObject(new ResultModel
            {
                ExecutingState = 1,
                ResultInfo = "查询成功",
                ResultContext = JsonConvert.SerializeObject(new { TotalSize = totalSize, FreeSpace = freeSpace })
            });
        }

        /// <summary>
        /// 把文件夹压缩成 zip。参数：{"SourcePath":"文件夹","TargetPath":"x.zip"}；返回 ResultModel 的 JSON。
        /// </summary>
        public string ZipDirectory(string json)
        {
            JObject zip = JObject.Parse(json);
            return ZipResult(ZipHelp.CompressDirectory((string)zip["SourcePath"], (string)zip["TargetPath"]));
        }

        /// <summary>
        /// 把若干文件压缩成 zip。参数：{"TargetPath":"x.zip","FileFullNames":["文件",...]}；返回 ResultModel 的 JSON。
        /// </summary>
        public string ZipFiles(string json)
        {
            JObject zip = JObject.Parse(json);
            // FileFullNames must be a JSON array of strings, which ToObject converts to string[].
            return ZipResult(ZipHelp.CompressFiles((string)zip["TargetPath"], zip["FileFullNames"].ToObject<string[]>()));
        }

        /// <summary>
        /// 列出 zip 中指定后缀的文件名。参数：{"ZipPath":"x.zip","Extensions":".ma,.mb"}；
        /// 返回 ResultModel 的 JSON，ResultContext 为逗号结尾的文件名串（"a.ma,b.mb,"）。
        /// </summary>
        public string ListZipFiles(string json)
        {
            JObject zip = JObject.Parse(json);
            // Null from the helper means failure. An empty string still counts as success with no
            // matches.
            string names = ZipHelp.ExtractZipFiles((string)zip["ZipPath"], (string)zip["Extensions"]);
            return JsonConvert.SerializeObject(new ResultModel
            {
                ExecutingState = names != null ? 1 : -1,
                ResultInfo = names != null ? "探测成功" : "探测失败",
                ResultContext = names
            });
        }

        /// <summary>
        /// Records are serialized even when null, giving ResultContext "null" with state -1; an
        /// empty list gives "[]" with state 1.
        /// </summary>
        private static string RecordsResult(List<TaskInfo> records)
        {
            return JsonConvert.SerializeObject(new ResultModel
            {
                ExecutingState = records != null ? 1 : -1,
                ResultInfo = records != null ? "查询成功" : "查询失败",
                ResultContext = JsonConvert.SerializeObject(records)
            });
        }

        /// <summary>
        /// Maps the DAL's bool to the standard 1/-1 answer used by both delete calls.
        /// </summary>
        private static string DeleteResult(bool deleted)
        {
            return JsonConvert.SerializeObject(new ResultModel { ExecutingState = deleted ? 1 : -1, ResultInfo = deleted ? "删除成功" : "删除失败" });
        }

        /// <summary>
        /// Maps the bool from ZipHelp to the 1/-1 answer shared by ZipDirectory and ZipFiles.
        /// </summary>
        private static string ZipResult(bool compressed)
        {
            return JsonConvert.SerializeObject(new ResultModel { ExecutingState = compressed ? 1 : -1, ResultInfo = compressed ? "压缩成功" : "压缩失败" });
        }
    }
}
