/*
 * Builds a list of installed content-creation applications from the local machine's registry and
 * returns it to Main for serialization. ReadSoftWareRegedit first walks the entries in
 * SoftMayaRegeditPaths, each giving a name, a key under HKLM and an executable name, and resolves
 * a Maya or 3ds Max start path from them. It then enumerates child keys of the Uninstall key for
 * Nuke, of the Side Effects Software key for Houdini and of the After Effects key, adding one
 * SoftWareModel per match. The only shared state is the static path string, which must be changed
 * before the call if it is to be overridden.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using TelteBex.Model;

namespace ReadSoftWare
{
    public class RegeditHelp
    {
        /// <summary>
        /// Comma-separated entries of the form name-keyPath-executable. Each entry is split on '-',
        /// so no part may contain a hyphen. The string holds both Maya and 3dmax entries, and a
        /// trailing comma is tolerated because the reader trims it.
        /// </summary>
        public static string SoftMayaRegeditPaths { get; set; } = "maya2012-SOFTWARE\\Autodesk\\Maya\\2012\\Setup\\InstallPath-mayabatch.exe,maya2013-SOFTWARE\\Autodesk\\Maya\\2013\\Setup\\InstallPath-mayabatch.exe,maya2014-SOFTWARE\\Autodesk\\Maya\\2014\\Setup\\InstallPath-mayabatch.exe,maya2015-SOFTWARE\\Autodesk\\Maya\\2015\\Setup\\InstallPath-mayabatch.exe,maya2016-SOFTWARE\\Autodesk\\Maya\\2016\\Setup\\InstallPath-mayabatch.exe,maya2017-SOFTWARE\\Autodesk\\Maya\\2017\\Setup\\InstallPath-mayabatch.exe,maya2018-SOFTWARE\\Autodesk\\Maya\\2018\\Setup\\InstallPath-mayabatch.exe,3dmax2010-SOFTWARE\\Autodesk\\3dsMax\\12.0-3dsmax.exe,3dmax2011-SOFTWARE\\Autodesk\\3dsMax\\13.0-3dsmax.exe,3dmax2012-SOFTWARE\\Autodesk\\3dsMax\\14.0-3dsmax.exe,3dmax2013-SOFTWARE\\Autodesk\\3dsMax\\15.0-3dsmax.exe,3dmax2014-SOFTWARE\\Autodesk\\3dsMax\\16.0-3dsmax.exe,3dmax2015-SOFTWARE\\Autodesk\\3dsMax\\17.0-3dsmax.exe,3dmax2016-SOFTWARE\\Autodesk\\3dsMax\\18.0-3dsmax.exe,3dmax2017-SOFTWARE\\Autodesk\\3dsMax\\19.0-3dsmax.exe,3dmax2018-SOFTWARE\\Autodesk\\3dsMax\\20.0-3dsmax.exe";


        /// <summary>
        /// Scans HKLM for Maya, 3ds Max, Nuke, Houdini and After Effects. Keys are opened read-only;
        /// any registry or IO failure is shown in a message box and rethrown.
        /// </summary>
        public static List<SoftWareModel> ReadSoftWareRegedit()
        {
            try
            {
                List<SoftWareModel> softList = new List<SoftWareModel>();
                // Trimming first matters: a trailing comma would otherwise yield an empty entry,
                // and splitting that on '-' leaves no index 1, which throws
                // IndexOutOfRangeException.
                string[] regeditsArr = SoftMayaRegeditPaths.TrimEnd(',').Split(',');
                // Registry.LocalMachine follows the process's registry view, so a 32-bit process
                // on 64-bit Windows reads the redirected WOW6432Node branch.
                RegistryKey localMachine = Registry.LocalMachine;

                foreach (string item in regeditsArr)
                {
                    string[] regedits = item.Split('-');
                    SoftWareModel temp = new SoftWareModel();
                    string name = regedits[0];
                    temp.SoftWareName = name;
                    // Only names containing 3dmax take this branch; every other entry, including
                    // unknown names, is handled as Maya with type 0.
                    if (name.Contains("3dmax"))
                    {
                        temp.SoftWareType = 1;
                        var subregKey = localMachine.OpenSubKey(regedits[1]);
                        if (subregKey != null)
                        {
                            var nameLst = subregKey.GetSubKeyNames();
                            // The first child key containing "MAX" is appended.
                            foreach (var ss in nameLst)
                            {
                                if (ss.Contains("MAX"))
                                {
                                    // Overwriting regedits[1] makes the second OpenSubKey read the
                                    // product child; if no child matches, the version key itself
                                    // is read.
                                    regedits[1] = regedits[1] + "\\" + ss;
                                    break;
                                }
                            }
                        }


                        RegistryKey subregKeyValue = localMachine.OpenSubKey(regedits[1]);
                        if (subregKeyValue != null)
                        {
                            var installdir = subregKeyValue.GetValue("Installdir");
                            if (installdir != null)
                            {
                                // Installdir is joined directly to the executable name, so it must
                                // already end with a separator. The flag becomes 1 because the
                                // value exists; the file itself is not checked.
                                temp.SoftWareStartPath = installdir?.ToString() + regedits[2];
                                temp.IsSoftWarePathExisted = 1;
                            }
                        }
                        else
                        {
                            // Reached only when the key is absent; a key present without
                            // Installdir also ends with 0, the int default.
                            temp.IsSoftWarePathExisted = 0;
                        }
                    }
                    else
                    {
                        temp.SoftWareType = 0;
                        RegistryKey subregKeyValue = localMachine.OpenSubKey(regedits[1]);
                        if (subregKeyValue != null)
                        {
                            var installdir = subregKeyValue.GetValue("MAYA_INSTALL_LOCATION");
                            if (installdir != null)
                            {
                                // Example: a MAYA_INSTALL_LOCATION of D:\\Maya\\ gives
                                // D:\\Maya\\bin\\mayabatch.exe. As with 3dmax, the flag reflects
                                // only that the value exists.
                                temp.SoftWareStartPath = installdir?.ToString() + "bin\\" + regedits[2];
                                temp.IsSoftWarePathExisted = 1;
                            }
                        }
                        else
                        {
                            temp.IsSoftWarePathExisted = 0;
                        }

                    }
                    // Every configured entry is added, found or not, so versions that are not
                    // installed appear with a null path and flag 0.
                    softList.Add(temp);
                }
                //Nuke

                var reg = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
                // Nuke installs are discovered through the uninstall list rather than a fixed key,
                // so any version present there is reported.
                var slisttk = localMachine.OpenSubKey(reg);
                if (slisttk != null)
                {
                    var slistKeyname = slisttk.GetSubKeyNames();
                    foreach (var item in slistKeyname)
                    {
                        // A model is built for every uninstall entry, but it is added only when
                        // the entry's name contains Nuke followed by a space and its key opens.
                        SoftWareModel temp = new SoftWareModel();
                        temp.SoftWareType = 4;
                        if (item.Contains("Nuke "))//筛选package的键
                        {
                            var key = reg + "\\" + item;
                            var slisttbk = localMachine.OpenSubKey(key);//打开注册表项
                            if (slisttbk != null)
                            {
                                var displayname = slisttbk.GetValue("DisplayName");
                                if (displayname != null)
                                {
                                    // Without DisplayName the name stays null, and so does the
                                    // executable's name below.
                                    temp.SoftWareName = displayname?.ToString();
                                }
                                var installLocation = slisttbk.GetValue("InstallLocation");
                                if (installLocation != null)
                                {
                                    // The executable name is the DisplayName up to its first
                                    // lowercase v, with spaces removed: Nuke 11.3v4 becomes
                                    // Nuke11.3, giving InstallLocation\\Nuke11.3.exe.
                                    temp.SoftWareStartPath = installLocation?.ToString() + "\\" + displayname?.ToString().Split('v')[0].Replace(" ", "") + ".exe";
                                    // Unlike the Maya and 3dmax entries, this flag requires the
                                    // built file to exist on disk.
                                    if (System.IO.File.Exists(temp.SoftWareStartPath))
                                    {
                                        temp.IsSoftWarePathExisted = 1;
                                    }
                                }
                                // The entry is added even when DisplayName or InstallLocation is
                                // missing, so it can carry nulls.
                                softList.Add(temp);
                            }
                        }                      
                    }
                }

                //houdini
                var regs = "SOFTWARE\\Side Effects Software";
                var slisthtk = localMachine.OpenSubKey(regs);
                if (slisthtk != null)
                {
                    var slistKeyname = slisthtk.GetSubKeyNames();
                    foreach (var item in slistKeyname)
                    {
                        SoftWareModel temp = new SoftWareModel();
                        temp.SoftWareType = 5;
                        if (item.Contains("Houdini "))//筛选package的键
                        {
                            var key = regs + "\\" + item;
                            var slisttbk = localMachine.OpenSubKey(key);//打开注册表项
                            // The key name itself becomes the software name. It is set before the
                            // open, so it is present whenever the entry is added.
                            temp.SoftWareName = item;
                            if (slisttbk != null)
                            {
                                var installLocation = slisttbk.GetValue("InstallPath");
                                if (installLocation != null)
                                {
                                    // The start path is the install folder, not an executable;
                                    // existence is tested on bin\\houdinifx.exe beneath it.
                                    temp.SoftWareStartPath = installLocation?.ToString();
                                    if (System.IO.File.Exists(temp.SoftWareStartPath + "\\bin\\houdinifx.exe"))
                                    {
                                        temp.IsSoftWarePathExisted = 1;
                                    }
                                }
                                softList.Add(temp);
                            }
                        }
                    }
                }

                //AE
                var AERegs = "SOFTWARE\\Adobe\\After Effects";
                var AEslisthtk = localMachine.OpenSubKey(AERegs);
                if (AEslisthtk != null)
                {
                    var slistKeyname = AEslisthtk.GetSubKeyNames();
                    foreach (var item in slistKeyname)
                    {
                        SoftWareModel temp = new SoftWareModel();
                        temp.SoftWareType = 6;
                        // Only the listed version keys get a display name. Any other key keeps a
                        // null name but is still added if it opens.
                        switch (item)
                        {
                            case "12":
                                temp.SoftWareName = "12.0-CC";
                                break;
                            case "13":
                                temp.SoftWareName = "13.0-CC2014";
                                break;
                            case "13.5":
                                temp.SoftWareName = "13.5-CC2015";
                                break;
                            case "13.8":
                                temp.SoftWareName = "13.8-CC2016";
                                break;
                            case "14.0":
                                temp.SoftWareName = "14.0-CC2017";
                                break;
                            case "15.0":
                                temp.SoftWareName = "15.0-CC2018";
                                break;
                            default:
                                break;
                        }
                        // The key is opened relative to the After Effects key, so item is a bare
                        // version name such as 13.5.
                        var slisttbk = AEslisthtk.OpenSubKey(item);//打开注册表项
                        if (slisttbk != null)
                        {
                            var installLocation = slisttbk.GetValue("InstallPath");
                            if (installLocation != null)
                            {
                                // No separator is inserted, so InstallPath must end with one for
                                // the path to name AfterFX.exe. The flag is set only if that file
                                // exists.
                                temp.SoftWareStartPath = installLocation?.ToString()+ "AfterFX.exe";
                                if (System.IO.File.Exists(temp.SoftWareStartPath))
                                {
                                    temp.IsSoftWarePathExisted = 1;
                                }
                            }
                            softList.Add(temp);
                        }
                    }
                }
                // Configured entries come first, then Nuke, Houdini and After Effects, each in the
                // order GetSubKeyNames returned.
                return softList;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
                // throw; rethrows the same exception with its original stack trace, so Main still
                // fails after the message box is closed.
                throw;
            }
        }

        
    }
}

namespace TelteBex.Model
{
    /// <summary>
    /// 本机安装的一个软件；客户端的 GlobalProperty.SoftWareList 也是这个类
    /// </summary>
    public class SoftWareModel
    {
        /// <summary>
        /// 软件名称
        /// </summary>
        public string SoftWareName { get; set; }

        /// <summary>
        /// 软件类型 0-maya;1-3dmax,4-Nuke,5-houdini,6-AE
        /// </summary>
        public int SoftWareType { get; set; }

        /// <summary>
        /// 软件安装路径是否存在，默认值 0-不存是 1-存在
        /// </summary>
        public int IsSoftWarePathExisted { get; set; }

        /// <summary>
        /// 软件启动路径
        /// </summary>
        public string SoftWareStartPath { get; set; }
    }
}
