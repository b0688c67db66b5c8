/*
 * Line-based INI access that rereads the whole file on every call. Both public methods load all
 * lines with Encoding.Default. FindKey finds the first header of the section and the first
 * matching key in any block of that section. Ini_Read returns the trimmed text after '='.
 * Ini_Write edits, inserts or appends lines and then rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TelteBex.Util
{
    /// <summary>
    /// ini 文件读写，规则同 GetPrivateProfileString / WritePrivateProfileString：
    /// 节为 [section]，键为 key=value，比较时去掉两端空白、不区分大小写
    /// </summary>
    public static class IniHelper
    {
        /// <summary>
        /// 读取键值，没有该键时返回空字符串
        /// </summary>
        public static string Ini_Read(string section, string key, string filePath)
        {
            if (!File.Exists(filePath))
            {
                return string.Empty;
            }
            // Reads and writes both use Encoding.Default, so the two directions agree on the code
            // page.
            List<string> lines = File.ReadAllLines(filePath, Encoding.Default).ToList();
            int index = FindKey(lines, section, key, out int sectionIndex);
            if (index < 0)
            {
                return string.Empty;
            }
            string line = lines[index];
            // Takes everything after the first '=', so 'path = a=b' reads as 'a=b'.
            return line.Substring(line.IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// 写入键值，没有该键或该节时添加
        /// </summary>
        public static void Ini_Write(string section, string key, string value, string filePath)
        {
            // A missing file starts as an empty list and is created by the final write.
            List<string> lines = File.Exists(filePath) ? File.ReadAllLines(filePath, Encoding.Default).ToList() : new List<string>();
            int index = FindKey(lines, section, key, out int sectionIndex);
            if (index >= 0)
            {
                string line = lines[index];
                // Keeps the original key text up to and including '=', then adds one space and the
                // value: '\tName=old' becomes '\tName= new'.
                lines[index] = line.Substring(0, line.IndexOf('=') + 1) + " " + value;
            }
            else if (sectionIndex >= 0)
            {
                // A new key goes directly under the first matching header, ahead of any existing
                // keys, indented with a tab.
                lines.Insert(sectionIndex + 1, "\t" + key + " = " + value);
            }
            else
            {
                // If the section is not found, the header and key are appended at the end of the
                // file.
                lines.Add("[" + section + "]");
                lines.Add("\t" + key + " = " + value);
            }
            File.WriteAllLines(filePath, lines, Encoding.Default);
        }

        /// <summary>
        /// 返回键所在的行号，没有时为 -1；sectionIndex 为节所在的行号
        /// </summary>
        private static int FindKey(List<string> lines, string section, string key, out int sectionIndex)
        {
            sectionIndex = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                // Every bracketed line resets inSection. A search therefore stops at the next
                // header and resumes if the same section appears again further down.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Section names are compared trimmed and ignoring case, so '[ Main ]' matches
                    // 'main'.
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inSection && sectionIndex < 0)
                    {
                        sectionIndex = i;
                    }
                    continue;
                }
                // eq > 0 skips lines with no '=' and lines that start with '=', so an empty key
                // never matches.
                int eq = line.IndexOf('=');
                if (inSection && eq > 0 && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
